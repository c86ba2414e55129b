using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SnapSwitch.Example
{
    /// <summary>
    /// Usage: host port username password [address command...]. Lists the ISY's favourites, scenes,
    /// devices and programs; with an address and command words, sends them to that node.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var controller = new IsyController();
            controller.Status += (sender, e) => Console.WriteLine("status: {0} {1}", e.IsActive ? "busy" : "idle", e.Message);
            controller.Error += (sender, e) => Console.WriteLine("error: {0} {1}\n{2}", e.Error, e.Request, e.Response);
            controller.ConnectionSettings = new IsyConnectionSettings
            {
                Host = args[0],
                Port = ushort.Parse(args[1]),
                Username = args[2],
                Password = args[3],
                IncludePrograms = true
            };

            if (!await controller.UpdateAllNodesAsync())
                return;
            List("Favorites", controller.Favorites);
            List("Scenes", controller.Scenes);
            List("Devices", controller.Devices);
            List("Programs", controller.Programs);

            if (args.Length > 5)
            {
                IsyNode node = controller.Devices.Cast<IsyNode>().Concat(controller.Scenes).Concat(controller.Programs)
                    .First(n => n.Address == args[4]);
                await controller.SendNodeCommandAsync(node, args.Skip(5).ToArray());
                Console.WriteLine("{0}: {1}", node.Name, node.StatusText);
            }
        }

        private static void List(string title, IEnumerable<IsyNode> nodes)
        {
            Console.WriteLine(title + ":");
            foreach (IsyNode node in nodes)
                Console.WriteLine("  {0,-12} {1,-18} {2}", node.Address, node.Name, node.StatusText);
        }
    }
}
