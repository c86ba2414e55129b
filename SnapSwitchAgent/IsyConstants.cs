namespace SnapSwitch
{
    /// <summary>
    /// Values match the category byte reported for each device, so none can be renumbered. Gaps
    /// such as 0x17 through 0x70 are simply unused.
    /// </summary>
    public enum IsyDeviceCategory
    {
        CONTROLLER = 0,
        DIM_LIGHT_CONTROL = 0x01,
        SWITCHED_LIGHT_CONTROL = 0x02,
        NETWORK_BRIDGE = 0x03,
        IRRIGATION_CONTROL = 0x04,
        CLIMATE_CONTROL = 0x05,
        POOL_CONTROL = 0x06,
        SENSOR_ACTUATOR = 0x07,
        HOME_ENTERTAINMENT = 0x08,   // Entertainment devices
        ENERGY_MANAGEMENT   = 0x09,  // Energy management devices
        APPLIANCE_CONTROL   = 0x0A,  // Major not large appliance controls
        PLUMBING            = 0x0B,  // Plumbing and pipe related devices
        COMMUNICATION       = 0x0C,  // Communication devices such as telephones
        COMPUTER_CONTROL    = 0x0D,  // Interface devices to computers
        WINDOWS_COVERING    = 0x0E,  // Drapery,shade,and awning controls
        ACCESS_CONTROL      = 0x0F,  // Access control devices
        SECURITY_HEALTH_SAFETY = 0x10, // Security, health and safety devices. 
                                     // (Smoke detectors and such)
        SURVEILLANCE        = 0x11,  // Surveillance devices such as cameras
        AUTOMOTIVE          = 0x12,  // Automobiles
        PET_CARE            = 0x13,  // Pet Care
        TOYS                = 0x14,  // Toys
        TIME_KEEPING        = 0x15,  // Time keeping (calenders and time keeping daycing 
        HOLIDAY             = 0x16,  // Holiday gadgets
        X10                 = 0x71,
        VIRTUAL             = 0x7F,
        /// <summary>
        /// Never reported by a device; used as a placeholder when the category cannot be found.
        /// </summary>
        UNKNOWN             = 0xFE, // Used internally only
    }

    /// <summary>
    /// Subcategory codes are only meaningful together with an IsyDeviceCategory, so many names
    /// share a value across categories. Because of this, converting a number to this enum, or
    /// calling ToString on it, can give a name from a different category. Compare the numbers, not
    /// the names.
    /// </summary>
    public enum IsyDeviceSubcategory
    {
        /// <summary>
        /// Zero belongs to several entries. Within one category the two names on this line and the
        /// next stand for the same value.
        /// </summary>
        DEV_SCAT_ZERO = 0x00,
        DEV_SCAT_CONTROLINC_2430 = 0x00,
        DEV_SCAT_ICON_REMOTELINC_2843 = 0x05,
        DEV_SCAT_ICON_TABLETOP_2830 = 0x06,
        DEV_SCAT_SIGNALINC_2442 =0x09,
        DEV_SCAT_POOLUX_LCD_CONTROLLER = 0x0a,
        DEV_SCAT_ACCESSPOINT = 0x0b,
        DEV_SCAT_IES_COLOR_TOUCHSCREEN = 0x0c,

        //Subcategory #1 Dimmer control category
        DEV_SCAT_LAMPLINC_V2_2456D3 = 0x00,
        DEV_SCAT_SWITCHLINC_V2_DIMMER_2476D = 0x01,
        DEV_SCAT_INLINE_DIMMABLE = 0x02,
        DEV_SCAT_ICON_SWITCH_DIMMER_2876D3 = 0x03,
        DEV_SCAT_SWITCHLINK_V2_DIMMER_2476DH = 0x04,
        DEV_SCAT_KEYPADLINC_TIMER_2484DWH8 = 0x05,
        DEV_SCAT_LAMPLINC_2_PIN = 0x06,
        DEV_SCAT_ICON_LAMPLINC_V2_2_PIN_2456D2 = 0x07,
        DEV_SCAT_KEYPADLINC_DIMMER_2486D = 0x09,
        DEV_SCAT_ICON_INWALL_CONTROLLER_2886D = 0x0A,
        DEV_SCAT_KEYPADLINC_DIMMER_2486DWH8 = 0x0C,
        DEV_SCAT_SOCKETLINC_2454D = 0x0D,//i.e. Appliance module w/ dimmer
        DEV_CAT_BIPHY_LAMPLINC_B2457D2 = 0x0E,
        DEV_SCAT_ICON_SWITCHLINC_DIMMER_BELL_CANADA = 0x13,
        DEV_SCAT_TOGGLELINC_DIMMER_2466D = 0x17,
        DEV_SCAT_COMPANION_SWITCH_2474D = 0x18,
        DEV_SCAT_SWITCHLINC_DIMMER_W_SENSE_2476D = 0x19,
        DEV_SCAT_INLINELINC_DIMMER_2475D = 0x1A,
        DEV_SCAT_KEYPAD_LINC_DIMMER_2486D_6 = 0x1B,
        DEV_SCAT_KEYPAD_LINC_DIMMER_2486D_8 = 0x1C,
        DEV_SCAT_SWITCH_LINC_DIMMER_2476DH = 0x1D,
        DEV_SCAT_ICON_SWITCH_DIMMER_2876DB = 0x1E,
        DEV_SCAT_TOGGLELINC_DIMMER_2466D_2 = 0x1F,
        DEV_SCAT_SWITCHLINC_DIMMER_2477D = 0x20,
        DEV_SCAT_LAMPLINC_2_PIN_DIMMER_2457D2X = 0x22,

        //Subcategory #2 SWITCHED_LIGHT_CONTROL
        DEV_SCAT_KEYPADLINC_RELAY_2486SWH8 = 0x05,
        DEV_SCAT_APPLIANCELINC_OUTDOOR_2456S3E = 0x06,
        DEV_SCAT_TIMERLINC_2456S3T = 0x07,// On/Off Module w/ Timer Countdown
        DEV_SCAT_OUTLETLINC_2473 = 0x08, // Small Appliance On/Off Module Timer
        DEV_SCAT_APPLIANCELINC_2456S3 = 0x09,
        DEV_SCAT_SWITCHLINC_RELAY_2476S = 0x0A,//On/Off Switch Panel
        DEV_SCAT_ICON_ON_OFF_SWITCH_2876S = 0x0B,
        DEV_SCAT_ICON_APPLIANCE_ADAPTER_2856S3 = 0x0C,
        DEV_SCAT_TOGGLELINC_RELAY_2466S = 0x0D,
        DEV_SCAT_SWITCHLINC_RELAY_COUNTDOWN_TIMER_2476ST = 0x0E,
        DEV_SCAT_KEYPADLINC_RELAY_2486S = 0x0F,
        DEV_SCAT_INLINE_RELAY = 0x10,
        DEV_SCAT_EZSWITCH_30 = 0x11,
        DEV_SCAT_COMPANION_SWITCH_2474S = 0x12,
        DEV_SCAT_ICON_SWTICHLINC_RELAY_BELL_CANADA = 0x13,
        DEV_SCAT_INLINE_RELAY_WITH_SENSE = 0x14,
        DEV_SCAT_SWITCHLINC_RELAY_W_SENSE_2476S = 0x15,
        DEV_SCAT_ICON_RELAY_2876SB = 0x16,
        DEV_SCAT_ICON_APPLIANCELINC_2856S3B = 0x17,
        DEV_SCAT_SWITCHLINC_RELAY_2494S220 = 0x18,
        DEV_SCAT_SWITCHLINC_RELAY_2494S220_B = 0x19,
        DEV_SCAT_TOGGLELINC_RELAY_2466S_2 = 0x1A,
        DEV_SCAT_SWITCHLINC_RELAY_REMOTE_CONTROL_2476S = 0x1C,
        
        // Subcategory #3 NETWORK_BRIDGE category
        DEV_SCAT_POWERLINC_SERIAL_2414S = 0x01,
        DEV_SCAT_POWERLINC_USB_2414U = 0x02,
        DEV_SCAT_ICON_POWERLINC_SERIAL_2814S = 0x03,
        DEV_SCAT_ICON_POWERLINC_USB_2814U = 0x04,
        DEV_SCAT_POWERLINE_MODEM = 0x05,
        DEV_SCAT_IRLINC = 0x06,
        DEV_SCAT_IRLINC_TX = 0x07,
        DEV_SCAT_POWERLINC_MODEM_USB = 0x0B,
        DEV_SCAT_EZX10RF = 0x0D,
        DEV_SCAT_EZX10IR = 0x0F,

        //Subcategory #4 IRRIGATION_CONTROL category
        DEV_SCAT_COMPACTA_EZRAIN_SPRINKLER_CONTROLLER = 0x00, // also Humidity control

        //Subcategory #5 CLIMATE_CONTROL category
        DEV_SCAT_BROAN_SMSC080_EXHAUST_FAN = 0x00,
        DEV_SCAT_COMPACTA_EZTHERM = 0x01, // Thermostat control
        DEV_SCAT_BROAN_SMSC110_EXHAUST_FAN = 0x02,
        DEV_SCAT_INSTEON_THERMOSTAT_ADAPTER = 0x03,  //Includes Hvac control & cooling fan & heater control
        DEV_SCAT_COMPACTA_EZTHERMX = 0x04,// Unified thermostat control
        DEV_SCAT_BROAN_VENMAR_BEST = 0x05,

        //Subcategory #6 POOL_CONTROL category
        DEV_SCAT_COMPACTA_EZPOOL = 0x00,//Pool controller
        DEV_SCAT_COMPACTA_EZ_POOL = 0x00,//Used by compacta

        //Subcategory #7 SENSOR_ACTUATOR category
        DEV_SCAT_IO_LINC_2450 = 0x00,
        DEV_SCAT_COMPACTA_EZSENSE = 0x01,  // Environmental sensing
        DEV_SCAT_COMPACTA_EZIO_8T = 0x02,  // 8 Input I/O
        DEV_SCAT_COMPACTA_EZIO = 0x03,
        DEV_SCAT_COMPACTA_EZIO_8 = 0x04,
        DEV_SCAT_COMPACTA_EZSNS_RF = 0x05,
        DEV_SCAT_COMPACTA_EZISNS_RF = 0x06,
        DEV_SCAT_COMPACTA_EZIO_6I = 0x07,
        DEV_SCAT_COMPACTA_EZIO_4O = 0x08,
        DEV_SCAT_SYNCHRO_LINC = 0x09,
 
        //Subcategory #8 HOME_ENTERTAINMENT
        //Subcategory #9 ENERGY_MANAGEMENT Category
        DEV_SCAT_COMPACTA_EZENERGY = 0x00,
        DEV_SCAT_ONSITE_PRO_LEAK_DETECTOR = 0x01,  // Leak Detector
        DEV_SCAT_ONSITE_PRO_CONTROL_VALVE = 0x02,  // Control Valve
        DEV_SCAT_IMETER_SOLO = 0x07,
        DEV_SCAT_DUAL_BAND_NO_RELAY_240V_2477SA1 = 0x0A,
        DEV_SCAT_DUAL_BAND_NC_RELAY_240V_2477SA2 = 0x0B,
  
        //Subcategory #10 APPLIANCE_CONTROL category
        //Subcategory #11 PLUMBING Category
        //Subcategory #12 COMMUNICATIONS category
        //Subcategory #13 COMPUTER_CONTROL
        //Subcategory #14 WINDOWS_COVERING
        DEV_SCAT_SOMFY_DRAPE_CONTROLLER_RF = 0x00,
        DEV_SCAT_WEILAND_CENTRAL_DRIVE_CONTROLLER = 0x00,
        DEV_SCAT_WEILAND_SECONDARY_CENTRAL_DRIVE = 0x01,
        DEV_SCAT_WEILAND_ASSIST_DRIVE = 0x02,
        DEV_SCAT_WEILAND_ELEVATION_DRIVE = 0x03,
        
        //Subcategory #15 ACCESS_CONTROL category
        //Subcategory #16 SECURITY_HEALTH_SAFETY
        DEV_SCAT_MORNING_LINC = 0x06,

        //Subcategory #17 SURVELLANCE
        DEV_SCAT_MOTION_SENSOR_2420M = 0x01,

        //Subcategory #18 AUTOMOTIVE
        //Subcategory #19 PET_CARE category
        //Subcategory #20 TOYS category
        DEV_SCAT_TRIGGER_LINC_2421 = 0x02,

        //Subcategory #21 TIME_KEEPING category
        //Subcategory #22 HOLIDAY category
    }

    /// <summary>
    /// The mode values are fixed numbers. Keep them unchanged if other members are added.
    /// </summary>
    public enum SensorActuatorMode
    {
        Latching = 0x00,
        MomentaryA = 0x01,
        MomentaryB = 0x02,
        MomentaryC = 0x03,
        Contact = Latching,
        SensorOnly = MomentaryA,
        ActuatorOnly = MomentaryB,
        Leak = MomentaryC
    }
}
