/*
 * Models an on/off device whose state comes from the ST status property or from DON/DOF commands.
 * Both paths raise IsOn and StatusText only on a real change. The text reads Open/Closed rather
 * than On/Off when the device name ends with a door-like keyword.
 */
using System;

namespace SnapSwitch
{
    /// <summary>
    /// Represents a switch device that is on or off.
    /// </summary>
    public class IsySwitch : IsyDevice
    {
        private bool isOn;

        /// <summary>
        /// Creates an IsySwitch object.
        /// </summary>
        /// <param name="address">Address (without node server prefix) of this IsySwitch.</param>
        public IsySwitch(string address) : base(address)
        {
        }

        /// <summary>
        /// Matched against the end of the name only, ignoring case.
        /// </summary>
        private static readonly string[] openCloseKeywords = { "window", "door", "gate" };

        /// <summary>
        /// "Front Door" and "Outdoor" both match, but "Door Sensor" does not.
        /// </summary>
        private bool IsStatusOpenOrClosed
        {
            get
            {
                foreach (string keyword in openCloseKeywords)
                {
                    if (this.Name.EndsWith(keyword, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a string representing the current device status.
        /// </summary>
        public override string StatusText
        {
            get 
            {
                if (IsStatusOpenOrClosed)
                    return IsOn ? "Open" : "Closed";
                else
                    return IsOn ? "On" : "Off";
            }
        }

        /// <summary>
        /// Gets a bool value indicating whether this IsySwitch is on.
        /// </summary>
        public override bool IsOn
        {
            get { return isOn; }
        }

        internal override void UpdateFromStatusProperty(string name, string value)
        {
            switch (name)
            {
                case "ST":
                    // Every value other than exactly "0" is on, so "255" and "128" both give true.
                    bool newIsOn = value != "0";
                    if (newIsOn != isOn)
                    {
                        isOn = newIsOn;
                        RaisePropertyChanged("IsOn");
                        RaisePropertyChanged("StatusText");
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only two-part "cmd DON" and "cmd DOF" change state. Other commands, such as DFON or BRT,
        /// are ignored here, and subclasses that pass commands down rely on this.
        /// </summary>
        internal override void UpdateForCommand(string[] command, bool isSceneCommand = false)
        {
            if (command.Length == 2 && command[0] == "cmd" && command[1] == "DON")
            {
                if (!isOn)
                {
                    isOn = true;
                    RaisePropertyChanged("IsOn");
                    RaisePropertyChanged("StatusText");
                }
            }
            else if (command.Length == 2 && command[0] == "cmd" && command[1] == "DOF")
            {
                if (isOn)
                {
                    isOn = false;
                    RaisePropertyChanged("IsOn");
                    RaisePropertyChanged("StatusText");
                }
            }
        }
    }
}
