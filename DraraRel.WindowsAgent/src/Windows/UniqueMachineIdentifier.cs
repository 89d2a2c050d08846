using System;
using System.Security.Cryptography;
using System.Text;
using DraraRel.WindowsAgent.Common.Utils;
using log4net;

namespace DraraRel.WindowsAgent.Windows
{
    public class UniqueMachineIdentifier : IUniqueMachineIdentifier
    {
        private readonly ILog _logger;
        private readonly IManagementObjectProvider _managementObjectProvider;

        public UniqueMachineIdentifier(ILog logger, IManagementObjectProvider managementObjectProvider)
        {
            _logger = logger;
            _managementObjectProvider = managementObjectProvider;
        }

        /// <summary>
        /// The SMBIOS product UUID (Win32_ComputerSystemProduct), upper case. Firmware that reports no
        /// real UUID (empty, all zeros, all F) gets a stable GUID made from the machine name instead.
        /// </summary>
        public string Generate()
        {
            try
            {
                var uuid = _managementObjectProvider.FindManagementObject("SELECT UUID FROM Win32_ComputerSystemProduct")?["UUID"] as string;
                if (Guid.TryParse(uuid, out var guid) && guid != Guid.Empty && guid != new Guid("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"))
                    return guid.ToString().ToUpperInvariant();
            }
            catch (Exception e)
            {
                _logger.Debug("Failed to read the machine UUID from WMI", e);
            }

            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).ToString().ToUpperInvariant();
            }
        }
    }
}
