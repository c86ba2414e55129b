using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace SnapSwitch
{
    /// <summary>
    /// Represents an IsyScene object, which groups multiple devices (and/or other scenes).
    /// </summary>
    public class IsyScene : IsyNode
    {
        private ObservableCollection<IsyDevice> devices;
        private Dictionary<string, byte> onLevels;
        private bool isDimmable; // whether any of the devices are dimmable

        /// <summary>
        /// Creates an IsyScene object with the specified node address.
        /// </summary>
        /// <param name="address">Address (without server prefix) of this IsyScene.</param>
        public IsyScene(string address) : base(address)
        {
            devices = new ObservableCollection<IsyDevice>();
            onLevels = new Dictionary<string, byte>();
        }

        /// <summary>
        /// Gets the collection of devices contained in this scene.
        /// </summary>
        public ObservableCollection<IsyDevice> Devices
        {
            get { return devices; }
        }

        /// <summary>
        /// Gets a value indicating whether any of the devices in this scene are dimmable.
        /// </summary>
        public bool IsDimmable
        {
            get { return isDimmable; }
        }

        /// <summary>
        /// Gets a bool value indicating whether any of the devices in this scene are considered to be on.
        /// </summary>
        public override bool IsOn
        {
            get
            {
                bool isAnyOn = false;

                foreach (IsyDevice device in Devices)
                {
                    if (device.IsOn)
                    {
                        isAnyOn = true;
                        break;
                    }
                }

                return isAnyOn;
            }
        }

        /// <summary>
        /// Gets the current device status as a string.
        /// </summary>
        public override string StatusText
        {
            get
            {
                bool isOn = true, isOff = true;
                foreach (var dev in devices)
                {
                    if (dev.IsOn) isOff = false;
                    else isOn = false;
                }

                if (isOff) return "Off";
                else if (!isOn) return "Mixed";

                // Reached only when every member is on, and so only when the list is not empty,
                // since an empty scene already returned "Off".
                return String.Format("{0}%", (int)Math.Round(OnLevel / 2.55));
            }
        }

        /// <summary>
        /// Gets the brightness level of this IsyScene by averaging the individual levels of dimmable
        /// devices, with non-dimmable devices counted as 100% when on.
        /// </summary>
        public byte OnLevel
        {
            get
            {
                int totalCount = 0, totalLevel = 0;
                foreach (IsyDevice device in Devices)
                {
                    // Every member counts toward the average, so off switches pull it down. A
                    // dimmer plus an on switch at 255 and 0 averages 128.
                    totalCount++;

                    IsyDimmer dimmer = device as IsyDimmer;
                    if (dimmer != null)
                    {
                        totalLevel += dimmer.OnLevel;
                    }
                    else if (device.IsOn)
                    {
                        totalLevel += 255;
                    }
                }
                // With no members this is 0/0, a NaN cast to byte.
                return (byte)Math.Round((double)totalLevel / totalCount);
            }
        }

        internal override void UpdateFromStatus(XElement statusElement, object context = null)
        {
            base.UpdateFromStatus(statusElement, context);

            // Context must be the full device list; it is only read when the element has a members
            // section.
            IEnumerable<IsyDevice> allDevices = (IEnumerable<IsyDevice>)context;

            XElement membersElement;
            if ((membersElement = statusElement.Element("members")) != null)
            {
                // The membership is rebuilt from scratch each time, unhooking old handlers first
                // so no device keeps a stale subscription.
                ClearDeviceList(devices);

                isDimmable = false;
                foreach (XElement linkElement in membersElement.Elements("link"))
                {
                    string address = linkElement.Value;
                    // Member links whose address matches no known device are skipped silently.
                    IsyDevice device = allDevices.FirstOrDefault(d => d.Address == address);
                    if (device != null)
                    {
                        AddDeviceToList(device, devices);

                        if (device is IsyDimmer)
                            isDimmable = true;
                    }
                }
                RaisePropertyChanged("IsDimmable");
            }
        }

        internal void UpdateMemberProfile(XElement memberProfileElement)
        {
            string address = (string)memberProfileElement.Element("node");
            string onLevelString = (string)memberProfileElement.Element("OL"); // WARNING: Some devices reply with OL set to NA

            byte onLevel;
            if (!String.IsNullOrEmpty(address) &&
                !String.IsNullOrEmpty(onLevelString) && byte.TryParse(onLevelString, out onLevel))
            {
                // A later profile for the same address overwrites the earlier one; NA or other
                // non-byte levels are ignored.
                onLevels[address] = onLevel;
            }       
        }

        internal override void UpdateForCommand(string[] command, bool isSceneCommand = false)
        {
            bool isOnCommand = command.Length == 2 && command[0] == "cmd" && command[1] == "DON";
            byte onLevel;

            foreach (IsyDevice device in devices)
            {
                // On DON, dimmers with a stored scene level jump straight to it; every other
                // device gets the command passed through as a scene command.
                if (isOnCommand && onLevels.TryGetValue(device.Address, out onLevel))
                {
                    IsyDimmer dimmer = device as IsyDimmer;
                    if (dimmer != null)
                    {
                        dimmer.OnLevel = onLevel;
                        continue;
                    }
                }

                device.UpdateForCommand(command, isSceneCommand: true);
            }
        }

        private void AddDeviceToList(IsyDevice device, ObservableCollection<IsyDevice> deviceList)
        {
            if (!deviceList.Contains(device))
            {
                // keep the list sorted by device name
                int index = 0;
                // Inserts before the first name that sorts at or after it, so names stay in
                // ascending culture-sensitive order.
                while (index < deviceList.Count && String.Compare(device.Name, deviceList[index].Name) > 0)
                    index++;

                deviceList.Insert(index, device);
                // Hooked only when the device is added, so duplicates never subscribe twice.
                device.PropertyChanged += HandleDevicePropertyChanged;
            }
        }

        private void ClearDeviceList(ObservableCollection<IsyDevice> deviceList)
        {
            foreach (IsyDevice device in deviceList)
            {
                device.PropertyChanged -= HandleDevicePropertyChanged;
            }
            deviceList.Clear();
        }

        private void HandleDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change in a member's on state changes both the scene's IsOn and its average
                // level.
                case "IsOn":
                    RaisePropertyChanged("IsOn");
                    RaisePropertyChanged("OnLevel");
                    break;
                case "StatusText":
                    RaisePropertyChanged("StatusText");
                    break;
                case "OnLevel":
                    RaisePropertyChanged("OnLevel");
                    break;
                default:
                    break;
            }
        }
    }
}
