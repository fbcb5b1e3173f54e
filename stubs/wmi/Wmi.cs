// Stand-in for System.Management (WMI), not Microsoft's: Mono's own throws NotImplementedException for every
// query. Loaded before Mono's through MONO_PATH, it answers "SELECT ... FROM Class" with the instances that a JSON
// file lists under that class name ({"Win32_BIOS": [{"SerialNumber": "..."}]}): the file named by
// TORVARO_WMI_DATA, else wmi.json beside this assembly. Only the members that the agent calls.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            _items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_items);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> _items;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                _items = items;
            }

            public ManagementBaseObject Current
            {
                get { return _items[_index]; }
            }

            public bool MoveNext()
            {
                return ++_index < _items.Count;
            }

            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string cls = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string path = Environment.GetEnvironmentVariable("TORVARO_WMI_DATA")
                ?? Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.json");
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, List<Dictionary<string, object>>>>(File.ReadAllText(path));
            var items = new List<ManagementBaseObject>();
            List<Dictionary<string, object>> instances;
            if (data.TryGetValue(cls, out instances))
            {
                foreach (var properties in instances) items.Add(new ManagementBaseObject(properties));
            }
            return new ManagementObjectCollection(items);
        }

        public void Dispose() { }
    }
}
