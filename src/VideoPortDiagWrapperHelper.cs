using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Helps making calls to the diag wrapper.
    /// </summary>
    internal class VideoPortDiagWrapperHelper : BaseDiagWrapperHelper<VideoPortDiag.VideoPortDiagWrapper>
    {
        /// <summary>
        /// Constructor for VideoPortDiagWrapperHelper class.
        /// </summary>
        public VideoPortDiagWrapperHelper() : base() { }
    }
}
