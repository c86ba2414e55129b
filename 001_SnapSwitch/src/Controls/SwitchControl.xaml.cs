using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// Args passed to switch Command events.
    /// </summary>
    public class SwitchCommandEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SwitchCommandEventArgs class.
        /// </summary>
        public SwitchCommandEventArgs(bool on)
        {
            // true asks for the switch to be on and false for off.
            On = on;
        }

        /// <summary>
        /// Gets the On action.
        /// </summary>
        public bool On { get; private set; }
    }
}
