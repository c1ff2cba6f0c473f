// Stand-in for Windows' device manager (WMI): Mono's System.Management throws for every query.
// It answers "SELECT * FROM <class> WHERE <Property>='<value>'" from the JSON file that the
// environment variable WMI_STUB_FILE names, which maps a WMI class to its instances:
// { "Win32_PnPEntity": [ { "Name": "...", "DeviceID": "...", ... } ] }
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*=\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var match = Query.Match(_query);
            if (!match.Success)
            {
                throw new NotSupportedException("Unsupported query: " + _query);
            }

            var file = Environment.GetEnvironmentVariable("WMI_STUB_FILE");
            var classes = file == null ? new JObject() : JObject.Parse(File.ReadAllText(file));
            var instances = (classes[match.Groups[1].Value] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(o => string.Equals(o[match.Groups[2].Value]?.ToString(), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                .Select(o => new ManagementBaseObject(o));
            return new ManagementObjectCollection(instances.ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject
    {
        private readonly JObject _properties;

        internal ManagementBaseObject(JObject properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// The property's value, or null when the instance lacks it.
        /// </summary>
        public object this[string propertyName] => (_properties[propertyName] as JValue)?.Value;
    }
}
