/*
 * Controls two Windows services named by configuration, the shared-access service and the host
 * network service, through IServiceManager. IsServiceActive looks only at the shared-access
 * service. StartService starts shared access first, then enables and starts the host network
 * service. StopService undoes this in reverse order, disabling and stopping the host network
 * service before stopping shared access. Each operation logs any exception at Debug and swallows
 * it, so a failing step skips the steps after it and callers see no error.
 */
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Windows;
using log4net;
using System;
using System.ServiceProcess;

namespace DraraRel.WindowsAgent.Networks.HyperV
{
    public class HyperVManager : IHyperVManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IServiceManager _serviceManager;

        public HyperVManager(ILog logger, IConfiguration configuration, IServiceManager serviceManager)
        {
            _logger = logger;
            _configuration = configuration;
            _serviceManager = serviceManager;
        }

        public bool IsServiceActive
        {
            get
            {
                try
                {
                    ServiceControllerStatus status = _serviceManager.GetServiceStatus(_configuration.SharedAccessServiceName);
                    _logger.Debug(string.Format("{0} service state: {1}", _configuration.SharedAccessServiceName, status));
                    // Any state other than Stopped or StopPending, such as StartPending, Running
                    // or Paused, counts as active, while a failed query counts as inactive.
                    return status != ServiceControllerStatus.Stopped && status != ServiceControllerStatus.StopPending;
                }
                catch (Exception ex)
                {
                    _logger.Debug($"Failed to get {_configuration.SharedAccessServiceName} service state", ex);
                    return false;
                }
            }
        }

        public void StartService()
        {
            try
            {
                _logger.Debug("Trying to start services ...");
                _serviceManager.StartService(_configuration.SharedAccessServiceName, _configuration.ServiceWaitForStatusTimeout);
                // StopService leaves the host network service Disabled, and Windows will not start
                // a disabled service, so its start type is reset to Automatic before the start.
                _serviceManager.SetServiceStartType(_configuration.HostNetworkServiceName, ServiceStartType.Automatic);
                _serviceManager.StartService(_configuration.HostNetworkServiceName, _configuration.ServiceWaitForStatusTimeout);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to start services", ex);
            }
        }

        public void StopService()
        {
            try
            {
                _logger.Debug("Trying to stop services ...");
                _serviceManager.SetServiceStartType(_configuration.HostNetworkServiceName, ServiceStartType.Disabled);
                _serviceManager.StopService(_configuration.HostNetworkServiceName, _configuration.ServiceWaitForStatusTimeout);
                _serviceManager.StopService(_configuration.SharedAccessServiceName, _configuration.ServiceWaitForStatusTimeout);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to stop services", ex);
            }
        }
    }

    /// <summary>
    /// Start-type names passed as strings to SetServiceStartType; of these, only Automatic and
    /// Disabled are used in this class.
    /// </summary>
    public class ServiceStartType
    {
        public const string Automatic = "Automatic";
        public const string AutomaticDelayed = "Automatic (Delayed)";
        public const string Manual = "Manual";
        public const string Disabled = "Disabled";
    }
}
