// The example host: it does the agent's part for the Memory Diagnostics plug-in.
//   collect                         prints each telemetry record
//   basic|advanced [itemId ...]     runs the test (default: the plug-in's items); Ctrl+C cancels it
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DCF.Interfaces;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;

namespace Torritix.TechHub.Examples.Host
{
    /// <summary>
    /// The agent: its plug-in manager holds the plug-ins it is given
    /// </summary>
    public class Agent : IAgent, IPluginManager
    {
        /// <summary>
        /// Holds every object it is given, of any type; FindPluginsByType filters them by runtime
        /// type on each call, so the agent serves as its own plug-in manager.
        /// </summary>
        private readonly List<object> _plugins;

        /// <summary>
        /// With no arguments the list is empty, and every FindPluginsByType call then yields
        /// nothing.
        /// </summary>
        public Agent(params object[] plugins) => _plugins = plugins.ToList();

        public IPluginManager PluginManager => this;

        public IEnumerable<T> FindPluginsByType<T>() => _plugins.OfType<T>();
    }

    /// <summary>
    /// Prints each progress update as it is reported
    /// </summary>
    public class ConsoleProgress : IProgress<ProgressUpdate>
    {
        /// <summary>
        /// TrimEnd drops the trailing spaces left when the last fields print as empty, as null
        /// values do in an interpolated string.
        /// </summary>
        public void Report(ProgressUpdate update) =>
            Console.WriteLine($"{update.DeviceId} {update.TestKey} {update.Progress}% {update.ResultKey} {update.StatusCode} {update.REKey}".TrimEnd());
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The agent holds only a CommonPlatformServices instance, which the plug-in can look
            // up through FindPluginsByType.
            var plugin = new MemoryDiagnostic(new Agent(new CommonPlatformServices()));
            var command = args.FirstOrDefault();
            if (command == "collect")
            {
                plugin.CollectData(CancellationToken.None).ForEach(record => Console.WriteLine($"{record.ItemId} {record.DataType} {record.Data}"));
                return 0;
            }
            // Any other first argument, or none, prints the usage and exits with 2, so it stays
            // apart from 1, a failed test, and 0, success.
            if (command is not ("basic" or "advanced"))
            {
                Console.Error.WriteLine("usage: Host collect | basic [itemId ...] | advanced [itemId ...]");
                return 2;
            }

            using var cancellation = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                // Setting e.Cancel keeps the process alive after Ctrl+C, so the running test sees
                // the token cancelled and can still return its results.
                e.Cancel = true;
                cancellation.Cancel();
            };
            var arguments = new MemoryDiagnosticArguments
            {
                DiagnosticType = command == "basic" ? MemoryDiagnosticType.MemoryBasicDiagnosticTest : MemoryDiagnosticType.MemoryAdvancedDiagnosticTest
            };
            // Ids after the command replace the plug-in's own list; for example, "advanced A B"
            // asks for just A and B.
            var itemIds = args.Length > 1 ? args.Skip(1).ToList() : plugin.GetItemIds(MemoryDiagnosticInfo.Guid);
            // RunDiagnosticAsync picks the plug-in method by the arguments' type and returns its
            // result as object; the cast throws InvalidCastException if that result is another
            // type.
            var results = (List<DiagnosticsDatatypeItem<MemoryDiagnosticResult>>)(await plugin.RunDiagnosticAsync(itemIds, arguments, new ConsoleProgress(), cancellation.Token))!;
            results.ForEach(item => Console.WriteLine($"{item.ItemId}: {item.Value.OverallResult.ResultString}"));
            // All is true for an empty list, so a run with no items also exits with 0.
            return results.All(item => item.Value.OverallResult.Result) ? 0 : 1;
        }
    }
}
