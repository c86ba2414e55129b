using System;

namespace SnapSwitch
{
    /// <summary>
    /// Encapsulates information about the ISY polling status.
    /// </summary>
    public class IsyStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IsyStatusEventArgs"/> class.
        /// </summary>
        /// <param name="isActive">A value indicating whether the status update means the ISY is active.</param>
        /// <param name="message">The message.</param>
        public IsyStatusEventArgs(bool isActive, string message)
        {
            // Both values are set only here, so they cannot change after construction.
            IsActive = isActive;
            Message = message;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IsyStatusEventArgs"/> is active.
        /// </summary>
        /// <value><c>true</c> if active; otherwise, <c>false</c>.</value>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; private set; }
    }
}
