// Stand-in for the host's base of diagnostic plug-ins: its log, the device look-up and the
// progress and result rules that every plug-in shares.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.DiagnosticResults;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// Writes a plug-in's log lines, with its log id and their level, to standard error.
    /// </summary>
    public sealed class PluginLog
    {
        private readonly string _logId;

        public PluginLog(string logId)
        {
            _logId = logId;
        }

        public PluginLog Verbose(string message) => Write(nameof(Verbose), message);

        public PluginLog Debug(string message) => Write(nameof(Debug), message);

        public PluginLog Info(string message) => Write(nameof(Info), message);

        public PluginLog Error(string message) => Write(nameof(Error), message);

        private PluginLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{_logId}] {level}: {message}");
            return this;
        }
    }

    public abstract class BaseDiagnosticPlugin
    {
        protected readonly PluginLog _log;

        /// <param name="datatypeGuid">The datatype by which the host knows the plug-in.</param>
        protected BaseDiagnosticPlugin(string logId, Guid datatypeGuid)
        {
            _log = new PluginLog(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract bool IsCommodityDiagnosticsSupported(int processId);

        /// <summary>
        /// Whether each item is present: the plug-in collects a record for it of the datatype.
        /// None when diagnostics are not supported for the process, which is reported.
        /// </summary>
        protected List<(string itemId, bool isPresent)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds,
            IProgress<ProgressUpdate> progress, string testName, string testKey, int appProcessId)
        {
            if (!IsCommodityDiagnosticsSupported(appProcessId))
            {
                var notSupported = GetMappedResultKey(ResultType.NotSupported);
                SendNotSupportedProgressUpdate(progress, testName, testKey, notSupported, notSupported);
                return new List<(string itemId, bool isPresent)>();
            }

            var records = CollectData(CancellationToken.None);
            return itemIds.Select(itemId => (itemId, records.Any(record => record.DeviceItemId == itemId &&
                Guid.TryParse(record.MetadataId, out var metadataId) && metadataId == datatypeGuid))).ToList();
        }

        /// <summary>
        /// Reports a missing device as not supported and completed, at the given overall progress.
        /// </summary>
        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey,
            string itemId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                TestName = testName,
                TestKey = testKey,
                DeviceId = itemId,
                Result = ResultType.NotSupported,
                ResultKey = GetMappedResultKey(ResultType.NotSupported),
                IsDiagnosticCompleted = true
            });
        }

        /// <summary>
        /// Reports a test with the result that its status names.
        /// </summary>
        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey,
            string status, string statusCode)
        {
            var result = GetMappedResultType(status);
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                Result = result,
                ResultKey = GetMappedResultKey(result),
                StatusCode = statusCode
            });
        }

        protected string GetMappedResultKey(ResultType result)
        {
            return result.ToString();
        }

        /// <summary>
        /// The result that a key names, ignoring case; Unknown for any other.
        /// </summary>
        protected ResultType GetMappedResultType(string resultKey)
        {
            return Enum.GetValues<ResultType>().FirstOrDefault(
                result => string.Equals(result.ToString(), resultKey, StringComparison.OrdinalIgnoreCase), ResultType.Unknown);
        }

        /// <summary>
        /// The worst of the statuses, and whether that is a pass.
        /// </summary>
        protected (string resultString, bool passed) EvaluateOverallResult(List<string> statuses)
        {
            var worst = statuses.Select(GetMappedResultType).OrderByDescending(Severity).First();
            return (GetMappedResultKey(worst), worst == ResultType.Pass);
        }

        private static int Severity(ResultType result)
        {
            switch (result)
            {
                case ResultType.Pass:
                    return 0;
                case ResultType.NotSupported:
                    return 1;
                case ResultType.Fail:
                    return 3;
                case ResultType.Error:
                    return 4;
                default:
                    return 2;
            }
        }
    }
}
