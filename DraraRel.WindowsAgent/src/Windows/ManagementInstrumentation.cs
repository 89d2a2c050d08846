/*
 * Reads the Windows edition name through a WMI query, and falls back to the runtime's OS version
 * string when the query throws or gives nothing usable.
 */
using System;
using DraraRel.WindowsAgent.Common.Utils;
using log4net;

namespace DraraRel.WindowsAgent.Windows
{
    public class ManagementInstrumentation : IManagementInstrumentation
    {
        private readonly ILog _logger;
        private readonly IManagementObjectProvider _managementObjectProvider;

        public ManagementInstrumentation(ILog logger, IManagementObjectProvider managementObjectProvider)
        {
            _logger = logger;
            _managementObjectProvider = managementObjectProvider;
        }

        /// <summary>
        /// Win32_OperatingSystem Caption, e.g. "Microsoft Windows 11 Pro"; when WMI cannot answer, the
        /// runtime's OS version string is returned instead.
        /// </summary>
        public string GetOsCaption()
        {
            try
            {
                // If no object is found, the ?. gives null, and if Caption is not a string, the as
                // gives null; both fall through to the fallback below.
                var caption = _managementObjectProvider.FindManagementObject("SELECT Caption FROM Win32_OperatingSystem")?["Caption"] as string;
                if (!string.IsNullOrWhiteSpace(caption))
                    return caption.Trim();
            }
            catch (Exception e)
            {
                // The failure is logged at debug level only and then swallowed, so callers get a
                // string in either case.
                _logger.Debug("Failed to read the OS caption from WMI", e);
            }

            return Environment.OSVersion.VersionString;
        }
    }
}
