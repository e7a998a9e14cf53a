/*
 * Provides a video-port diagnostic plugin that exposes one testable item, refuses to run in a
 * remote session, and drives the video-port subtests through a UI engine proxy.
 * RunVideoPortDiagAsync first resets the shared per-run state: the applicable-test map, the
 * subtest filter, the proxy and the carried overall progress. It then walks the device statuses,
 * reporting no-device progress for absent items and awaiting RunTestAsync for each present one in
 * turn. RunTestAsync builds the subtest list with GetVideoPortDiagnostics and narrows it by the
 * caller's subtest keys. It invokes each subtest, polls every second for a status, and folds the
 * statuses into one overall result. Overall progress is carried from one device to the next
 * through lastOverallProgressReported, so devices must run one at a time and in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.Common.Diagnostics.Helpers;
using Torritix.Common.Utilities.Helpers;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using UIEngine;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Registers the plugin under the constant id, name, version and description declared below.
    /// </summary>
    [Plugin(Id, Name,
        Version = Version, Description = Description)]
    public class VideoPortDiagnostic : BaseDiagnosticPlugin
    {
        /// <summary>
        /// Passed as the first argument of every InvokeUI call in RunTestAsync.
        /// </summary>
        internal const string IdmName = "VideoPortIDM";
        /// <summary>
        /// Logged at error level when RunTestAsync catches an exception.
        /// </summary>
        internal const string ErrorMessage = "Failure during VideoPort diagnostics";
        private const string Id = "{319fe26f-5d5f-43a5-9f8f-a560a11f2270}";
        private const string Name = "VideoPort Diagnostics Plugin";
        /// <summary>
        /// Handed to the base class constructor together with the diagnostic guid.
        /// </summary>
        private const string LogId = "VdoDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run VideoPort diagnostic tests";

        /// <summary>
        /// The single item id: GetItemIds returns it, CollectData uses it as the device item id,
        /// and GetItemIdMappedValue accepts nothing else.
        /// </summary>
        private const string VideoPortsItemId = "VideoPorts";
        private Torritix.TechHub.Common.Utilities.Helpers.IDiagWrapperHelper _videoPortWrapper;
        /// <summary>
        /// Maps each test name to its AvailableVideoPortTests value and is rebuilt at the start of
        /// each run. GetVideoPortDiagnostics reads it to choose the subtests, and RunTestAsync uses
        /// its count as the default number of subtests.
        /// </summary>
        private Dictionary<string, int> ApplicableVideoPortTests = new Dictionary<string, int>();
        private enum AvailableVideoPortTests
        {
            /// <summary>
            /// VideoPortTest is 1, and AdvancedVideoPortTest takes 2 implicitly.
            /// </summary>
            VideoPortTest = 1, AdvancedVideoPortTest
        }

        /// <summary>
        /// Replaced by arguments.SubTests on each run. When it is non-empty, it narrows the
        /// subtests by key and supplies the advanced test's parameters; the null-conditional checks
        /// in RunTestAsync treat null like empty.
        /// </summary>
        private List<SubTestInfo> _filteredSubTests = new List<SubTestInfo>();
        /// <summary>
        /// Set per run from the arguments. When it is null, RunTestAsync runs no subtest and the
        /// result keeps its initial failed state.
        /// </summary>
        private UIEngine.uiEngineServerInterfaces _uiEngineInterfaceProxy;
        /// <summary>
        /// Set in RunTestAsync's catch, read in its finally, and cleared there before the next
        /// device.
        /// </summary>
        private bool hasExceptionOccured = false;
        /// <summary>
        /// Overall percent already reached by earlier devices; each device adds its share on top of
        /// this value.
        /// </summary>
        private int? lastOverallProgressReported = 0;

        /// <summary>
        /// Created on the first read only; if several threads race on that read, a single instance
        /// is kept.
        /// </summary>
        private Torritix.TechHub.Common.Utilities.Helpers.IDiagWrapperHelper VideoPortWrapper =>
            LazyInitializer.EnsureInitialized(ref _videoPortWrapper, () =>
                {
                    return new VideoPortDiagWrapperHelper();
                }
            );

        /// <summary>
        /// The base class receives the log id and the diagnostic guid.
        /// </summary>
        public VideoPortDiagnostic(Torritix.Client.Framework.Interfaces.IAgent agent) : base(LogId, VideoPortDiagnosticInfo.Guid)
        {
            _log.Verbose("Constructed VideoPortDiagnostic");
        }

        /// <summary>
        /// The diagnosticId argument does not affect the result; the list always holds one id.
        /// </summary>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            return new List<string> { VideoPortsItemId };
        }

        /// <summary>
        /// Collect video port data from the system
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Metadata is taken from a fresh result object so the collected record's commodity
            // type and datatype id match the results this plugin produces.
            var VideoportMeta = new VideoPortDiagnosticResult().Metadata;
            return new List<CommodityDataCommonFormat>
            {
                new CommodityDataCommonFormat
                {
                    Name = "VideoPort",
                    DeviceItemId = VideoPortsItemId,
                    Capability = new List<string>
                    {
                        "Video Ports"
                    },
                    Description = "Video Port",
                    DeviceType = VideoportMeta.CommodityType,
                    MetadataId = VideoportMeta.DatatypeId,
                    IsTestable = true
                }
            };
        }

        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            // A remote session for the given process makes the commodity unsupported; any other
            // case is supported.
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Videoport test in Remote session");
                return false;
            }

            return true;
        }

        private static string GetItemIdMappedValue(string dtpItemId)
        {
            // Maps the one known id to itself. Any other id throws, and inside RunTestAsync that
            // exception is caught and turned into an Error result.
            if (dtpItemId == VideoPortsItemId) return VideoPortsItemId;

            throw new System.InvalidOperationException($"Invalid DTP item id {dtpItemId}");
        }

        /// <summary>
        /// Returns the Videoport's diagnostic name.
        /// </summary>
        /// <returns></returns>
        private string GetTestName()
        {
            return "Video Port - Functional Tests";
        }

        private string GetTestKey()
        {
            // Also used as the DIAGNOSTIC_INFO key for the basic test, and compared with the
            // caller's subtest filter keys.
            return "idiag.videoport.test";
        }


        /// <summary>
        /// Leveraging the generic VideoportDiagnosticResults type to run the Videoport diagnostics.
        /// </summary>
        /// <param name="itemIDs"></param>
        /// <param name="arguments"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<VideoPortDiagnosticResult>>> RunVideoPortDiagAsync(
            List<string> itemIDs,
            VideoPortDiagnosticArguments arguments,
            IProgress<ProgressUpdate> progress,
            CancellationToken cancellationToken)
        {
            // Instance fields survive between runs, so the test map and the carried progress are
            // reset here before anything reads them.
            ApplicableVideoPortTests.Clear();
            lastOverallProgressReported = 0;

            // The basic test is always added; the advanced test is added only for the Expert
            // consumer.
            ApplicableVideoPortTests.Add("VideoPortTest", (int)AvailableVideoPortTests.VideoPortTest);
            if (arguments.DiagConsumer == DiagConsumerEnum.Expert)
            {
                ApplicableVideoPortTests.Add("AdvancedVideoPortTest", (int)AvailableVideoPortTests.AdvancedVideoPortTest);
            }
            _filteredSubTests = arguments.SubTests;
            // Returns a presence flag per requested item. The later checks against the device
            // count rely on it not being empty.
            var itemStatus = GetDeviceStatus(new VideoPortDiagnosticResult().Metadata.GetDatatypeGuid(), itemIDs, progress, GetTestName(), GetTestKey(), arguments.AppProcessId);
            if (!itemStatus.Any())
            {
                // With no devices, the method returns an empty list and reports no progress from
                // here.
                return new List<DiagnosticsDatatypeItem<VideoPortDiagnosticResult>>();
            }
            // One-based, so the last device has deviceIndex equal to totalDeviceCount, which
            // RunTestAsync checks to finish the progress at 100.
            var deviceIndex = 1;
            var totalDeviceCount = itemStatus.Count();

            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            List<DiagnosticsDatatypeItem<VideoPortDiagnosticResult>> results = new();
            // Each device is awaited before the next one starts, so lastOverallProgressReported
            // grows in device order.
            foreach (var device in itemStatus)
            {
                if (device.isPresent == false)
                {
                    // Reports the device's share of the overall percent; for example, device 2 of
                    // 4 gives (2 * 100.0) / 4 = 50.
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.itemId, (int)((deviceIndex * 100.0) / totalDeviceCount));
                }
                else
                {
                    // Arguments are evaluated left to right, so the timestamp is taken after
                    // RunTestAsync finishes.
                    results.Add(new DiagnosticsDatatypeItem<VideoPortDiagnosticResult>(
                        await RunTestAsync(arguments.GetDiagnosticType(), device.itemId,
                            progress, deviceIndex, totalDeviceCount, cancellationToken),
                        device.itemId, DateTimeOffset.UtcNow));
                }
                deviceIndex++;
            }
            return results;
        }

        /// <summary>
        ///     Return list of applicable tests (ex. VideoPortTest, AdvancedVideoPortTest) which need to be executed.
        /// </summary>
        private List<DIAGNOSTIC_INFO> GetVideoPortDiagnostics()
        {
            try
            {
                var diagnosticInfoList = new List<DIAGNOSTIC_INFO>();

                // Builds one DIAGNOSTIC_INFO per map entry by switching on the entry's value; a
                // value matching neither case adds nothing.
                foreach (var test in ApplicableVideoPortTests)
                {
                    switch (test.Value)
                    {
                        case ((int)AvailableVideoPortTests.VideoPortTest):
                            // Basic test: diag id D2201, with the same name and key as GetTestName
                            // and GetTestKey.
                            diagnosticInfoList.Add(new DIAGNOSTIC_INFO(GetTestName(), // Name
                                                        "D2201", // Diag Id
                                                        ApplicableVideoPortTests["VideoPortTest"], // TestID
                                                        "Videoport_D2201", // RE Key
                                                        true, // RE Status
                                                        GetTestKey()));
                            continue;

                        case ((int)AvailableVideoPortTests.AdvancedVideoPortTest):
                            // Advanced test: its key "idiag.videoport.test.advanced" is the one
                            // RunTestAsync checks before passing the caller's parameters.
                            diagnosticInfoList.Add(new DIAGNOSTIC_INFO("Advanced Video Port", // Name
                                                       "D2202", // Diag Id
                                                       ApplicableVideoPortTests["AdvancedVideoPortTest"], // TestID
                                                       "Videoport_Advanced_D2202", // RE Key
                                                       true, // RE Status
                                                       "idiag.videoport.test.advanced"));
                            continue;
                    }
                }
                return diagnosticInfoList;
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Execution of diagnostics
        /// </summary>
        /// <param name="diagnosticType"></param>
        /// <param name="itemId">DTP deviceId</param>
        /// <param name="progress"></param>
        /// <param name="deviceIndex"></param>
        /// <param name="totalDeviceCount"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<VideoPortDiagnosticResult> RunTestAsync(VideoPortDiagnosticType diagnosticType, string itemId,
                                                    IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // The result starts as a failure with an empty string and stays that way if no branch
            // below sets it.
            var result = new VideoPortDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = String.Empty,
                }
            };

            // The first report marks the device as in progress at 0 percent.
            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = GetTestName(),
                Result = ResultType.Inprogress,
                ResultKey = GetMappedResultKey(ResultType.Inprogress),
                DeviceId = itemId,

            };

            // Passing the token to Task.Run only stops the work from starting once cancellation is
            // requested; after it starts, the token reaches InvokeUI and the status polling.
            return await Task.Run(async () =>
            {
                try
                {
                    // Each report gets a cloned snapshot, because progressData is changed and
                    // reported again afterwards.
                    progress?.Report(progressData.Clone());
                    _log.Debug($"{nameof(VideoPortDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    // Defaults to all applicable tests and is replaced by the filtered count when
                    // a filter is present.
                    var numberOfTestsToExecute = ApplicableVideoPortTests.Count;
                    var parsedResults = new List<string>();
                    var testResults = new List<string>();
                    var testExecuted = false;
                    var diagnosticExecutionCount = 0;

                    if (_uiEngineInterfaceProxy != null)
                    {
                        var diagnostics = GetVideoPortDiagnostics();

                        if (_filteredSubTests?.Count > 0)
                        {
                            // Keeps only the subtests whose key matches some filter key, ignoring
                            // case. For example, a Standard run filtered to the advanced key keeps
                            // nothing.
                            diagnostics = diagnostics.Where(subtest => _filteredSubTests.Any(subtestConfig => string.Equals(subtestConfig.Key, subtest.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            numberOfTestsToExecute = diagnostics.Count;
                            _log.Info("Applied filter on the SubTests");

                            // Each filter key with no matching subtest adds a NotSupported entry
                            // and sends a not-supported progress update.
                            foreach (var subTestInfo in _filteredSubTests)
                            {
                                if (!diagnostics.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    const string status = "NotSupported";
                                    testResults.Add(GetMappedResultKey(ResultType.NotSupported));
                                    SendNotSupportedProgressUpdate(progress ,"NotApplicable", subTestInfo.Key, status, "NotApplicable");
                                    continue;
                                }
                            }
                        }

                        foreach (var diagnosticInfo in diagnostics)
                        {
                            // Setting the Progress block for individual tests
                            var subTestNumber = ++diagnosticExecutionCount;
                            progressData.StartTime = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = diagnosticInfo.DiagTestName;
                            progressData.TestKey = diagnosticInfo.DiagTestKey;
                            // Per-subtest fields are reset so the start report does not carry the
                            // previous subtest's outcome.
                            progressData.Progress = 0;
                            progressData.Result = ResultType.Unknown;
                            progressData.Duration = null;
                            progressData.StatusCode = diagnosticInfo.DiagId;
                            progressData.REKey = diagnosticInfo.REKey;

                            progress?.Report(progressData.Clone());

                            // Key value pair parameters passed to the sub test
                            var subtestParam = new List<SubTestParam>();
                            if(_filteredSubTests?.Count > 0)
                            {
                                // Not null here, because the list was already filtered to keys
                                // present in the filter. Two filter entries with the same key make
                                // SingleOrDefault throw, which ends in an Error result.
                                var subTestInfo = _filteredSubTests.SingleOrDefault(x => string.Equals(x.Key, diagnosticInfo.DiagTestKey, StringComparison.OrdinalIgnoreCase));

                                if (diagnosticInfo.DiagTestKey.Equals("idiag.videoport.test.advanced"))
                                {
                                    foreach (var parameter in subTestInfo.Parameters)
                                    {
                                        subtestParam.Add(new SubTestParam { Name = parameter.Name, Value = parameter.Value });
                                    }
                                }
                            }

                            // The subtest id is passed as a ushort, and the item id passes through
                            // GetItemIdMappedValue.
                            await _uiEngineInterfaceProxy.InvokeUI(IdmName, (ushort)diagnosticInfo.SubTestId, GetItemIdMappedValue(itemId), subtestParam, cancellationToken);

                            _log.Debug($"{nameof(VideoPortDiagnostic)}:{progressData.TestKey} REKey : {progressData.REKey}");

                            string status = string.Empty;
                            // Poll once a second until the UI engine gives a non-empty status. The
                            // loop ends when a status comes back, an exception is thrown or the
                            // caller cancels.
                            do
                            {
                                // When the token is cancelled, Task.Delay throws, and the catch
                                // below records an Error result for the device.
                                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                                status = await _uiEngineInterfaceProxy.GetTestStatus();
                            } while (status == string.Empty);

                            progressData.Result = GetMappedResultType(status);
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            // Subtracting two protobuf Timestamps gives a protobuf Duration.
                            progressData.Duration = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.Progress = 100;
                            // Integer division is used. With two subtests, 100 / 2 = 50, so
                            // subtest 2 yields 100; with three, 100 / 3 = 33, so the last yields
                            // 99.
                            var normalizedTestNumber = subTestNumber * (100 / numberOfTestsToExecute);
                            // Divides by the device count and adds the carried value. With two
                            // devices of two subtests, device 1 ends at 0 + 100 / 2 = 50 and
                            // device 2 ends at 50 + 50 = 100.
                            progressData.OverallProgress = lastOverallProgressReported + ((normalizedTestNumber) / totalDeviceCount);
                            // Completion is flagged on the last subtest unless this is the last
                            // device and the sum fell short of 100; that case, such as 99, is
                            // finished in the finally block.
                            if (subTestNumber == numberOfTestsToExecute && (deviceIndex < totalDeviceCount || (progressData.OverallProgress == 100)))
                                progressData.IsDiagnosticCompleted = true;

                            testResults.Add(status);
                            // A null list of error codes is treated as empty.
                            parsedResults.AddRange(await _uiEngineInterfaceProxy.GetTestErrorCodes() ?? new());
                            progress?.Report(progressData.Clone());

                            _log.Debug($"{nameof(VideoPortDiagnostic)}: Current execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");
                            testExecuted = true;
                        }
                        // Carried over so the next device's progress starts from here.
                        lastOverallProgressReported = progressData.OverallProgress;

                        // EvaluateOverallResult turns the collected statuses into a result string
                        // and a pass flag.
                        if (testExecuted && testResults.Count != 0)
                        {
                            (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(testResults);
                        }
                        else
                        {
                            // Reached when no subtest ran, for example when every filter key was
                            // unsupported. The device is then reported as failed and complete, and
                            // its carried progress becomes its share, such as 50 for device 1 of
                            // 2.
                            progressData.Result = ResultType.Fail;
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            lastOverallProgressReported = (int)(((deviceIndex * 1.0) / totalDeviceCount) * 100);
                            progressData.IsDiagnosticCompleted = true;
                            progress?.Report(progressData.Clone());
                            (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string>() { progressData.ResultKey });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including cancellation during polling, makes the device's
                    // result Error and sets its carried progress to the device's share.
                    progressData.Result = ResultType.Error;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    lastOverallProgressReported = (int)(((deviceIndex * 1.0) / totalDeviceCount) * 100);
                    hasExceptionOccured = true;
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string>() { progressData.ResultKey });
                    _log.Error(ErrorMessage).Debug($"The VideoPort diagnostic failed: {ex.Message}");
                }
                finally
                {
                    // On the last device, a run that ended below 100 without an exception is
                    // forced to 100 and completed. This covers the 99 case and a null proxy.
                    if (deviceIndex == totalDeviceCount &&
                        progressData.OverallProgress != 100 &&
                        !hasExceptionOccured)
                    {
                        progressData.IsDiagnosticCompleted = true;
                        progressData.OverallProgress = 100;
                        progress?.Report(progressData.Clone());
                    }

                    // After an exception, the Error state is reported together with the
                    // device-share progress set in the catch.
                    if (hasExceptionOccured)
                    {
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.Error;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                    }

                    // Cleared so that an exception on one device does not mark the next device as
                    // failed.
                    hasExceptionOccured = false;
                    _log.Info($"{nameof(VideoPortDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }

                // The result is returned even after an error, so exceptions thrown inside the work
                // do not reach RunVideoPortDiagAsync.
                return result;
            }, cancellationToken);
        }
    }
}
