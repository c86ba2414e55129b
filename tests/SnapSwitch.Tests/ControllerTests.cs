using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using SnapSwitch.Stubs;
using Xunit;

// The tests share the app's isolated storage (settings and favourites), so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SnapSwitch.Tests
{
    /// <summary>
    /// Drives IsyController and IsyConnectionSettings the way the app's pages do, against the
    /// stand-in ISY started on a free loopback port with the house in house.xml.
    /// </summary>
    public sealed class ControllerTests : IDisposable
    {
        private const string Dimmer = "14 A2 3B 1", Relay = "16 B3 4C 1", Thermostat = "1F 3A 7C 1", Sensor = "20 4D 8E 1", Scene = "23954";
        private static readonly string HouseFile = Path.Combine(AppContext.BaseDirectory, "house.xml");
        private readonly List<IsyServer> servers = new List<IsyServer>();
        private readonly int port;

        public ControllerTests()
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string file in new[] { "favorites.settings", "connection.settings" })
                {
                    if (storage.FileExists(file))
                        storage.DeleteFile(file);
                }
            }
            port = StartServer(null);
        }

        public void Dispose()
        {
            servers.ForEach(s => s.Dispose());
        }

        /// <summary>
        /// Starts a stand-in on a free port with the house, changed first by change if given.
        /// </summary>
        private int StartServer(Action<XElement> change)
        {
            string dataFile = HouseFile;
            if (change != null)
            {
                XElement house = XElement.Load(HouseFile);
                change(house);
                dataFile = Path.GetTempFileName();
                house.Save(dataFile);
            }
            int freePort = FreePort();
            var server = new IsyServer(dataFile, freePort, "admin", "admin");
            server.Start();
            servers.Add(server);
            return freePort;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return freePort;
        }

        private static IsyController Connect(int port, bool includePrograms = false, string password = "admin")
        {
            return new IsyController
            {
                ConnectionSettings = new IsyConnectionSettings
                {
                    Host = "127.0.0.1", Port = (ushort)port, Password = password, IncludePrograms = includePrograms
                }
            };
        }

        private async Task<IsyController> LoadAsync(bool includePrograms = false)
        {
            IsyController controller = Connect(port, includePrograms);
            Assert.True(await controller.UpdateAllNodesAsync());
            return controller;
        }

        /// <summary>
        /// The stand-in's state of one node, read by a controller of its own.
        /// </summary>
        private async Task<T> ServerNodeAsync<T>(string address) where T : IsyNode
        {
            return (T)await Connect(port).UpdateNodeAsync(address, null, false);
        }

        private static T Find<T>(IEnumerable<T> nodes, string address) where T : IsyNode
        {
            return nodes.Single(n => n.Address == address);
        }

        private static Task<IsyErrorEventArgs> NextErrorAsync(IsyController controller)
        {
            var error = new TaskCompletionSource<IsyErrorEventArgs>();
            controller.Error += (sender, e) => error.TrySetResult(e);
            return error.Task;
        }

        /// <summary>
        /// Favourites are saved in the background, so a new controller is asked until it shows them.
        /// </summary>
        private async Task AssertFavoritesOfNewControllerAsync(params string[] addresses)
        {
            IEnumerable<string> favorites = null;
            for (int attempt = 0; attempt < 50; attempt++)
            {
                favorites = (await LoadAsync()).Favorites.Select(f => f.Address).ToArray();
                if (favorites.SequenceEqual(addresses))
                    return;
                await Task.Delay(100);
            }
            Assert.Equal(addresses, favorites);
        }

        [Fact]
        public async Task SettingsAreSavedAndLoadedAgain()
        {
            Assert.Null(await IsyConnectionSettings.LoadAsync());
            var settings = new IsyConnectionSettings
            {
                Host = "isy.home", Port = 8443, UseHttps = true, Username = "owner", Password = null,
                IncludePrograms = true, AlwaysQueryThermostat = false, EnableBackgroundUpdates = true
            };
            await IsyConnectionSettings.SaveAsync(settings);

            IsyConnectionSettings loaded = await IsyConnectionSettings.LoadAsync();
            Assert.Equal(
                new object[] { "isy.home", (ushort)8443, true, "owner", "", true, false, true },
                new object[] { loaded.Host, loaded.Port, loaded.UseHttps, loaded.Username, loaded.Password, loaded.IncludePrograms, loaded.AlwaysQueryThermostat, loaded.EnableBackgroundUpdates });
        }

        [Fact]
        public void SettingsOfVersionOneAreReadAndAnUnknownVersionGivesNull()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((ushort)1);
            writer.Write("isy");
            writer.Write((ushort)80);
            writer.Write(false);
            writer.Write("admin");
            writer.Write("secret");
            writer.Write(true);
            stream.Position = 0;

            IsyConnectionSettings settings = IsyConnectionSettings.Deserialize(new BinaryReader(stream));
            Assert.Equal("secret", settings.Password);
            Assert.True(settings.IncludePrograms);
            Assert.True(settings.AlwaysQueryThermostat);
            Assert.False(settings.EnableBackgroundUpdates);

            Assert.Null(IsyConnectionSettings.Deserialize(new BinaryReader(new MemoryStream(new byte[] { 3, 0 }))));
        }

        [Fact]
        public async Task AFullLoadListsDevicesScenesAndChosenPrograms()
        {
            IsyController controller = Connect(port);
            bool loaded = false;
            controller.Loaded += (sender, e) => loaded = true;
            Assert.True(await controller.UpdateAllNodesAsync());
            Assert.True(loaded);

            // The leaf, the relay's own node, the disabled device and the modem are left out.
            Assert.Equal(
                new[] { "Desk Lamp:", "Garage Door:Closed", "Gate Sensor:Off", "Hall Thermostat:71°", "Kitchen Light:Off", "Porch Light:On" },
                controller.Devices.Select(d => d.Name + ":" + d.StatusText));
            Assert.IsType<IsyBasicSwitch>(Find(controller.Devices, "A1"));
            Assert.IsType<IsySensorActuator>(Find(controller.Devices, Sensor));
            Assert.IsType<IsyThermostat>(Find(controller.Devices, Thermostat));
            Assert.IsType<IsyDimmer>(Find(controller.Devices, Dimmer));
            Assert.IsType<IsySwitch>(Find(controller.Devices, Relay));

            // The hidden scene is left out.
            IsyScene scene = Assert.Single(controller.Scenes);
            Assert.Equal("Evening", scene.Name);
            Assert.Equal(new[] { "Kitchen Light", "Porch Light" }, scene.Devices.Select(d => d.Name));
            Assert.True(scene.IsDimmable);
            Assert.Equal("Mixed", scene.StatusText);
            Assert.Empty(controller.Programs);

            // The firmware version is read alongside the nodes.
            for (int attempt = 0; attempt < 50 && controller.FirmwareVersion == null; attempt++)
                await Task.Delay(100);
            Assert.Equal(new Version(4, 2, 30), controller.FirmwareVersion);

            // With programs chosen, the folder is left out.
            IsyController withPrograms = await LoadAsync(includePrograms: true);
            Assert.Equal(new[] { "Morning Lights:True", "Vacation:False" }, withPrograms.Programs.Select(p => p.Name + ":" + p.IsEnabled));

            // A name loses only a 'Program.' prefix and an '.Enabled' suffix.
            int namedPort = StartServer(house =>
            {
                house.Descendants("name").Single(n => n.Value == "Kitchen Light").Value = "Up-Stairs Hall";
                house.Descendants("name").Single(n => n.Value == "Vacation").Value = "Program.Vacation.Enabled";
            });
            IsyController named = Connect(namedPort, includePrograms: true);
            Assert.True(await named.UpdateAllNodesAsync());
            Assert.Equal("Up-Stairs Hall", Find(named.Devices, Dimmer).Name);
            Assert.Equal("Vacation", Find(named.Programs, "0003").Name);
        }

        [Fact]
        public async Task ATapTurnsASwitchAndASceneOnOrOff()
        {
            IsyController controller = await LoadAsync();
            var porch = (IsySwitch)Find(controller.Devices, Relay);
            Assert.True(await controller.SendNodeCommandAsync(porch, "cmd", porch.IsOn ? "DOF" : "DON"));
            Assert.False(porch.IsOn);
            Assert.False((await ServerNodeAsync<IsySwitch>(Relay)).IsOn);

            IsyScene scene = controller.Scenes.Single();
            Assert.Equal("Off", scene.StatusText);
            Assert.True(await controller.SendNodeCommandAsync(scene, "cmd", scene.IsOn ? "DOF" : "DON"));
            Assert.True(scene.IsOn);
            Assert.True((await ServerNodeAsync<IsySwitch>(Relay)).IsOn);
            // The stand-in brings the dimmer to its on-level in the scene.
            Assert.Equal(128, (await ServerNodeAsync<IsyDimmer>(Dimmer)).OnLevel);
        }

        [Fact]
        public async Task TheIoSensorsRelayIsSwitchedAtItsOwnAddress()
        {
            IsyController controller = await LoadAsync();
            var sensor = (IsySensorActuator)await controller.UpdateNodeAsync(Sensor, "Gate Sensor", false);
            Assert.Same(Find(controller.Devices, Sensor), sensor);
            Assert.Equal(SensorActuatorMode.Latching, sensor.Mode);
            Assert.False(sensor.IsActuatorOn);

            Assert.True(await controller.SendNodeCommandAsync(sensor.ActuatorAddress, sensor, "cmd", "DON"));
            Assert.True(sensor.IsActuatorOn);
            Assert.True((await ServerNodeAsync<IsySensorActuator>(Sensor)).IsActuatorOn);
        }

        [Fact]
        public async Task TheDimmerPagesCommandsChangeTheLevel()
        {
            IsyController controller = await LoadAsync();
            var dimmer = (IsyDimmer)Find(controller.Devices, Dimmer);
            // Command, then the level the node shows and the level the stand-in holds. Brighter
            // and dimmer are shown in their own steps until the node is refreshed.
            var steps = new[]
            {
                new object[] { new[] { "cmd", "DON", "128" }, 128, 128 },
                new object[] { new[] { "cmd", "DFON" }, 255, 255 },
                new object[] { new[] { "cmd", "DIM" }, 247, 247 },
                new object[] { new[] { "cmd", "BRT" }, 254, 255 },
                new object[] { new[] { "cmd", "DFOF" }, 0, 0 },
                new object[] { new[] { "cmd", "DON" }, 191, 191 },
            };
            foreach (object[] step in steps)
            {
                Assert.True(await controller.SendNodeCommandAsync(dimmer, (string[])step[0]));
                Assert.Equal((int)step[1], dimmer.OnLevel);
                Assert.Equal((int)step[2], (await ServerNodeAsync<IsyDimmer>(Dimmer)).OnLevel);
            }
            Assert.Equal("75%", dimmer.StatusText);

            // A fade up, stopped, then the refresh the page makes.
            Assert.True(await controller.SendNodeCommandAsync(dimmer, "cmd", "BMAN", "1"));
            await Task.Delay(500);
            Assert.True(await controller.SendNodeCommandAsync(dimmer, "cmd", "SMAN"));
            Assert.True(await controller.UpdateNodeAsync(dimmer, true));
            Assert.InRange(dimmer.OnLevel, 200, 254);
        }

        [Fact]
        public async Task TheScenePageSendsToTheSceneAndALevelToEachDimmer()
        {
            IsyController controller = await LoadAsync();
            IsyScene scene = controller.Scenes.Single();
            // The page's load reads the members' on-levels in the scene.
            Assert.True(await controller.UpdateNodeAsync(scene, false));
            Assert.Equal(new[] { Dimmer, Relay }, scene.Devices.Select(d => d.Address));

            Assert.True(await controller.SendNodeCommandAsync(scene, "cmd", "DON"));
            Assert.Equal(128, ((IsyDimmer)Find(scene.Devices, Dimmer)).OnLevel);
            Assert.Equal("75%", scene.StatusText);

            foreach (IsyDimmer dimmer in scene.Devices.OfType<IsyDimmer>())
                Assert.True(await controller.SendNodeCommandAsync(dimmer, "cmd", "DON", "64"));
            Assert.Equal(64, (await ServerNodeAsync<IsyDimmer>(Dimmer)).OnLevel);
            Assert.True((await ServerNodeAsync<IsySwitch>(Relay)).IsOn);

            Assert.True(await controller.SendNodeCommandAsync(scene, "cmd", "DOF"));
            Assert.Equal("Off", scene.StatusText);
            Assert.False((await ServerNodeAsync<IsyScene>(Scene)).IsOn);
        }

        [Fact]
        public async Task TheThermostatPageMovesSetpointsAndSetsTheMode()
        {
            IsyController controller = await LoadAsync();
            var thermostat = (IsyThermostat)Find(controller.Devices, Thermostat);
            Assert.Equal(new object[] { 71, 68, 76, IsyThermostat.ThermostatMode.Auto, true, false },
                new object[] { thermostat.Temperature, thermostat.HeatSetpoint, thermostat.CoolSetpoint, thermostat.Mode, thermostat.IsHeating, thermostat.IsCooling });

            Assert.True(await controller.SendNodeCommandAsync(thermostat, "cmd", "BRT"));
            Assert.Equal(new int?[] { 69, 77 }, new[] { thermostat.HeatSetpoint, thermostat.CoolSetpoint });
            Assert.True(await controller.SendNodeCommandAsync(thermostat, "cmd", "DIM"));
            Assert.True(await controller.SendNodeCommandAsync(thermostat, "cmd", "DIM"));
            var onServer = await ServerNodeAsync<IsyThermostat>(Thermostat);
            Assert.Equal(new int?[] { 67, 75 }, new[] { onServer.HeatSetpoint, onServer.CoolSetpoint });

            // The mode is shown once the page's refresh has read it back.
            Assert.True(await controller.SendNodeCommandAsync(thermostat, "set", "CLIMD", ((int)IsyThermostat.ThermostatMode.Cool).ToString()));
            Assert.Equal(IsyThermostat.ThermostatMode.Auto, thermostat.Mode);
            Assert.True(await controller.UpdateNodeAsync(thermostat, queryDeviceFirst: true));
            Assert.Equal(IsyThermostat.ThermostatMode.Cool, thermostat.Mode);
        }

        [Fact]
        public async Task TheProgramPageRunsEnablesAndDisables()
        {
            IsyController controller = await LoadAsync(includePrograms: true);
            IsyProgram vacation = Find(controller.Programs, "0003");

            Assert.True(await controller.SendNodeCommandAsync(vacation, "enable"));
            Assert.True(vacation.IsEnabled);
            Assert.True((await ServerNodeAsync<IsyProgram>("0003")).IsEnabled);

            Assert.True(await controller.SendNodeCommandAsync(vacation, "run"));
            Assert.NotEqual(default(DateTime), vacation.LastRunTime);

            Assert.True(await controller.SendNodeCommandAsync(vacation, "disable"));
            Assert.False(vacation.IsEnabled);
            Assert.False((await ServerNodeAsync<IsyProgram>("0003")).IsEnabled);
        }

        [Fact]
        public async Task FavoritesAreKeptForANewController()
        {
            IsyController controller = await LoadAsync(includePrograms: true);
            controller.Favorites.Add(Find(controller.Devices, Relay));
            controller.Favorites.Add(Find(controller.Programs, "0002"));
            // A program among the favourites brings the programs even when they are not chosen.
            // Favourites are listed by name.
            await AssertFavoritesOfNewControllerAsync("0002", Relay);
            Assert.Equal(2, (await LoadAsync()).Programs.Count);

            controller.Favorites.Remove(Find(controller.Devices, Relay));
            await AssertFavoritesOfNewControllerAsync("0002");
        }

        [Fact]
        public async Task ARefreshReadsTheNodeAgainQueryingADeviceFirst()
        {
            IsyController controller = await LoadAsync(includePrograms: true);
            IsyController other = await LoadAsync(includePrograms: true);
            Assert.True(await other.SendNodeCommandAsync(Find(other.Devices, Dimmer), "cmd", "DON", "64"));
            Assert.True(await other.SendNodeCommandAsync(Find(other.Programs, "0003"), "enable"));

            IsyDimmer dimmer = (IsyDimmer)Find(controller.Devices, Dimmer);
            Assert.True(await controller.UpdateNodeAsync(dimmer, true));
            Assert.Equal(64, dimmer.OnLevel);
            IsyProgram vacation = Find(controller.Programs, "0003");
            Assert.True(await controller.UpdateNodeAsync(vacation, true));
            Assert.True(vacation.IsEnabled);

            Task<IsyErrorEventArgs> error = NextErrorAsync(controller);
            Assert.Null(await controller.UpdateNodeAsync("99 99 99 1", null, true));
            Assert.Contains("/rest/query/99 99 99 1", (await error).Request);
        }

        [Fact]
        public async Task ABadPasswordGivesBadCredentials()
        {
            IsyController controller = Connect(port, password: "wrong");
            Task<IsyErrorEventArgs> error = NextErrorAsync(controller);
            Assert.False(await controller.UpdateAllNodesAsync());
            Assert.Equal(IsyError.BadCredentials, (await error).Error);
        }

        [Fact]
        public async Task NothingListeningGivesConnectionFailed()
        {
            IsyController controller = Connect(FreePort());
            Task<IsyErrorEventArgs> error = NextErrorAsync(controller);
            Assert.False(await controller.UpdateAllNodesAsync());
            Assert.Equal(IsyError.ConnectionFailed, (await error).Error);
        }

        [Fact]
        public async Task AnEmptyHostLeavesTheControllerUnconnected()
        {
            // The pages' own empty-host check sends the user to the settings page.
            var controller = new IsyController { ConnectionSettings = new IsyConnectionSettings { Host = "" } };
            Assert.False(await controller.UpdateAllNodesAsync());
        }

        [Fact]
        public async Task AnUnknownAddressGivesTheErrorResponseAndLeavesTheNode()
        {
            IsyController controller = await LoadAsync();
            var porch = (IsySwitch)Find(controller.Devices, Relay);
            Task<IsyErrorEventArgs> error = NextErrorAsync(controller);
            Assert.False(await controller.SendNodeCommandAsync("99 99 99 1", porch, "cmd", "DOF"));
            IsyErrorEventArgs e = await error;
            Assert.Equal(IsyError.ErrorResponse, e.Error);
            Assert.StartsWith("404 NotFound\n", e.Response);
            Assert.True(porch.IsOn);
        }

        [Theory]
        [InlineData("node")]
        [InlineData("group")]
        public async Task ANodeOrSceneWithoutItsFlagGivesADataError(string element)
        {
            int badPort = StartServer(house => house.Descendants(element).First().Attribute("flag").Remove());
            IsyController controller = Connect(badPort);
            Task<IsyErrorEventArgs> error = NextErrorAsync(controller);
            Assert.False(await controller.UpdateAllNodesAsync());
            IsyErrorEventArgs e = await error;
            Assert.Equal(IsyError.DataError, e.Error);
            Assert.NotNull(e.Exception);
        }

        [Fact]
        public async Task AThermostatModeOutsideTheKnownOnesReadsAsAuto()
        {
            IsyController controller = await LoadAsync();
            var thermostat = (IsyThermostat)Find(controller.Devices, Thermostat);
            Assert.True(await controller.SendNodeCommandAsync(thermostat, "set", "CLIMD", "8"));
            Assert.True(await controller.UpdateNodeAsync(thermostat, false));
            Assert.Equal(IsyThermostat.ThermostatMode.FanAuto, thermostat.Mode);
            Assert.True(await controller.SendNodeCommandAsync(thermostat, "set", "CLIMD", "42"));
            Assert.True(await controller.UpdateNodeAsync(thermostat, false));
            Assert.Equal(IsyThermostat.ThermostatMode.Auto, thermostat.Mode);
        }

        [Fact]
        public async Task AnIoSensorInMomentaryCModeTogglesOffWhenOn()
        {
            int momentaryPort = StartServer(house =>
            {
                house.Descendants("mode").Single().Value = "9A";
                house.Descendants("node").Single(n => (string)n.Element("address") == Sensor).Element("property").SetAttributeValue("value", "255");
            });
            IsyController controller = Connect(momentaryPort);
            var sensor = (IsySensorActuator)await controller.UpdateNodeAsync(Sensor, null, false);
            Assert.Equal(SensorActuatorMode.MomentaryC, sensor.Mode);
            Assert.True(sensor.IsOn);

            Assert.True(await controller.SendNodeCommandAsync(sensor, "cmd", "DON"));
            Assert.False(sensor.IsOn);
        }
    }
}
