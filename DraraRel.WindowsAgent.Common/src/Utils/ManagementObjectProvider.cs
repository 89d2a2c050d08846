/*
 * Runs WMI queries, class enumerations and WMI method calls. Each query runs inside Task.Run and
 * is waited on with Result. The caller blocks while the WMI work runs on a pool thread, and
 * failures surface wrapped in AggregateException. Searchers, classes, result collections and
 * parameter objects are disposed before returning, after the found objects are copied out. The
 * setter methods pass one input parameter and return the method's ReturnValue as an int.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ManagementObjectProvider : IManagementObjectProvider
    {
        public ManagementObject FindManagementObject(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            {
                // Only the first instance is returned; an empty result set gives null. The
                // collection is disposed once it is read, as in the methods below.
                return Task.Run(() =>
                           {
                               using (var managementObjects = searcher.Get())
                                   return managementObjects.OfType<ManagementObject>().FirstOrDefault();
                           })
                           .Result;
            }
        }

        /// <summary>
        /// Returns every instance, copied into a list before the collection is disposed. An empty
        /// result gives an empty list.
        /// </summary>
        public IEnumerable<ManagementObject> FindManagementObjects(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
            {
                using (var managementObjects = Task.Run(() => searcher.Get())
                                                   .Result)
                {
                    return managementObjects.ToList();
                }
            }
        }

        /// <summary>
        /// Same as the single-argument form, but the searcher runs against the given scope.
        /// </summary>
        public IEnumerable<ManagementObject> FindManagementObjects(string scope, string query)
        {
            using (var searcher = new ManagementObjectSearcher(scope, query))
            {
                using (var managementObjects = Task.Run(() => searcher.Get())
                                                   .Result)
                {
                    return managementObjects.ToList();
                }
            }
        }

        /// <summary>
        /// Enumerates all instances of the named class instead of running a query.
        /// </summary>
        public IEnumerable<ManagementObject> GetManagementObjects(string name)
        {
            using (var mc = new ManagementClass(name))
            {
                using (var managementObjects = Task.Run(() => mc.GetInstances())
                                                   .Result)
                {
                    return managementObjects.ToList();
                }
            }
        }

        public int SetDnsServerSearchOrder(ManagementObject mo, IEnumerable<string> servers)
        {
            // A null or empty server list sends null instead of an empty array.
            var dnsServerArray = servers.IsNotEmpty() ? servers.ToArray() : null;

            return InvokeManagementObjectMethod(mo, "SetDNSServerSearchOrder", "DNSServerSearchOrder", dnsServerArray);
        }

        public int SetServiceStartType(ManagementObject mo, string startType)
        {
            return InvokeManagementObjectMethod(mo, "ChangeStartMode", "StartMode", startType);
        }

        /// <summary>
        /// The method name both fetches the parameter template and is invoked. ReturnValue is read
        /// from the output parameters and converted through To, so a null value throws.
        /// </summary>
        private int InvokeManagementObjectMethod(ManagementObject mo, string methodName, string parameterName, object value)
        {
            using (var inParameters = mo.GetMethodParameters(methodName))
            {
                inParameters[parameterName] = value;

                var outParams = mo.InvokeMethod(methodName, inParameters, null);

                return outParams["ReturnValue"]
                    .To<int>();
            }
        }
    }
}
