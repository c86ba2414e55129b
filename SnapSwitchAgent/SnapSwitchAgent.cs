/*
 * Runs as a periodic background agent that refreshes the app's pinned tiles from an ISY
 * controller. OnInvoke blocks on UpdateLiveTilesAsync, which skips all work unless some tile URI
 * carries a node address, then loads the saved connection settings and every node. If the settings
 * or the node load are missing, the controller is null and tiles are rebuilt as not live from the
 * page, address and name encoded in their URIs. When the settings ask for it, thermostat tiles are
 * re-queried before drawing. Each tile is built and updated on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using System.Windows;

namespace SnapSwitch
{
    public class SnapSwitchAgent : ScheduledTaskAgent
    {
        public SnapSwitchAgent()
        {
            // Hooks the handler through the dispatcher, so the subscription runs on the UI thread
            // some time after the constructor returns.
            Deployment.Current.Dispatcher.BeginInvoke(() => { Application.Current.UnhandledException += SnapSwitchAgent_UnhandledException; });
        }

        private void SnapSwitchAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Only breaks into an attached debugger; the exception is not marked handled here.
            if (Debugger.IsAttached) Debugger.Break();
        }

        protected override void OnInvoke(ScheduledTask task)
        {
            // Wait blocks the agent thread until every tile update has finished, so NotifyComplete
            // is signalled only after the work is done.
            UpdateLiveTilesAsync().Wait();
            NotifyComplete();
        }

        private async static Task UpdateLiveTilesAsync()
        {
            var shellTiles = ShellTile.ActiveTiles.ToArray();
            // If no tile yields an address, for example only program tiles, nothing is loaded and
            // no tile is touched.
            if (!shellTiles.Any(st => GetNodeAddressFromTileUri(st.NavigationUri) != null)) return;
            var controller = await LoadAllNodesAsync();
            // A null controller means offline mode, so the thermostat refresh is skipped and tiles
            // come from their URIs.
            if (controller != null && controller.ConnectionSettings.AlwaysQueryThermostat)
            {
                await RefreshThermostatsAsync(shellTiles, controller);
            }
            await UpdateTilesAsync(shellTiles, controller);
        }

        private async static Task<IsyController> LoadAllNodesAsync()
        {
            // try to connect to the UD
            IsyController controller = null;
            // No stored settings gives a null controller, and a failed node load also returns
            // null, so both cases fall back to URI-based tiles.
            var settings = await IsyConnectionSettings.LoadAsync();
            if (settings != null)
            {
                controller = new IsyController();
                controller.ConnectionSettings = settings;
                if (!await controller.UpdateAllNodesAsync())
                    controller = null;
            }
            return controller;
        }

        private async static Task RefreshThermostatsAsync(ICollection<ShellTile> shellTiles, IsyController controller)
        {
            foreach (var shellTile in shellTiles)
            {
                var nodeAddress = GetNodeAddressFromTileUri(shellTile.NavigationUri);
                if (nodeAddress == null) continue;
                var node = controller.Devices.FirstOrDefault(d => d.Address == nodeAddress);
                // Only devices that are thermostats are re-queried; addresses that match scenes or
                // nothing are skipped.
                if (node == null || !(node is IsyThermostat)) continue;
                // Awaited one at a time, so each thermostat query finishes before the next begins.
                await controller.UpdateNodeAsync(node, true);
            }
        }

        public static async Task UpdateTilesAsync(ICollection<ShellTile> shellTiles, IsyController controller)
        {
            var isLive = controller != null;
            var tasks = new List<Task>(shellTiles.Count);
            foreach (var shellTile in shellTiles)
            {
                IsyNode node = null;
                if (isLive)
                {
                    var nodeAddress = GetNodeAddressFromTileUri(shellTile.NavigationUri);
                    if (nodeAddress != null)
                    {
                        node = controller.Devices.FirstOrDefault(d => d.Address == nodeAddress);
                        // Devices are searched before scenes, so a device wins when both share an
                        // address.
                        if (node == null)
                            node = controller.Scenes.FirstOrDefault(s => s.Address == nodeAddress);
                    }
                }
                else
                {
                    node = CreateNodeFromTileUri(shellTile.NavigationUri);
                }
                if (node != null)
                {
                    // Tiles whose node cannot be found or built are left as they are.
                    tasks.Add(UpdateTileAsync(shellTile, node, isLive));
                }
            }
            // All started tile updates are awaited together; an empty list completes at once.
            await TaskEx.WhenAll(tasks);
        }

        public async static Task UpdateTileAsync(ShellTile shellTile, IsyNode node, bool isLive)
        {
            // The method completes only after the dispatcher has run the tile build; a null
            // shellTile still builds content but updates nothing.
            await Deployment.Current.Dispatcher.InvokeAsync(() =>
            {
                var tileControl = TileControl.GetTileForNode(node, isLive);
                if (shellTile != null)
                    shellTile.Update((StandardTileData)tileControl);
            });
        }

        static string GetNodeAddressFromTileUri(Uri uri)
        {
            // Example: "/DimmerPage.xaml?address=AB&name=Den" gives page "DimmerPage" and returns
            // "AB"; a URI with no '?' or with more than one returns null.
            var parts = uri.ToString().Split('?');
            if (parts.Length == 2)
            {
                var page = Path.GetFileNameWithoutExtension(parts[0]);
                // Program tiles are excluded so they never count as node tiles or trigger a node
                // lookup.
                if (page == "ProgramPage")
                {
                    return null;
                }
                var queryStrings = parts[1].Split('&');
                foreach (var queryString in queryStrings)
                {
                    // Pairs that do not split into exactly two parts are ignored; the first
                    // "address" key wins and its value is returned undecoded.
                    var queryParts = queryString.Split('=');
                    if (queryParts.Length == 2)
                    {
                        var key = queryParts[0];
                        var value = queryParts[1];
                        if (key == "address")
                            return value;
                    }
                }
            }
            return null;
        }

        static IsyNode CreateNodeFromTileUri(Uri uri)
        {
            IsyNode node = null;
            var parts = uri.ToString().Split('?');
            if (parts.Length == 2)
            {
                string address = null;
                string name = null;
                var queryStrings = parts[1].Split('&');
                foreach (var queryString in queryStrings)
                {
                    var queryParts = queryString.Split('=');
                    if (queryParts.Length == 2)
                    {
                        var key = queryParts[0];
                        var value = queryParts[1];
                        // A repeated key overwrites the earlier value, so the last one wins; only
                        // the name is unescaped.
                        if (key == "address")
                            address = value;
                        else if (key == "name")
                            name = Uri.UnescapeDataString(value);
                    }
                }
                Type type = null;
                var page = Path.GetFileNameWithoutExtension(parts[0]);
                switch (page)
                {
                    case "SwitchPage":
                        // A switch tile whose query contains "basic=1" gets no type, so no node is
                        // created for it.
                        if (!parts[1].Contains("basic=1"))
                            type = typeof(IsySwitch);
                        break;
                    case "DimmerPage":
                        type = typeof(IsyDimmer);
                        break;
                    case "ScenePage":
                        type = typeof(IsyScene);
                        break;
                    case "ThermostatPage":
                        type = typeof(IsyThermostat);
                        break;
                }
                // A node is built only when the page type, address and name were all found;
                // otherwise null is returned.
                if (type != null && address != null && name != null)
                {
                    // Each node type must have a constructor taking the address string, since
                    // CreateInstance passes it as the only argument.
                    node = (IsyNode)Activator.CreateInstance(type, address);
                    node.Name = name;
                }
            }
            return node;
        }
    }
}
