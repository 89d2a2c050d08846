using System.Collections.Generic;
using System.Management;


namespace DraraRel.WindowsAgent.Common.Utils
{
    /// <summary>
    /// Class defines a manager class for WMI (Windows Management Instrumentation) objects.
    /// </summary>
    public interface IManagementObjectProvider
    {
        /// <summary>
        /// Gets a single management object querying a given query language string.
        /// </summary>
        /// <seealso cref="System.Management.ManagementObjectSearcher"/>
        /// <seealso cref="FindManagementObject(string)"/>
        /// <seealso cref="FindManagementObjects(string)"/>
        /// <seealso cref="FindManagementObjects(string, string)"/>
        ManagementObject FindManagementObject(string query);

        /// <summary>
        /// Gets a list of management object querying a given query language string.
        /// </summary>
        /// <param name="query">Query language string.</param>
        /// <seealso cref="System.Management.ManagementObjectSearcher"/>
        /// <seealso cref="FindManagementObject(string)"/>
        /// <seealso cref="FindManagementObjects(string)"/>
        /// <seealso cref="FindManagementObjects(string, string)"/>
        IEnumerable<ManagementObject> FindManagementObjects(string query);
        
        /// <summary>
        /// Gets a list of management object querying a given query language string.
        /// </summary>
        /// <param name="scope">LocalMachine: "ROOT\\CimV2"</param>
        /// <param name="query">Query language string.</param>
        /// <seealso cref="System.Management.ManagementObjectSearcher"/>
        /// <seealso cref="FindManagementObject(string)"/>
        /// <seealso cref="FindManagementObjects(string)"/>
        /// <seealso cref="FindManagementObjects(string, string)"/>
        IEnumerable<ManagementObject> FindManagementObjects(string scope, string query);

        /// <summary>
        /// Gets all ManagementObjects given a management name.
        /// </summary>
        IEnumerable<ManagementObject> GetManagementObjects(string name);

        /// <summary>
        /// Sets DNS servers search order to a given DNS management object.
        /// </summary>
        int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers);

        /// <summary>
        /// Sets a service start type to a given service management object.
        /// </summary>
        /// <param name="mo">Management object to update start type.</param>
        /// <param name="startType">WMI-defined start type (Automatic, Manual, Disabled)</param>
        int SetServiceStartType(ManagementObject mo,  string startType);
    }
}
