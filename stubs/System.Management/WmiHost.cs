// Stand-in for the WMI service's CIMv2 providers (the Windows host): the instances of the classes
// the project queries, made from this machine's own facts, and the methods it calls on them.
//   Win32_OperatingSystem            key "@"  /etc/os-release, Environment
//   Win32_NetworkAdapterConfiguration,
//   Win32_NetworkAdapter             key = interface name (eth0)  System.Net.NetworkInformation, lo left out
//   Win32_ComputerSystemProduct      key "@"  /etc/machine-id
//   Win32_UserAccount                key = Name  /etc/passwd (root and uid >= 1000)
//   Win32_Service                    none live; only what the state file lists
//
// State file ($SYSTEM_MANAGEMENT_STATE, default /var/lib/system-management-standin/state.json),
// written by methods, may be seeded by hand: class -> instance key -> property -> value (string,
// number, bool, null or array of strings), replacing the live values. Key "*" gives values for
// every instance of the class (the instance's own key wins); a key matching no live instance adds
// an instance (Name defaults to the key). Example:
//   {
//     "Win32_NetworkAdapterConfiguration": {
//       "*":    { "DNSServerSearchOrder": [ "127.0.0.20" ] },
//       "eth0": { "DNSServerSearchOrder": [ "127.0.0.1" ], "DNSDomain": "corp.example" }
//     },
//     "Win32_UserAccount": { "alice": { "SID": "S-1-5-21-1-2-3-1001", "Domain": "vm", "Caption": "vm\\alice" } },
//     "Win32_Service": { "SharedAccess": { "State": "Running", "StartMode": "Auto" } }
//   }
// SetDNSServerSearchOrder writes the instance's DNSServerSearchOrder; a null or empty list removes
// it, so the adapter reads "*" or its live servers again. ChangeStartMode writes StartMode.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json.Linq;

using Instance = System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string, object>>;

namespace System.Management
{
    internal static class WmiHost
    {
        static readonly object _stateLock = new object();

        static readonly Dictionary<string, Func<IEnumerable<Instance>>> _classes =
            new Dictionary<string, Func<IEnumerable<Instance>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Win32_OperatingSystem"] = OperatingSystems,
                ["Win32_NetworkAdapterConfiguration"] = () => Adapters(true),
                ["Win32_NetworkAdapter"] = () => Adapters(false),
                ["Win32_ComputerSystemProduct"] = ComputerSystemProducts,
                ["Win32_UserAccount"] = UserAccounts,
                ["Win32_Service"] = Enumerable.Empty<Instance>,
            };

