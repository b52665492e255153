using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Autodesk.Connectivity.CloudLicenseManagerHubWrapper
{
    public class ClmHubAuthTarget
    {
        public string productKey;
        public string productVer;
    }

    public class ClmHubAuthOptions
    {
        public string userOverride;
        public string hostOverride;
        public string licensePath;
        public string pitPath;
        public uint retryCount;
        public uint retryInterval;
        public uint checkInterval;
    }

    public partial class ClmHubLogger : ILicenseLogger
    {
        private string m_Source;
        private bool m_doLog;

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsLogging()
        {
            return m_doLog;
        }
    }

    public class ClmHubWrapper
    {
        // C++ layer callback signature for ClmHubAuthorize callbacks
        public delegate void ClmHubAuthorizeCallback(ClmHubStatus status);

        // Delegate invoked by the C++ layer when a license is lost.
        public delegate void ClmHubLicenseLostCallback(IntPtr authHandle);

        /// <summary>
        /// Created during type initialization. The constructor is private, so this is the only
        /// instance, and every caller shares one set of helper maps, one lock and one logger.
        /// </summary>
        private static ClmHubWrapper m_instance = new ClmHubWrapper();

        /// <summary>
        /// Entries keep their helper objects, and the delegates those hold, reachable until they
        /// are removed.
        /// </summary>
        private ConcurrentDictionary<IntPtr, object> m_callbackHelpers;
        private ConcurrentDictionary<IntPtr, object> m_asyncHelpers;
        private object m_sdkLock;
        private ILicenseLogger m_logger;

        /// <summary>
        /// All methods of Hub wrapper call into LicensingSDK and they are not thread safe.
        /// </summary>
        private ClmHubWrapper()
        {
            m_callbackHelpers = new ConcurrentDictionary<IntPtr, object>();
            m_asyncHelpers = new ConcurrentDictionary<IntPtr, object>();
            m_sdkLock = new object();
        }

        public static ClmHubWrapper GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// Replace the default logger used in ClmHubWrapper
        /// </summary>
        /// <param name="logger">The ILicenseLogger instance to replace the default with</param>
        public void SetLogger(ILicenseLogger logger)
        {
            // A null argument is ignored, so the current logger stays. Once a logger is set, there
            // is no way back to the default.
            if (logger != null)
            {
                m_logger = logger;
            }
        }

        /// <summary>
        /// Creates the default logger on first use, and only when none was set. A later SetLogger
        /// call replaces it.
        /// </summary>
        private ILicenseLogger GetLogger()
        {
            // If user defined a logger that is always preferred
            return m_logger ?? (m_logger = new ClmHubLogger(null));
        }
    }
}
