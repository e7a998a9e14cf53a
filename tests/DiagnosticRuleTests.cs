/*
 * Runs the plug-in end to end through HostRun and checks the rules of a run: which sub-tests reach
 * the UI engine for consumer, expert and requested keys; the device result after a Fail answer, an
 * ended input or no UI engine; and how present, missing and remote devices shape the results and
 * the overall progress. Each run supplies the UI engine's answers as one string, one line per test
 * it asks about, then reads back the prompts shown, every progress update and the results.
 */
using System.Linq;
using System.Threading.Tasks;
using Torritix.TechHub.DiagnosticResults;
using Xunit;

namespace Torritix.TechHub.Tests
{
    /// <summary>
    /// Which tests a run gives to the UI engine, and with what.
    /// </summary>
    public class TestSelectionTests
    {
        [Fact]
        public async Task ConsumerGetsTheBasicTestAndExpertTheAdvancedOneAfterIt()
        {
            // A consumer run gets one answer and an expert run two, one for each test the UI
            // engine is expected to show.
            var consumer = await HostRun.StartAsync("Pass\n", new[] { "VideoPorts" });
            var expert = await HostRun.StartAsync("Pass\nPass\n", new[] { "--expert", "VideoPorts" });

            // A prompt with no parameters ends right after the item id.
            Assert.Equal(new[] { "VideoPortIDM: carry out test 1 on VideoPorts" }, consumer.Invoked);
            Assert.Equal(new[]
            {
                "VideoPortIDM: carry out test 1 on VideoPorts",
                "VideoPortIDM: carry out test 2 on VideoPorts"
            }, expert.Invoked);
        }

        [Fact]
        public async Task RequestedSubTestsAloneRunAndOnlyTheAdvancedOneTakesParameters()
        {
            // Level=1 is given to the basic test but is expected to be absent from its prompt, so
            // that test takes no parameters.
            var basic = await HostRun.StartAsync("Pass\n",
                new[] { "--expert", "--subtest", "idiag.videoport.test,Level=1", "VideoPorts" });
            var advanced = await HostRun.StartAsync("Pass\n",
                new[] { "--expert", "--subtest", "idiag.videoport.test.advanced,Port=HDMI,Mode=4K", "VideoPorts" });

            Assert.Equal(new[] { "VideoPortIDM: carry out test 1 on VideoPorts" }, basic.Invoked);
            // Parameters are expected in the prompt in the order they were given on the command
            // line.
            Assert.Equal(new[] { "VideoPortIDM: carry out test 2 on VideoPorts Port=HDMI Mode=4K" }, advanced.Invoked);
            Assert.True(advanced.Updates.Last().IsDiagnosticCompleted);

            // The key differs from the advanced test's key only in case, and must still select
            // test 2 and pass, with no not-supported update.
            var otherCase = await HostRun.StartAsync("Pass\n",
                new[] { "--expert", "--subtest", "IDIAG.VideoPort.Test.Advanced,Port=HDMI", "VideoPorts" });

            Assert.Equal(new[] { "VideoPortIDM: carry out test 2 on VideoPorts Port=HDMI" }, otherCase.Invoked);
            Assert.DoesNotContain(otherCase.Updates, update => update.Result == ResultType.NotSupported);
            Assert.True(Assert.Single(otherCase.Results).Result.OverallResult.Result);
        }

        [Fact]
        public async Task RequestedKeyOfNoApplicableTestIsReportedNotSupported()
        {
            // A consumer run that asks for both keys: the advanced test is not applicable to a
            // consumer.
            var run = await HostRun.StartAsync("Pass\n",
                new[] { "--subtest", "idiag.videoport.test", "--subtest", "idiag.videoport.test.advanced", "VideoPorts" });

            Assert.Equal(new[] { "VideoPortIDM: carry out test 1 on VideoPorts" }, run.Invoked);
            // Exactly one update carries the advanced key, and it is marked NotSupported.
            var notSupported = Assert.Single(run.Updates, update => update.TestKey == "idiag.videoport.test.advanced");
            Assert.Equal(ResultType.NotSupported, notSupported.Result);
            var result = Assert.Single(run.Results).Result.OverallResult;
            // A not-supported request alone is enough to keep the device from passing, even though
            // test 1 was answered Pass.
            Assert.Equal("NotSupported", result.ResultString);
            Assert.False(result.Result);
        }
    }

