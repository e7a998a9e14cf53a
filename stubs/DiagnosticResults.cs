// Stand-in for TechHub's metadata and diagnostic results: the VideoPort datatype, the results and
// progress updates that a diagnostic gives, and the arguments that the host passes to it.
using System;
using System.Collections.Generic;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Metadata
{
    public static class VideoPortDiagnosticInfo
    {
        /// <summary>
        /// The VideoPort datatype id.
        /// </summary>
        public static readonly Guid Guid = new Guid("d6556366-33b0-4258-8043-e609dafc1300");
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public enum ResultType
    {
        Pass,
        Fail,
        Error,
        NotSupported,
        Unknown,
        Inprogress
    }

    public enum DiagConsumerEnum
    {
        Consumer,
        Expert
    }

    public enum VideoPortDiagnosticType
    {
        Functional
    }

    /// <summary>
    /// The datatype of a diagnostic result.
    /// </summary>
    public class DatatypeMetadata
    {
        public DatatypeMetadata(string commodityType, Guid datatypeGuid)
        {
            CommodityType = commodityType;
            DatatypeId = datatypeGuid.ToString();
        }

        public string CommodityType { get; }

        public string DatatypeId { get; }

        public Guid GetDatatypeGuid()
        {
            return Guid.Parse(DatatypeId);
        }
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }

        public int TotalIterations { get; set; }

        public bool Result { get; set; }

        public string ResultString { get; set; }
    }

    public class VideoPortDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new DatatypeMetadata("VideoPort", VideoPortDiagnosticInfo.Guid);

        public VideoPortDiagnosticType DiagnosticType { get; set; }

        public DiagnosticResult OverallResult { get; set; }
    }

    /// <summary>
    /// The result of a diagnostic for one item.
    /// </summary>
    public class DiagnosticsDatatypeItem<T>
    {
        public DiagnosticsDatatypeItem(T result, string itemId, DateTimeOffset time)
        {
            Result = result;
            ItemId = itemId;
            Time = time;
        }

        public T Result { get; }

        public string ItemId { get; }

        public DateTimeOffset Time { get; }
    }

    /// <summary>
    /// One progress report of a running diagnostic.
    /// </summary>
    public class ProgressUpdate
    {
        public int? OverallProgress { get; set; }

        public int Progress { get; set; }

        public Timestamp StartTime { get; set; }

        public Duration Duration { get; set; }

        public string TestName { get; set; }

        public string TestKey { get; set; }

        public ResultType Result { get; set; }

        public string ResultKey { get; set; }

        public string DeviceId { get; set; }

        public string StatusCode { get; set; }

        public string REKey { get; set; }

        public bool IsDiagnosticCompleted { get; set; }

        /// <summary>
        /// A copy that later changes of this update do not reach.
        /// </summary>
        public ProgressUpdate Clone()
        {
            var copy = (ProgressUpdate)MemberwiseClone();
            copy.StartTime = StartTime?.Clone();
            copy.Duration = Duration?.Clone();
            return copy;
        }
    }

    public class SubTestParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A sub-test that the caller asks for, by key, with its parameters.
    /// </summary>
    public class SubTestInfo
    {
        public string Key { get; set; }

        public List<SubTestParameter> Parameters { get; set; } = new List<SubTestParameter>();
    }

    public class VideoPortDiagnosticArguments
    {
        public DiagConsumerEnum DiagConsumer { get; set; }

        public List<SubTestInfo> SubTests { get; set; }

        public int AppProcessId { get; set; }

        public UIEngine.uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        public VideoPortDiagnosticType GetDiagnosticType()
        {
            return VideoPortDiagnosticType.Functional;
        }
    }
}
