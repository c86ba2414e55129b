/*
 * Tracks an Insteon sensor/actuator, whose control node and relay node share one address base.
 * Status updates split three ways: with a context they set IsActuatorOn from the relay's ST
 * property; with a cmd2 element they set Mode; otherwise they take the normal switch path, which
 * updates IsOn. Commands are then read according to Mode.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace SnapSwitch
{
    public class IsySensorActuator : IsySwitch
    {
        private SensorActuatorMode mode;
        private bool isActuatorOn;

        public IsySensorActuator(string address) : base(address)
        {
        }

        /// <summary>
        /// Swaps the trailing " 1" of the primary address for " 2", e.g. "AB CD EF 1" becomes "AB
        /// CD EF 2"; any other ending throws.
        /// </summary>
        public string ActuatorAddress
        {
            get
            {
                if (!this.Address.EndsWith(" 1"))
                    throw new InvalidOperationException("SensorActuator primary address must end in \" 1\".");

                return this.Address.Substring(0, this.Address.Length - 2) + " 2";
            }
        }

        public SensorActuatorMode Mode
        {
            get { return mode; }
            // Only raises Mode when the value really changes, so repeated link records stay
            // silent.
            private set
            {
                if (value != mode)
                {
                    mode = value;
                    RaisePropertyChanged("Mode");
                }
            }
        }

        public bool IsActuatorOn
        {
            get { return isActuatorOn; }
            private set
            {
                if (value != isActuatorOn)
                {
                    isActuatorOn = value;
                    RaisePropertyChanged("IsActuatorOn");
                }
            }
        }

        internal override void UpdateFromStatus(XElement statusElement, object context = null)
        {
            // A non-null context means the status element describes the relay, so only its ST
            // value is read and base processing is skipped.
            if (context != null)
            {
                // update status about relay
                XElement stStatus = statusElement.Elements("property").FirstOrDefault(e => (string)e.Attribute("id") == "ST");
                if (stStatus != null)
                {
                    // Any value other than "0" counts as on, and so does an ST element with no
                    // value attribute, since null differs from "0".
                    this.IsActuatorOn = (string)stStatus.Attribute("value") != "0";
                }
            }
            else
            {
                // check for mode information in link element
                string cmd2 = (string)statusElement.Element("cmd2");
                // A cmd2 element marks a link record. Values not listed below leave Mode as it
                // was.
                if (cmd2 != null)
                {
                    switch (cmd2)
                    {
                        case "2":
                            this.Mode = SensorActuatorMode.Latching;
                            break;

                        case "A":
                            this.Mode = SensorActuatorMode.MomentaryA;
                            break;

                        case "1A":
                            this.Mode = SensorActuatorMode.MomentaryB;
                            break;

                        case "9A":
                            this.Mode = SensorActuatorMode.MomentaryC;
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    // Without cmd2 the element is treated as ordinary device status, which sets
                    // IsOn through the ST property.
                    base.UpdateFromStatus(statusElement, context);
                }
            }
        }

        internal override void UpdateForCommand(string[] command, bool isSceneCommand = false)
        {
            // DON always means ON, and DOF always means OFF, but both are reflected by the relay (not the control device)
            if (command.Length == 2 && command[0] == "cmd")
            {
                // In Latching mode only the relay flag follows DON/DOF; IsOn is not touched. Modes
                // other than Latching and MomentaryC ignore commands.
                if (this.Mode == SensorActuatorMode.Latching)
                {
                    if (command[1] == "DON")
                    {
                        this.IsActuatorOn = true;
                    }
                    else if (command[1] == "DOF")
                    {
                        this.IsActuatorOn = false;
                    }
                }
                else if (this.Mode == SensorActuatorMode.MomentaryC)
                {
                    // A direct DON while already on is treated as off. The caller's array is
                    // changed in place, so it also reads "DOF" afterwards.
                    if (!isSceneCommand && command[1] == "DON" && this.IsOn)
                    {
                        command[1] = "DOF";
                    }
                    base.UpdateForCommand(command, isSceneCommand);
                }
            }
        }
    }
}