    /// <summary>
    /// A device's result when a test fails, the UI engine is lost or there is none.
    /// </summary>
    public class DeviceResultTests
    {
        [Fact]
        public async Task FailAnswerFailsTheDevice()
        {
            // GetTestStatus takes the first word, Fail, as the status and keeps E42 as an error
            // code.
            var run = await HostRun.StartAsync("Fail E42\n", new[] { "VideoPorts" });

            var result = Assert.Single(run.Results).Result.OverallResult;
            Assert.Equal("Fail", result.ResultString);
            Assert.False(result.Result);
        }

        [Fact]
        public async Task LostUiEngineGivesAnErrorReportedAsCompleted()
        {
            // With empty input, ReadLineAsync returns null and GetTestStatus throws
            // EndOfStreamException; the run is expected to end normally with an Error result.
            var run = await HostRun.StartAsync(string.Empty, new[] { "VideoPorts" });

            var result = Assert.Single(run.Results).Result.OverallResult;
            Assert.Equal("Error", result.ResultString);
            Assert.False(result.Result);
            var last = run.Updates[^1];
            Assert.Equal(ResultType.Error, last.Result);
            Assert.Equal(100, last.OverallProgress);
            Assert.True(last.IsDiagnosticCompleted);
        }

        [Fact]
        public async Task WithoutUiEngineTheDeviceKeepsItsDefaultResult()
        {
            // A null answer string makes HostRun pass no UI engine, and the device is expected to
            // keep an empty result string and false.
            var run = await HostRun.StartAsync(null, new[] { "VideoPorts" });

            var result = Assert.Single(run.Results).Result.OverallResult;
            Assert.Equal(string.Empty, result.ResultString);
            Assert.False(result.Result);
        }
    }

    /// <summary>
    /// Which devices a run tests, and the overall progress across them.
    /// </summary>
    public class DeviceProgressTests
    {
        [Fact]
        public async Task MissingDeviceGetsNoResultAndAnUpdateAtItsShare()
        {
            // Two items share the progress: VideoPorts, which has a record, completes at 50, and
            // Missing gets only the final NotSupported update at 100, completed, with no result.
            var run = await HostRun.StartAsync("Pass\n", new[] { "VideoPorts", "Missing" });

            Assert.Equal("VideoPorts", Assert.Single(run.Results).ItemId);
            var present = run.Updates.Last(update => update.DeviceId == "VideoPorts");
            Assert.Equal(50, present.OverallProgress);
            Assert.True(present.IsDiagnosticCompleted);
            var missing = run.Updates[^1];
            Assert.Equal("Missing", missing.DeviceId);
            Assert.Equal(100, missing.OverallProgress);
            Assert.Equal(ResultType.NotSupported, missing.Result);
            Assert.True(missing.IsDiagnosticCompleted);
        }

        [Fact]
        public async Task OverallProgressAddsEachDevicesShareAndEndsAtOneHundred()
        {
            // Three items give each a share of 100 / 3 = 33 by integer division, so the per-device
            // completions sit at 33, 66 and 99, and a last update brings the total to 100.
            var run = await HostRun.StartAsync("Pass\nPass\nPass\n", new[] { "VideoPorts", "VideoPorts", "VideoPorts" });

            Assert.Equal(3, run.Results.Count);
            Assert.Equal(new int?[] { 33, 66, 99, 100 },
                run.Updates.Where(update => update.Progress == 100).Select(update => update.OverallProgress));
            Assert.True(run.Updates[^1].IsDiagnosticCompleted);
        }

        [Fact]
        public async Task RemoteSessionGivesNoResults()
        {
            // The run passes this process's id as AppProcessId, and its environment marks an SSH
            // login, so the run is expected to be judged remote.
            using var remote = HostRun.StartRemoteProcess();
            try
            {
                var run = await HostRun.StartAsync("Pass\n", new[] { "VideoPorts" }, remote.Id);

                Assert.Empty(run.Results);
                // A single NotSupported update, as GetDeviceStatus sends when diagnostics are not
                // supported, and no results.
                Assert.Equal(ResultType.NotSupported, Assert.Single(run.Updates).Result);
            }
            finally
            {
                // Disposing a Process does not end it, so the sleeping process is killed here,
                // even when an assertion fails.
                remote.Kill();
            }
        }
    }
}
