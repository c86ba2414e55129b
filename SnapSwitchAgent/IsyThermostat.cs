using System;

namespace SnapSwitch
{
    /// <summary>
    /// Represents an Insteon thermostat device.
    /// </summary>
    public class IsyThermostat : IsyDevice
    {
        /// <summary>
        /// Represents the behavior mode of an IsyThermostat.
        /// </summary>
        public enum ThermostatMode
        {
            /// <summary>
            /// Indicates that the thermostat is "off", i.e. heating and cooling are not activated.
            /// </summary>
            Off = 0,

            /// <summary>
            /// Indicates that the thermostat is in "heat" mode.
            /// </summary>
            Heat = 1,

            /// <summary>
            /// Indicates that the thermostat is in "cool" mode.
            /// </summary>
            Cool = 2,

            /// <summary>
            /// Indicates that the thermostat will automatically choose "heat" or "cool" mode.
            /// </summary>
            Auto = 3,

            /// <summary>
            /// Indicates that the thermostat's fan is set to always run.
            /// </summary>
            Fan = 4,

            /// <summary>
            /// Indicates that the thermostat is following an automatic temperature change schedule
            /// (setback / schedule mode), and will choose "heat" or "cool" mode as appropriate.
            /// </summary>
            ProgramAuto = 5,

            /// <summary>
            /// Indicates that the thermostat is following an automatic temperature change schedule
            /// (setback / schedule mode), in "heat" mode.
            /// </summary>
            ProgramHeat = 6,

            /// <summary>
            /// Indicates that the thermostat is following an automatic temperature change schedule
            /// (setback / schedule mode), in "cool" mode.
            /// </summary>
            ProgramCool = 7,

            /// <summary>
            /// Indicates that the thermostat's fan runs only while heating or cooling.
            /// </summary>
            FanAuto = 8
        }

        private int temperature;
        private ThermostatMode mode;
        private int? heatSetpoint;
        private int? coolSetpoint;
        private bool isHeating;
        private bool isCooling;

        /// <summary>
        /// Creates a new IsyThermostat object.
        /// </summary>
        /// <param name="address">Address (without node server prefix) of this IsyThermostat.</param>
        public IsyThermostat(string address) : base(address)
        {
        }

        /// <summary>
        /// Gets a bool value indicating whether this device is considered to be on.
        /// </summary>
        public override bool IsOn
        {
            get { return this.Mode != ThermostatMode.Off; }
        }

        /// <summary>
        /// Gets a string representing the device status.
        /// </summary>
        public override string StatusText
        {
            get { return String.Format("{0}°", Temperature); }
        }

        /// <summary>
        /// Gets the current temperature as sensed by this thermostat.
        /// </summary>
        public int Temperature
        {
            get { return temperature; }
            private set
            {
                if (value != temperature)
                {
                    temperature = value;
                    RaisePropertyChanged("Temperature");
                    RaisePropertyChanged("StatusText");
                }
            }
        }

        /// <summary>
        /// Gets the behavior mode of this IsyThermostat.
        /// </summary>
        public ThermostatMode Mode
        {
            get { return mode; }
            private set
            {
                if (value != mode)
                {
                    bool isOnChanged = (value == ThermostatMode.Off) != (mode == ThermostatMode.Off);
                    mode = value;
                    RaisePropertyChanged("Mode");
                    if (isOnChanged) RaisePropertyChanged("IsOn");
                }
            }
        }

        /// <summary>
        /// Gets the heating temperature setpoint of this IsyThermostat.
        /// </summary>
        public int? HeatSetpoint
        {
            get { return heatSetpoint; }
            private set
            {
                if (value != heatSetpoint)
                {
                    heatSetpoint = value;
                    RaisePropertyChanged("HeatSetpoint");
                }
            }
        }

        /// <summary>
        /// Gets the cooling temperature setpoint of this IsyThermostat.
        /// </summary>
        public int? CoolSetpoint
        {
            get { return coolSetpoint; }
            private set
            {
                if (value != coolSetpoint)
                {
                    coolSetpoint = value;
                    RaisePropertyChanged("CoolSetpoint");
                }
            }
        }

        /// <summary>
        /// Gets whether the thermostat is currently signaling for heat.
        /// </summary>
        public bool IsHeating
        {
            get { return isHeating; }
            private set
            {
                if (value != isHeating)
                {
                    isHeating = value;
                    RaisePropertyChanged("IsHeating");
                }
            }
        }

        /// <summary>
        /// Gets whether the thermostat is currently signaling for cooling.
        /// </summary>
        public bool IsCooling
        {
            get { return isCooling; }
            private set
            {
                if (value != isCooling)
                {
                    isCooling = value;
                    RaisePropertyChanged("IsCooling");
                }
            }
        }

        internal override void UpdateFromStatusProperty(string name, string value)
        {
            switch (name)
            {
                case "ST":
                    int newTemperature;
                    // The raw value is in half-degree units; 144 becomes 72. Zero or unparsable
                    // readings keep the last temperature rather than showing 0°.
                    if (Int32.TryParse(value, out newTemperature) && newTemperature > 0) // ST appears to be zero if the value can't be read
                        this.Temperature = newTemperature / 2;
                    break;
                case "CLISPH":
                    int newHeatSetpoint;
                    if (Int32.TryParse(value, out newHeatSetpoint))
                        this.HeatSetpoint = newHeatSetpoint / 2;
                    else
                        this.HeatSetpoint = null;
                    break;
                case "CLISPC":
                    int newCoolSetpoint;
                    if (Int32.TryParse(value, out newCoolSetpoint))
                        this.CoolSetpoint = newCoolSetpoint / 2;
                    else
                        this.CoolSetpoint = null;
                    break;
                case "CLIMD":
                    int intMode;
                    // Only values 0 through 8 map to a mode; anything else, including text that
                    // does not parse, falls back to Auto.
                    if (Int32.TryParse(value, out intMode) && Enum.IsDefined(typeof(ThermostatMode), intMode))
                        this.Mode = (ThermostatMode)intMode;
                    else
                        this.Mode = ThermostatMode.Auto;
                    break;
                case "CLIHCS":
                    int hcsValue;
                    if (Int32.TryParse(value, out hcsValue))
                    {
                        // Only 1 means heating and 2 means cooling; any other number clears both,
                        // so the two flags are never true together.
                        this.IsHeating = hcsValue == 0x01;
                        this.IsCooling = hcsValue == 0x02;
                    }
                    else
                    {
                        this.IsHeating = false;
                        this.IsCooling = false;
                    }
                    break;
                default:
                    break;
            }
        }

        internal override void UpdateForCommand(string[] command, bool isSceneCommand = false)
        {
            // Nudges both setpoints by one display degree, keeping each within 0..127; a null
            // setpoint stays null.
            if (command.Length == 2 && command[0] == "cmd" && command[1] == "BRT") // increase temperature setting
            {
                if (this.HeatSetpoint != null && this.HeatSetpoint < 127)
                    this.HeatSetpoint++;
                if (this.CoolSetpoint != null && this.CoolSetpoint < 127)
                    this.CoolSetpoint++;
            }
            else if (command.Length == 2 && command[0] == "cmd" && command[1] == "DIM") // decrease temperature setting
            {
                if (this.HeatSetpoint != null && this.HeatSetpoint > 0)
                    this.HeatSetpoint--;
                if (this.CoolSetpoint != null && this.CoolSetpoint > 0)
                    this.CoolSetpoint--;
            }
        }
    }
}
