using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Example;
using UIEngine;

namespace Torritix.TechHub.Tests
{
    /// <summary>
    /// One diagnostic run as the start makes it, with the UI engine answering from a string.
    /// </summary>
    internal sealed class HostRun
    {
        private readonly StringWriter _shown = new StringWriter();

        public List<ProgressUpdate> Updates { get; } = new List<ProgressUpdate>();

        public List<DiagnosticsDatatypeItem<VideoPortDiagnosticResult>> Results { get; private set; }

        /// <summary>
        /// The tests that the UI engine was asked to show, one line each.
        /// </summary>
        public IEnumerable<string> Invoked => _shown.ToString().Split(Environment.NewLine)
            .Where(line => line.StartsWith("VideoPortIDM:"));

        /// <param name="answers">The UI engine's input; null for no UI engine.</param>
        /// <param name="args">The start's flags and item ids.</param>
        public static async Task<HostRun> StartAsync(string answers, string[] args, int? processId = null)
        {
            var run = new HostRun();
            var uiEngine = answers == null ? null : new uiEngineServerInterfaces(new StringReader(answers), run._shown);
            var (itemIds, arguments) = Host.ParseArguments(args, processId ?? Environment.ProcessId, uiEngine);
            var plugin = Host.Construct(Host.FindPlugin());
            run.Results = await Host.RunDiagnosticAsync(plugin, itemIds, arguments, new SynchronousProgress(run.Updates.Add));
            return run;
        }

        /// <summary>
        /// A process whose environment says it runs in an SSH login.
        /// </summary>
        public static Process StartRemoteProcess()
        {
            var startInfo = new ProcessStartInfo("sleep", "60");
            startInfo.Environment["SSH_CONNECTION"] = "127.0.0.1 50000 127.0.0.1 22";
            return Process.Start(startInfo);
        }
    }
}
