/*
 * Stand-in for WMI (System.Management), which Mono does not implement: only the members that
 * niimbot-bt calls. It answers "SELECT ... FROM Win32_PnPEntity WHERE Prop LIKE '...' [AND ...]"
 * from the device entries under HKLM\SYSTEM\CurrentControlSet\Enum, as Windows keeps them:
 * DeviceID is the path below Enum (upper case, like Windows' instance IDs) and Name is the
 * entry's FriendlyName, else its DeviceDesc. LIKE ignores case and takes % as wildcard.
 * Built with the identity of the real assembly, so that Mono loads it through MONO_PATH.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property the object does not carry gives null in this stub; the real WMI indexer
            // throws a ManagementException for such a name.
            get { object v; return Props.TryGetValue(propertyName, out v) ? v : null; }
        }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(_items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> _items;
            int _pos = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> items) { _items = items; }

            public ManagementBaseObject Current { get { return _items[_pos]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++_pos < _items.Count; }
            public void Reset() { _pos = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";
        readonly string _query;
        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match q = Regex.Match(_query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Any class other than Win32_PnPEntity throws here, though real WMI answers any class.
            // The property list after SELECT is ignored, so every object carries both DeviceID and
            // Name whatever was selected.
            if (!q.Success || !q.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("WMI stand-in: only SELECT ... FROM Win32_PnPEntity is answered: " + _query);
            var conditions = new List<KeyValuePair<string, Regex>>();
            // Only LIKE conditions are picked out, and all of them must hold. Any other operator,
            // and OR, is skipped instead of applied. An underscore stays a literal character,
            // whereas in WQL it matches any single character.
            foreach (Match c in Regex.Matches(q.Groups[2].Value, @"(\w+)\s+LIKE\s+'([^']*)'", RegexOptions.IgnoreCase))
                conditions.Add(new KeyValuePair<string, Regex>(c.Groups[1].Value,
                    new Regex("^" + Regex.Escape(c.Groups[2].Value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)));

            var result = new List<ManagementObject>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(EnumKey))
                if (root != null)
                    foreach (string bus in root.GetSubKeyNames())
                        using (RegistryKey b = root.OpenSubKey(bus))
                            foreach (string dev in b.GetSubKeyNames())
                                using (RegistryKey d = b.OpenSubKey(dev))
                                    foreach (string inst in d.GetSubKeyNames())
                                        using (RegistryKey i = d.OpenSubKey(inst))
                                        {
                                            var o = new ManagementObject();
                                            o.Props["DeviceID"] = (bus + "\\" + dev + "\\" + inst).ToUpperInvariant();
                                            o.Props["Name"] = i.GetValue("FriendlyName") ?? i.GetValue("DeviceDesc");
                                            if (conditions.TrueForAll(c => c.Value.IsMatch(Convert.ToString(o[c.Key]) ?? "")))
                                                result.Add(o);
                                        }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }
    }
}
