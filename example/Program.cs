// The start: the host's part, and no more. It loads the plug-in as the TechHub agent does, calls
// its public overrides and runs its [DiagnosticMethod] method, with the UI engine on the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.Diagnostics.Helpers;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using UIEngine;

namespace Torritix.TechHub.Example
{
    /// <summary>
    /// What the host does with a plug-in.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// An IAgent with no members; Construct hands a new one to the plug-in's constructor, which
        /// is all the host gives it.
        /// </summary>
        private sealed class Agent : IAgent
        {
        }

        /// <summary>
        /// The class of the plug-in assembly that is marked [Plugin].
        /// </summary>
        public static Type FindPlugin()
        {
            // Single throws when no type, or more than one type, in the assembly carries [Plugin],
            // so the plug-in assembly must mark exactly one class.
            return Assembly.Load("VideoPortDiagnostic").GetTypes()
                .Single(type => type.GetCustomAttribute<PluginAttribute>() != null);
        }

        /// <summary>
        /// Activator.CreateInstance looks for a public constructor that takes one argument an Agent
        /// can be passed to, and throws MissingMethodException if there is none; the cast throws if
        /// the type does not derive from BaseDiagnosticPlugin.
        /// </summary>
        public static BaseDiagnosticPlugin Construct(Type pluginType)
        {
            return (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new Agent());
        }

        /// <summary>
        /// Item ids and the arguments of a run, from the flags: --expert, and
        /// --subtest KEY[,NAME=VALUE...] as often as wanted.
        /// </summary>
        public static (List<string> itemIds, VideoPortDiagnosticArguments arguments) ParseArguments(
            string[] args, int processId, uiEngineServerInterfaces uiEngine)
        {
            var itemIds = new List<string>();
            // SubTests starts empty rather than null, so a run without --subtest sees an empty
            // list; the process id and UI engine pass through unchanged.
            var arguments = new VideoPortDiagnosticArguments
            {
                DiagConsumer = DiagConsumerEnum.Consumer,
                SubTests = new List<SubTestInfo>(),
                AppProcessId = processId,
                UiEngineInterfaceProxy = uiEngine
            };
            // An index loop rather than foreach, because --subtest consumes the argument after it.
            for (var i = 0; i < args.Length; i++)
            {
                // Flags match exactly and case-sensitively, and a repeated --expert changes
                // nothing.
                if (args[i] == "--expert")
                {
                    arguments.DiagConsumer = DiagConsumerEnum.Expert;
                }
                else if (args[i] == "--subtest")
                {
                    // ++i skips the value so it is not also read as an item id; with --subtest
                    // last, args[++i] throws IndexOutOfRangeException. For example,
                    // "idiag.videoport.test.advanced,Port=HDMI,Mode=4K" gives key
                    // "idiag.videoport.test.advanced" with Port=HDMI and Mode=4K, in that order.
                    // Split('=', 2) keeps later '=' in the value, so "A=b=c" gives value "b=c"; a
                    // part with no '=' gets a null value from ElementAtOrDefault.
                    var parts = args[++i].Split(',');
                    arguments.SubTests.Add(new SubTestInfo
                    {
                        Key = parts[0],
                        Parameters = parts.Skip(1).Select(part => part.Split('=', 2))
                            .Select(pair => new SubTestParameter { Name = pair[0], Value = pair.ElementAtOrDefault(1) })
                            .ToList()
                    });
                }
                else
                {
                    // Any other argument, including an unknown flag, becomes an item id, in order
                    // and with duplicates kept.
                    itemIds.Add(args[i]);
                }
            }
            return (itemIds, arguments);
        }

        /// <summary>
        /// Calls the plug-in's [DiagnosticMethod] method.
        /// </summary>
        public static Task<List<DiagnosticsDatatypeItem<VideoPortDiagnosticResult>>> RunDiagnosticAsync(BaseDiagnosticPlugin plugin,
            List<string> itemIds, VideoPortDiagnosticArguments arguments, IProgress<ProgressUpdate> progress)
        {
            // Instance methods of any visibility are searched; Single throws unless exactly one
            // carries [DiagnosticMethod].
            var method = plugin.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(candidate => candidate.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            // The arguments must match the method's parameters in this order, and the cast needs
            // that exact return type; an exception thrown synchronously by the method arrives
            // wrapped in TargetInvocationException. CancellationToken.None means the run cannot be
            // cancelled from here.
            return (Task<List<DiagnosticsDatatypeItem<VideoPortDiagnosticResult>>>)method.Invoke(plugin,
                new object[] { itemIds, arguments, progress, CancellationToken.None });
        }
    }

    /// <summary>
    /// Hands each progress update on as it comes, on the reporting thread.
    /// </summary>
    public sealed class SynchronousProgress : IProgress<ProgressUpdate>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to the SynchronizationContext it captured, the
        /// handler runs inside Report, so updates are seen in the order the plug-in sends them.
        /// </summary>
        private readonly Action<ProgressUpdate> _handler;

        public SynchronousProgress(Action<ProgressUpdate> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// An exception from the handler propagates into the plug-in code that reported.
        /// </summary>
        public void Report(ProgressUpdate value)
        {
            _handler(value);
        }
    }

    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            var pluginType = Host.FindPlugin();
            var attribute = pluginType.GetCustomAttribute<PluginAttribute>();
            // The attribute cannot be null here, since FindPlugin chose the type by it.
            Console.WriteLine($"Plug-in {attribute.Id}: {attribute.Name} {attribute.Version}, {attribute.Description}");

            var plugin = Host.Construct(pluginType);
            var pluginItemIds = plugin.GetItemIds(VideoPortDiagnosticInfo.Guid);
            Console.WriteLine($"Item ids: {string.Join(", ", pluginItemIds)}");
            foreach (var record in plugin.CollectData(CancellationToken.None))
            {
                Console.WriteLine($"Record {record.DeviceItemId}: {record.Name}, {record.Description}, type {record.DeviceType}, " +
                    $"datatype {record.MetadataId}, capability {string.Join(", ", record.Capability)}, testable {record.IsTestable}");
            }
            // The host's own process id is checked here; the run itself uses the id that
            // ParseArguments puts in the arguments.
            Console.WriteLine($"Diagnostics supported here: {plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId)}");

            // Prompts and answers share the console with the progress lines, so answers are typed
            // on the console's input.
            var (itemIds, arguments) = Host.ParseArguments(args, Environment.ProcessId,
                new uiEngineServerInterfaces(Console.In, Console.Out));
            // A null OverallProgress prints as nothing before the percent sign.
            var progress = new SynchronousProgress(update => Console.WriteLine(
                $"Progress {update.OverallProgress}%: {update.DeviceId} {update.TestName} [{update.TestKey}] " +
                $"{update.Progress}% {update.Result}{(update.IsDiagnosticCompleted ? ", completed" : string.Empty)}"));
            // With no item ids on the command line, the plug-in's own ids are used, so a bare
            // --expert tests every item that GetItemIds gave.
            var results = await Host.RunDiagnosticAsync(plugin, itemIds.Count > 0 ? itemIds : pluginItemIds, arguments, progress);
            Console.WriteLine($"Results: {results.Count}");
            foreach (var result in results)
            {
                Console.WriteLine($"Result {result.ItemId}: {result.Result.OverallResult.ResultString} {result.Result.OverallResult.Result}");
            }
        }
    }
}
