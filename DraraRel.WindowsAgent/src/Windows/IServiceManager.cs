/*
 * Controls Windows services by name: it reads the ServiceControllerStatus, stops or starts a
 * service within a timeout, and sets a start type given as a string.
 */
using System.ServiceProcess;

namespace DraraRel.WindowsAgent.Windows
{
    public interface IServiceManager
    {
        ServiceControllerStatus GetServiceStatus(string serviceName);
        void StopService(string serviceName, int timeout);
        void StartService(string serviceName, int timeout);
        void SetServiceStartType(string serviceName, string startType);
    }
}
