/*
 * Holds the settings for reaching the controller: host, port, an HTTPS flag, credentials and three
 * option flags. Each setter raises PropertyChanged only when the value really changes. Serialize
 * and Deserialize write and read a versioned binary layout. SaveAsync and LoadAsync run them on a
 * background task against "connection.settings" in the application's isolated storage. Both take
 * the same named Mutex, so a save and a load never touch the file at once. LoadAsync yields null
 * when that file is missing or carries an unsupported version.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Threading.Tasks;

namespace SnapSwitch
{
    public class IsyConnectionSettings : ModelBase
    {
        public const string DefaultHost = "isy";
        public const UInt16 DefaultPort = 80;
        public const UInt16 DefaultHttpsPort = 443;
        public const string DefaultUsername = "admin";
        /// <summary>
        /// Written first by Serialize. Deserialize accepts versions 1 through this value, and
        /// version 1 data has no values for the last two booleans.
        /// </summary>
        private const UInt16 SerializationVersion = 2;

        private string host;
        private UInt16 port;
        private bool useHttps;
        private string username;
        private string password;
        private bool includePrograms;
        private bool alwaysQueryThermostat;
        private bool enableBackgroundUpdates;

        /// <summary>
        /// Deserialize starts from these defaults, so version 1 data leaves alwaysQueryThermostat
        /// true and enableBackgroundUpdates false.
        /// </summary>
        public IsyConnectionSettings()
        {
            host = DefaultHost;
            port = DefaultPort;
            useHttps = false;
            username = DefaultUsername;
            password = string.Empty;
            includePrograms = false;
            alwaysQueryThermostat = true;
            enableBackgroundUpdates = false;
        }

        public string Host
        {
            get
            {
                return host;
            }

            set
            {
                // Null becomes an empty string, so the field is never null. Serialize depends on
                // that, because BinaryWriter.Write(string) throws on null.
                string newValue = value ?? string.Empty;
                // Setting null while host is already empty changes nothing and raises no event.
                if (newValue != host)
                {
                    host = newValue;
                    RaisePropertyChanged("Host");
                }
            }
        }

        public UInt16 Port
        {
            get
            {
                return port;
            }

            set
            {
                // Any UInt16 is stored unchecked, including 0. Changing UseHttps does not switch
                // this to DefaultHttpsPort.
                if (value != port)
                {
                    port = value;
                    RaisePropertyChanged("Port");
                }
            }
        }

        public bool UseHttps
        {
            get
            {
                return useHttps;
            }

            set
            {
                if (value != useHttps)
                {
                    useHttps = value;
                    RaisePropertyChanged("UseHttps");
                }
            }
        }

        public string Username
        {
            get
            {
                return username;
            }

            set
            {
                string newValue = value ?? string.Empty;
                if (newValue != username)
                {
                    username = newValue;
                    RaisePropertyChanged("Username");
                }
            }
        }

        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                // Same null-to-empty rule as Host. The password is kept and later serialized as
                // plain text.
                string newValue = value ?? string.Empty;
                if (newValue != password)
                {
                    password = newValue;
                    RaisePropertyChanged("Password");
                }
            }
        }

        public bool IncludePrograms
        {
            get
            {
                return includePrograms;
            }

            set
            {
                if (value != includePrograms)
                {
                    includePrograms = value;
                    RaisePropertyChanged("IncludePrograms");
                }
            }
        }

        public bool AlwaysQueryThermostat
        {
            get
            {
                return alwaysQueryThermostat;
            }

            set
            {
                if (value != alwaysQueryThermostat)
                {
                    alwaysQueryThermostat = value;
                    RaisePropertyChanged("AlwaysQueryThermostat");
                }
            }
        }

        public bool EnableBackgroundUpdates
        {
            get
            {
                return enableBackgroundUpdates;
            }

            set
            {
                if (value != enableBackgroundUpdates)
                {
                    enableBackgroundUpdates = value;
                    RaisePropertyChanged("EnableBackgroundUpdates");
                }
            }
        }

        /// <summary>
        /// The field order here must match Deserialize exactly. The layout is a UInt16 version,
        /// length-prefixed strings, a UInt16 port and one byte per bool. Private fields are read
        /// directly, so no events fire.
        /// </summary>
        public static void Serialize(BinaryWriter writer, IsyConnectionSettings connectionSettings)
        {
            writer.Write(SerializationVersion);
            writer.Write(connectionSettings.host);
            writer.Write(connectionSettings.port);
            writer.Write(connectionSettings.useHttps);
            writer.Write(connectionSettings.username);
            writer.Write(connectionSettings.password);
            writer.Write(connectionSettings.includePrograms);
            writer.Write(connectionSettings.alwaysQueryThermostat);
            writer.Write(connectionSettings.enableBackgroundUpdates);
        }

        public static IsyConnectionSettings Deserialize(BinaryReader reader)
        {
            // Version 0 or anything above 2 returns null instead of throwing. For example, data
            // stamped 3 loads as null. Data that is too short still throws from the reader.
            UInt16 version = reader.ReadUInt16();
            if (1 > version || version > SerializationVersion)
                return null;

            // Fields are set directly, bypassing the setters. No PropertyChanged is raised, and
            // ReadString never returns null, so the non-null rule still holds.
            IsyConnectionSettings result = new IsyConnectionSettings();
            result.host = reader.ReadString();
            result.port = reader.ReadUInt16();
            result.useHttps = reader.ReadBoolean();
            result.username = reader.ReadString();
            result.password = reader.ReadString();
            result.includePrograms = reader.ReadBoolean();
            // Version 1 data ends after includePrograms. Reading two more booleans would run past
            // what was written.
            if (version >= 2)
            {
                result.alwaysQueryThermostat = reader.ReadBoolean();
                result.enableBackgroundUpdates = reader.ReadBoolean();
            }

            return result;
        }

        /// <summary>
        /// The settings object is read when the background task runs, not when SaveAsync is called.
        /// Failures surface through the returned task.
        /// </summary>
        public static Task SaveAsync(IsyConnectionSettings connectionSettings)
        {
            return
                TaskEx.Run(
                () =>
                {
                    // The mutex name is shared with LoadAsync. It is created unowned, and WaitOne
                    // blocks until no other holder has it.
                    using (Mutex mutex = new Mutex(false, typeof(IsyConnectionSettings).FullName))
                    {
                        mutex.WaitOne();
                        try
                        {
                            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                // CreateFile replaces any existing file, so each save rewrites the
                                // whole record.
                                using (var fs = storage.CreateFile("connection.settings"))
                                {
                                    using (BinaryWriter writer = new BinaryWriter(fs))
                                    {
                                        Serialize(writer, connectionSettings);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Releasing in finally frees the mutex even if writing throws. Release
                            // happens on the same thread that acquired it, because both run inside
                            // this one lambda.
                            mutex.ReleaseMutex();
                        }
                    }
                });
        }

        /// <summary>
        /// Callers must handle null. It means no saved file exists or its version is unsupported,
        /// and they should fall back to new default settings.
        /// </summary>
        public static async Task<IsyConnectionSettings> LoadAsync()
        {
            return
                await
                TaskEx.Run(
                () =>
                {
                    using (Mutex mutex = new Mutex(false, typeof(IsyConnectionSettings).FullName))
                    {
                        mutex.WaitOne();
                        try
                        {
                            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                IsyConnectionSettings result = null;

                                // A missing file yields null rather than an exception.
                                if (storage.FileExists("connection.settings"))
                                {
                                    using (var fs = storage.OpenFile("connection.settings", FileMode.Open))
                                    {
                                        using (BinaryReader reader = new BinaryReader(fs))
                                        {
                                            result = Deserialize(reader);
                                        }
                                    }
                                }

                                return result;
                            }
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                });
        }
    }
}
