// Stand-in for Windows' device manager (WMI), built in place of System.Management when not on
// Windows. It answers the query's DeviceID LIKE pattern from devices.txt in the program's folder:
// one connected device a line, its DeviceID and its Name separated by a tab.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            // WQL's LIKE: % is any run of characters, _ is one character, case-insensitive.
            var like = Regex.Match(query, @"like\s+'((?:\\'|[^'])*)'", RegexOptions.IgnoreCase).Groups[1].Value.Replace("\\'", "'");
            var pattern = "^" + Regex.Escape(like).Replace("%", ".*").Replace("_", ".") + "$";
            var devicesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            return File.ReadAllLines(devicesPath)
                .Select(line => line.Split('\t'))
                .Where(fields => fields.Length == 2 && Regex.IsMatch(fields[0], pattern, RegexOptions.IgnoreCase))
                .Select(fields => new ManagementObject(new Dictionary<string, object> { ["DeviceID"] = fields[0], ["Name"] = fields[1] }))
                .ToList();
        }

        public void Dispose()
        {
        }
    }
}
