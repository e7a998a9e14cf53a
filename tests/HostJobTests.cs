/*
 * Checks each step the host takes with the plug-in on its own: finding the [Plugin] class and
 * reading its attribute, constructing it, its item ids, its one collected record, the
 * remote-session check, and a full run answered Pass. Each test constructs its own plug-in, so no
 * state carries from one test to the next.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Example;
using Torritix.TechHub.Metadata;
using Xunit;

namespace Torritix.TechHub.Tests
{
    /// <summary>
    /// Each job that the host does with the plug-in.
    /// </summary>
    public class HostJobTests
    {
        [Fact]
        public void HostFindsThePluginByItsAttributeAndConstructsIt()
        {
            var pluginType = Host.FindPlugin();
            var attribute = pluginType.GetCustomAttribute<PluginAttribute>();

            // The attribute values must match exactly, braces of the id included.
            Assert.Equal("{319fe26f-5d5f-43a5-9f8f-a560a11f2270}", attribute.Id);
            Assert.Equal("VideoPort Diagnostics Plugin", attribute.Name);
            Assert.Equal("1.0.0.0", attribute.Version);
            Assert.Equal("Run VideoPort diagnostic tests", attribute.Description);
            // IsType needs the exact type, so Construct must not hand back a derived or wrapping
            // object.
            Assert.IsType(pluginType, Host.Construct(pluginType));
        }

        [Fact]
        public void GetItemIdsGivesTheVideoPortsItem()
        {
            var plugin = Host.Construct(Host.FindPlugin());

            Assert.Equal(new[] { "VideoPorts" }, plugin.GetItemIds(VideoPortDiagnosticInfo.Guid));
        }

        [Fact]
        public void CollectDataGivesATestableRecordOfTheVideoPortDatatype()
        {
            // Exactly one record is expected; MetadataId is compared as a parsed Guid, so its text
            // form does not matter.
            var record = Assert.Single(Host.Construct(Host.FindPlugin()).CollectData(CancellationToken.None));

            Assert.Equal("VideoPorts", record.DeviceItemId);
            Assert.Equal(VideoPortDiagnosticInfo.Guid, Guid.Parse(record.MetadataId));
            Assert.True(record.IsTestable);
        }

        [Fact]
        public void DiagnosticsAreNotSupportedInARemoteSession()
        {
            var plugin = Host.Construct(Host.FindPlugin());
            using var remote = HostRun.StartRemoteProcess();
            try
            {
                Assert.True(plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId));
                // The same plug-in instance answers for both processes, so the answer depends only
                // on the process id passed in.
                Assert.False(plugin.IsCommodityDiagnosticsSupported(remote.Id));
            }
            finally
            {
                remote.Kill();
            }
        }

        [Fact]
        public async Task DiagnosticRunAnsweredPassGivesAPassedResult()
        {
            var run = await HostRun.StartAsync("Pass\n", new[] { "VideoPorts" });

            var result = Assert.Single(run.Results);
            Assert.Equal("VideoPorts", result.ItemId);
            Assert.True(result.Result.OverallResult.Result);
            Assert.Equal("Pass", result.Result.OverallResult.ResultString);
            // The last update must close the run at 100 percent and be marked completed.
            var last = run.Updates[^1];
            Assert.Equal(100, last.OverallProgress);
            Assert.True(last.IsDiagnosticCompleted);
        }
    }
}
