// Stand-in for the host's common libraries: the attribute of the diagnostic method, the
// remote-session check and the native diag wrapper's test description.
using System;
using System.IO;
using System.Linq;

namespace Torritix.Common.Diagnostics.Helpers
{
    /// <summary>
    /// Marks the plug-in method that the host runs for a diagnostic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Common.Utilities.Helpers
{
    public static class RDPHelper
    {
        /// <summary>
        /// Whether the process runs in a remote login: on this platform an SSH login, seen in
        /// the process's environment.
        /// </summary>
        public static bool IsRemoteSession(int processId)
        {
            var environ = $"/proc/{processId}/environ";
            return File.Exists(environ) &&
                File.ReadAllText(environ).Split('\0').Any(variable => variable.StartsWith("SSH_CONNECTION="));
        }
    }
}

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// Describes one test of the diag wrapper.
    /// </summary>
    public class DIAGNOSTIC_INFO
    {
        /// <param name="reStatus">Whether the test reports to the RE; the plug-in reads it nowhere.</param>
        public DIAGNOSTIC_INFO(string name, string diagId, int testId, string reKey, bool reStatus, string testKey)
        {
            DiagTestName = name;
            DiagId = diagId;
            SubTestId = testId;
            REKey = reKey;
            DiagTestKey = testKey;
        }

        public string DiagTestName { get; }

        public string DiagId { get; }

        public int SubTestId { get; }

        public string REKey { get; }

        public string DiagTestKey { get; }
    }
}