        // "Class.Method" -> its one in-parameter
        static readonly Dictionary<string, string> _methods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Win32_NetworkAdapterConfiguration.SetDNSServerSearchOrder"] = "DNSServerSearchOrder",
            ["Win32_Service.ChangeStartMode"] = "StartMode",
        };

        /// <summary>The NetBIOS-style machine name used as the domain of local accounts.</summary>
        static string Domain => Environment.MachineName.Length > 15 ? Environment.MachineName.Substring(0, 15) : Environment.MachineName;

        static string StatePath => Environment.GetEnvironmentVariable("SYSTEM_MANAGEMENT_STATE") is string path && path.Length > 0
            ? path : "/var/lib/system-management-standin/state.json";

        public static List<ManagementObject> GetInstances(string className)
        {
            var name = _classes.Keys.FirstOrDefault(k => k.Equals(className, StringComparison.OrdinalIgnoreCase))
                       ?? throw new ManagementException("Invalid class");
            var stored = (LoadState()[name] as JObject) ?? new JObject();
            var instances = _classes[name]().ToList();
            foreach (var extra in stored.Properties().Where(p => p.Name != "*" && instances.All(i => i.Key != p.Name)))
            {
                instances.Add(new Instance(extra.Name, new Dictionary<string, object> { ["Name"] = extra.Name }));
            }
            return instances.Select(i =>
            {
                foreach (var entry in new[] { stored["*"], stored[i.Key] }.OfType<JObject>())
                {
                    foreach (var property in entry.Properties())
                    {
                        i.Value[property.Name] = property.Value is JArray array
                            ? array.Select(v => (string)v).ToArray()
                            : ((JValue)property.Value).Value;
                    }
                }
                return new ManagementObject(name, i.Key, i.Value);
            }).ToList();
        }

        public static string MethodParameter(string className, string methodName)
        {
            // Only the two methods in _methods exist here; any other method that WMI offers on
            // these classes throws ManagementException "Not found" in this stub.
            return _methods.TryGetValue(className + "." + methodName, out var parameter) ? parameter : throw new ManagementException("Not found");
        }

        /// <returns>The WMI ReturnValue: 0 done, 70 invalid IP address, 21 invalid parameter.</returns>
        public static uint InvokeMethod(string className, string key, string methodName, ManagementBaseObject inParameters)
        {
            var parameter = MethodParameter(className, methodName);
            var value = inParameters?[parameter];
            if (parameter == "DNSServerSearchOrder")
            {
                var servers = (value as IEnumerable<string>)?.ToArray();
                if ((value != null && servers == null) || (servers != null && servers.Any(s => !IPAddress.TryParse(s, out _))))
                {
                    return 70;
                }
                value = servers?.Length > 0 ? new JArray(servers) : null;
            }
            else
            {
                var modes = new[] { "Boot", "System", "Automatic", "Manual", "Disabled" };
                var mode = modes.FirstOrDefault(m => m.Equals(value as string, StringComparison.OrdinalIgnoreCase));
                if (mode == null)
                {
                    return 21;
                }
                value = new JValue(mode == "Automatic" ? "Auto" : mode);
            }

            // The change is only written to the state file, and nothing on the host's network
            // settings or services is altered, unlike WMI, which applies it to the system; it
            // shows in the next GetInstances call because that reloads the file.
            lock (_stateLock)
            {
                var state = LoadState();
                var instances = (state[className] as JObject) ?? (JObject)(state[className] = new JObject());
                var instance = (instances[key] as JObject) ?? (JObject)(instances[key] = new JObject());
                if (value == null)
                {
                    instance.Remove(parameter);
                }
                else
                {
                    instance[parameter] = (JToken)value;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StatePath)));
                File.WriteAllText(StatePath, state.ToString());
            }
            return 0;
        }

        static JObject LoadState()
        {
            lock (_stateLock)
            {
                return File.Exists(StatePath) ? JObject.Parse(File.ReadAllText(StatePath)) : new JObject();
            }
        }

        static IEnumerable<Instance> OperatingSystems()
        {
            var release = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release") : new string[0];
            var caption = release.Where(l => l.StartsWith("PRETTY_NAME=")).Select(l => l.Substring(12).Trim('"')).FirstOrDefault();
            yield return new Instance("@", new Dictionary<string, object>
            {
                ["Caption"] = caption ?? Environment.OSVersion.VersionString,
                ["Version"] = Environment.OSVersion.Version.ToString(),
                ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
            });
        }

        static IEnumerable<Instance> ComputerSystemProducts()
        {
            var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            // WMI takes UUID from the SMBIOS firmware tables; here it is the machine-id read as a
            // GUID, or an MD5 hash of it (or of the machine name) when it is not 32 hex digits.
            var uuid = Guid.TryParseExact(id, "N", out var guid) ? guid : new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(id)));
            yield return new Instance("@", new Dictionary<string, object> { ["UUID"] = uuid.ToString().ToUpperInvariant() });
        }

        static IEnumerable<Instance> UserAccounts()
        {
            foreach (var fields in File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')))
            {
                // Only root and uids from 1000 up (without 65534) become accounts, so system users
                // are skipped.
                if (fields.Length < 7 || !uint.TryParse(fields[2], out var uid) || uid != 0 && (uid < 1000 || uid == 65534))
                {
                    continue;
                }
                // The SID is built from the Unix uid under a fixed prefix, unlike Windows, where
                // the machine part of an account SID differs per machine and the last part is a
                // relative ID unrelated to any uid; a SID seeded in the state file replaces it.
                yield return new Instance(fields[0], new Dictionary<string, object>
                {
                    ["Caption"] = Domain + "\\" + fields[0],
                    ["Domain"] = Domain,
                    ["FullName"] = fields[4].Split(',')[0],
                    ["Name"] = fields[0],
                    ["SID"] = "S-1-5-21-1000-1000-1000-" + uid,
                });
            }
        }

        /// <summary>
        /// Index and InterfaceIndex are both the IPv4 interface index; SettingID and GUID are the
        /// NetworkInterface Id (a {GUID} on Windows, the interface name under Mono).
        /// </summary>
        static IEnumerable<Instance> Adapters(bool configuration)
        {
            var searchDomains = File.Exists("/etc/resolv.conf")
                ? File.ReadAllLines("/etc/resolv.conf").Where(l => l.StartsWith("search")).SelectMany(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)).ToArray()
                : new string[0];
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var ip = ni.GetIPProperties();
                var ipv4 = ip.GetIPv4Properties();
                var index = (uint)ipv4.Index;
                var mac = ni.GetPhysicalAddress().GetAddressBytes();
                bool up = ni.OperationalStatus == OperationalStatus.Up;
                var properties = new Dictionary<string, object>
                {
                    ["Index"] = index,
                    ["InterfaceIndex"] = index,
                    ["Description"] = ni.Description,
                    ["Caption"] = $"[{index:D8}] {ni.Description}",
                    ["MACAddress"] = mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))),
                };
                if (configuration)
                {
                    var addresses = ip.UnicastAddresses.Select(a => Text(a.Address)).ToArray();
                    bool enabled = up && addresses.Length > 0;
                    properties["SettingID"] = ni.Id;
                    properties["IPEnabled"] = enabled;
                    properties["IPAddress"] = enabled ? addresses : null;
                    properties["DefaultIPGateway"] = NullIfEmpty(ip.GatewayAddresses.Select(g => Text(g.Address)));
                    properties["DNSServerSearchOrder"] = NullIfEmpty(ip.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(Text));
                    properties["DNSDomain"] = string.IsNullOrEmpty(ip.DnsSuffix) ? null : ip.DnsSuffix;
                    properties["DNSDomainSuffixSearchOrder"] = NullIfEmpty(searchDomains);
                    properties["DHCPEnabled"] = ipv4.IsDhcpEnabled;
                }
                else
                {
                    properties["Name"] = ni.Description;
                    properties["NetConnectionID"] = ni.Name;
                    properties["GUID"] = ni.Id;
                    properties["NetEnabled"] = up;
                }
                yield return new Instance(ni.Name, properties);
            }
        }

        static string Text(IPAddress address)
        {
            return address.ToString().Split('%')[0];
        }

        static string[] NullIfEmpty(IEnumerable<string> values)
        {
            var array = values.ToArray();
            return array.Length == 0 ? null : array;
        }
    }
}
