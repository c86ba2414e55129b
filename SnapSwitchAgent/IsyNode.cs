using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace SnapSwitch
{
    public abstract class IsyNode : ModelBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IsyNode"/> class.
        /// </summary>
        /// <param name="address">The address.</param>
        protected IsyNode(string address)
        {
            // The address never changes after construction, and it is used as the tile id.
            this.address = address;
        }

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>The address.</value>
        public string Address
        {
            get { return address; }
        }

        private string address;

        /// <summary>
        /// Gets a value indicating whether this node is on (that is, in a state other than "off").
        /// </summary>
        /// <value><c>true</c> if this node is on; otherwise, <c>false</c>.</value>
        public abstract bool IsOn { get; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return name; }
            set
            {
                // Assigning an equal name raises no change notification.
                if (value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        private string name;

        /// <summary>
        /// Gets the status text.
        /// </summary>
        /// <value>The status text.</value>
        public abstract string StatusText { get; }

        /// <summary>
        /// Initializes this instance from a node from the ISY status XML.
        /// </summary>
        internal virtual void UpdateFromStatus(XElement statusElement, object context = null)
        {
            // A node with no name element falls back to its address, so the trimmed name is never
            // null.
            Name = TrimName((string)statusElement.Element("name") ?? Address);
        }

        /// <summary>
        /// Updates the status of this node based on a command that was sent to it (typically, by the phone).
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int", Justification = "That's how the ISY works.")]
        internal abstract void UpdateForCommand(string[] command, bool isSceneCommand = false);

        /// <summary>
        /// Trims the typical 'Program.' and '.Enabled' stuff used by some nodes in the ISY.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private static string TrimName(string name)
        {
            // Leading spaces are trimmed first so the prefix test below is not thrown off by them.
            name = name.TrimStart();
            // A leading 'Program.' and a trailing '.Enabled' are cut, so "Program.Kitchen.Enabled"
            // becomes "Kitchen", and other dots and hyphens stay. A name that is only one of them
            // is left uncut, because cutting it would give an empty string.
            if (name.StartsWith("Program.", StringComparison.Ordinal) && name.Length > "Program.".Length)
            {
                name = name.Substring("Program.".Length);
            }
            if (name.EndsWith(".Enabled", StringComparison.Ordinal) && name.Length > ".Enabled".Length)
            {
                name = name.Substring(0, name.Length - ".Enabled".Length);
            }
            return name.Trim();
        }
    }
}
