// Stand-in for TechHub's common library and the native diag wrapper: the commodity record that
// CollectData gives, and the wrapper helper types.
using System.Collections.Generic;

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// One device as the host lists it.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        public string Name { get; set; }

        public string DeviceItemId { get; set; }

        public List<string> Capability { get; set; }

        public string Description { get; set; }

        public string DeviceType { get; set; }

        public string MetadataId { get; set; }

        public bool IsTestable { get; set; }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// Makes calls to a native diag wrapper.
    /// </summary>
    public interface IDiagWrapperHelper
    {
    }

    /// <summary>
    /// Base of the helpers for the diag wrapper <typeparamref name="T"/>.
    /// </summary>
    public abstract class BaseDiagWrapperHelper<T> : IDiagWrapperHelper
    {
    }
}

namespace VideoPortDiag
{
    /// <summary>
    /// The native VideoPort diag wrapper.
    /// </summary>
    public class VideoPortDiagWrapper
    {
    }
}
