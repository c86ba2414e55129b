using System;

namespace SnapSwitch
{
    /// <summary>
    /// Represents a dimmer device that can be on, off, or one of 256 levels in between.
    /// </summary>
    public class IsyDimmer : IsySwitch
    {
        private byte onLevel;
        private byte initialOnLevel = 0xff;

        /// <summary>
        /// Creates an IsyDimmer object.
        /// </summary>
        /// <param name="address">Address (without node server prefix) of this IsyDimmer.</param>
        public IsyDimmer(string address) : base(address)
        {
        }

        /// <summary>
        /// Gets a string representing the device status.
        /// </summary>
        public override string StatusText
        {
            // Converts 0..255 to a percent: 128 / 2.55 rounds to 50%, and 255 gives 100%.
            get { return IsOn ? String.Format("{0}%", (int)Math.Round(OnLevel / 2.55)) : "Off"; }
        }

        /// <summary>
        /// Gets a bool value indicating whether this device is considered to be on.
        /// </summary>
        public override bool IsOn
        {
            get { return onLevel > 0; }
        }

        /// <summary>
        /// Gets the current on-level of this device (0-255).
        /// </summary>
        public byte OnLevel
        {
            get { return onLevel; }
            set
            {
                if (value != onLevel)
                {
                    // IsOn is raised only when the level crosses zero, for example 0→40 but not
                    // 40→80.
                    bool isOnChanged = (value == 0) != (onLevel == 0);
                    onLevel = value;
                    RaisePropertyChanged("OnLevel");
                    RaisePropertyChanged("StatusText");
                    if (isOnChanged) RaisePropertyChanged("IsOn");
                }
            }
        }

        internal override void UpdateFromStatusProperty(string name, string value)
        {
            switch (name)
            {
                case "ST":
                    byte newOnLevel;
                    if (byte.TryParse(value, out newOnLevel))
                    {
                        this.OnLevel = newOnLevel;
                    }
                    else // Some things do not have the ST field
                    {
                        // A missing or non-byte ST value is shown as off.
                        this.OnLevel = 0;
                    }
                    break;

                case "OL":
                    byte newInitialOnLevel;
                    if (byte.TryParse(value, out newInitialOnLevel)) //Sometimes OL has the value n.a. and not a byte
                    {
                        // Remembered as the level a bare DON restores; it is not applied right
                        // away.
                        this.initialOnLevel = newInitialOnLevel;
                    }
                    else // In this case then lets set the OnLevel to maximium since no other value is available
                    {
                        this.initialOnLevel = 0xff;
                    }
                    break;

                default:
                    break;
            }
        }

        internal override void UpdateForCommand(string[] command, bool isSceneCommand = false)
        {
            byte newLevel;
            // The three-part "cmd DON level" form sets the level directly; the checks below only
            // match two-part commands.
            if (command.Length == 3 && command[0] == "cmd" && command[1] == "DON" && byte.TryParse(command[2], out newLevel))
            {
                this.OnLevel = newLevel;
            }

            if (command.Length == 2 && command[0] == "cmd" && command[1] == "DON")
            {
                this.OnLevel = this.initialOnLevel;
            }
            else if (command.Length == 2 && command[0] == "cmd" && command[1] == "DFON") // "Fast ON"
            {
                this.OnLevel = 0xff;
            }
            else if (command.Length == 2 && command[0] == "cmd" && (command[1] == "DOF" || command[1] == "DFOF")) // "Fast OFF"
            {
                this.OnLevel = 0x00;
            }

            if (command.Length == 2 && command[0] == "cmd" && command[1] == "BRT") // "Brighten"
            {
                // Brightening adds 7 and stops at 255, for example 250 becomes 255.
                this.OnLevel = (byte)Math.Min(0xff, this.OnLevel + 7);
            }
            else if (command.Length == 2 && command[0] == "cmd" && command[1] == "DIM") // "Dim"
            {
                // Dimming subtracts 8 and stops at 0, for example 5 becomes 0. The step differs
                // from the brighten step of 7.
                this.OnLevel = (byte)Math.Max(0x00, this.OnLevel - 8);
            }
        }
    }
}
