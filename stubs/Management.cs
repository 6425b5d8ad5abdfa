// Stand-in for System.Management (WMI), a Windows service: the served package only throws
// PlatformNotSupportedException off Windows. It answers "Select <props> from Win32_PNPEntity
// [where <prop>='<value>']" from the table of PnP entities below, where the plugged-in
// stand-in Bluetooth dongle is a row. None of its objects holds a WMI handle: Dispose has nothing
// to release.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>The machine's Plug and Play devices, one property bag a device.</summary>
    public static class PnpEntities
    {
        public static readonly List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^\s*select\s+(?<props>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(_query);
            if (!match.Success || !match.Groups["class"].Value.Equals("Win32_PNPEntity", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only 'Select ... from Win32_PNPEntity [where Prop='value']' is answered: " + _query);

            string[] props = match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            ManagementObjectCollection found = new ManagementObjectCollection();
            foreach (Dictionary<string, object> row in PnpEntities.Rows)
            {
                if (match.Groups["where"].Success &&
                    !string.Equals(Convert.ToString(Cell(row, match.Groups["where"].Value)), match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                found.Add(new ManagementObject(new PropertyDataCollection(props.Select(p => new PropertyData(Cell(row, p))))));
            }
            return found;
        }

        // WMI property names are case-insensitive; a property the device lacks is null.
        private static object Cell(Dictionary<string, object> row, string name)
        {
            return row.FirstOrDefault(cell => cell.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        public ManagementObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public PropertyDataCollection Properties { get; }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        public PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            _properties = properties.ToList();
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
