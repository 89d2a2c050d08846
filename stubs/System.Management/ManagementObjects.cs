// Stand-in for the .NET Framework's System.Management (WMI client classes). WMI is the Windows
// host itself, so here the classes answer from this machine's facts (see WmiHost) and evaluate
// the WQL themselves (see WqlQuery). Only the members the project calls are written.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>
    /// A bag of named values; property names are case-insensitive and unknown names throw, as in WMI.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(IDictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                return _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
            }
            set
            {
                if (!_properties.ContainsKey(propertyName))
                {
                    throw new ManagementException("Not found");
                }
                _properties[propertyName] = value;
            }
        }

        public void Dispose() { }
    }

    /// <summary>
    /// One instance of a WMI class; its key (adapter or user name, "@" for single-instance classes)
    /// tells WmiHost which instance a method call changes.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        internal readonly string _className;
        internal readonly string _key;

        internal ManagementObject(string className, string key, IDictionary<string, object> properties) : base(properties)
        {
            _className = className;
            _key = key;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(new Dictionary<string, object> { [WmiHost.MethodParameter(_className, methodName)] = null });
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            var returnValue = WmiHost.InvokeMethod(_className, _key, methodName, inParameters);
            return new ManagementBaseObject(new Dictionary<string, object> { ["ReturnValue"] = returnValue });
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <param name="path">A class name, optionally after a namespace: "root\cimv2:Win32_Service".</param>
        public ManagementClass(string path) : base(path.Substring(path.LastIndexOf(':') + 1), null, new Dictionary<string, object>()) { }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiHost.GetInstances(_className));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> items)
        {
            _items = items.ToList();
        }

        public int Count => _items.Count;

        public void CopyTo(ManagementBaseObject[] objectCollection, int index)
        {
            ((ICollection)_items).CopyTo(objectCollection, index);
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <param name="scope">Only the local root\cimv2 exists here, so the scope is not looked at.</param>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public ManagementObjectCollection Get()
        {
            var query = new WqlQuery(_query);
            return new ManagementObjectCollection(WmiHost.GetInstances(query.ClassName)
                .Where(o => query.Matches(o._properties))
                .Select(o => query.Properties == null
                    ? o
                    : new ManagementObject(o._className, o._key, query.Properties.ToDictionary(p => p, p => o._properties.TryGetValue(p, out var v) ? v : null))));
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Reads a DMTF date "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC) as local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.'
                || !DateTime.TryParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                || !int.TryParse(dmtfDate.Substring(15, 6), NumberStyles.None, CultureInfo.InvariantCulture, out var microseconds)
                || !int.TryParse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var offsetMinutes))
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            var utc = time.AddTicks(microseconds * 10L).AddMinutes(-offsetMinutes);
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
