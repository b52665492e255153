using System;
using System.Runtime.InteropServices;

namespace Autodesk.Connectivity.CloudLicenseManagerHubWrapper
{
    public interface ILicenseLogger
    {
        [return: MarshalAs(UnmanagedType.U1)]
        bool IsLogging();
    }

    public partial class ClmHubLogger
    {
        /// <summary>
        /// Logs for the given source; the default logger has none and so does not log.
        /// </summary>
        public ClmHubLogger(string source)
        {
            m_Source = source;
            m_doLog = !string.IsNullOrEmpty(source);
        }
    }

    // Status reported to ClmHubAuthorize callbacks
    public enum ClmHubStatus
    {
        Success = 0,
        Failure = 1
    }
}

// Status as the C++ layer reports it; the values match ClmHubStatus.
internal enum clmhubSTATUS
{
    CLMHUB_SUCCESS = 0,
    CLMHUB_FAILURE = 1
}
