using System;
using System.Xml.Linq;

namespace SnapSwitch
{
    /// <summary>
    /// Represents a program specified in the ISY.
    /// </summary>
    public class IsyProgram : IsyNode
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IsyProgram"/> class.
        /// </summary>
        /// <param name="address">The address.</param>
        public IsyProgram(string address)
            : base(address)
        {
        }

        /// <summary>
        /// Gets a value indicating whether this node is on (that is, in a state other than "off").
        /// </summary>
        /// <value><c>true</c> if this node is on; otherwise, <c>false</c>.</value>
        public override bool IsOn { get { return IsEnabled; } }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                // Only real changes raise IsEnabled, so rebinding the same state does not trigger
                // a redraw.
                if (value != isEnabled)
                {
                    isEnabled = value;
                    RaisePropertyChanged("IsEnabled");
                }
            }
        }

        private bool isEnabled;

        /// <summary>
        /// Gets the last time the program was run. Programs that are tracking status correspond to traffic
        /// lights that indicate a schedule of events, so their this value is nearly meaningless.
        /// </summary>
        /// <value>The last run time.</value>
        public DateTime LastRunTime
        {
            get { return lastRunTime; }
            private set
            {
                if (value != lastRunTime)
                {
                    lastRunTime = value;
                    RaisePropertyChanged("LastRunTime");
                }
            }
        }

        private DateTime lastRunTime;

        /// <summary>
        /// Gets the status text.
        /// </summary>
        /// <value>The status text.</value>
        public override string StatusText
        {
            get { return string.Empty; }
        }


        /// <summary>
        /// Initializes this instance from a node from the ISY status XML.
        /// </summary>
        internal override void UpdateFromStatus(XElement statusElement, object context = null)
        {
            // The context argument is not passed on to the base, which only reads the name.
            base.UpdateFromStatus(statusElement);

            string enabled = (string)statusElement.Attribute("enabled");
            // Only the exact lowercase text "true" enables the program; a missing attribute or any
            // other text disables it.
            IsEnabled = enabled == "true";
        }

        /// <summary>
        /// Updates the status of this node based on a command that was sent to it (typically, by the phone).
        /// </summary>
        internal override void UpdateForCommand(string[] command, bool isSceneCommand = false)
        {
            // Commands with more or fewer than one part, and unknown verbs, are ignored and leave
            // the state unchanged.
            if (command.Length == 1)
            {
                switch (command[0])
                {
                    case "run":
                        // The local phone clock is recorded, not a time from the ISY.
                        LastRunTime = DateTime.Now;
                        break;

                    case "disable":
                        IsEnabled = false;
                        break;

                    case "enable":
                        IsEnabled = true;
                        break;
                }
            }
        }
    }
}
