// Stands in for Windows' WMI off Windows (see README): the Win32_PnPEntity table is the text file
// named by WMI_PNP_ENTITIES, one device caption a line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a Win32_PnPEntity query with a "Caption like '...'" condition against the table.
    /// </summary>
    public class ManagementObjectSearcher
    {
        // - constructors
        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.queryString = queryString;
        }

        // - methods
        public ManagementObjectCollection Get()
        {
            // The quoted pattern has the query's escapes (\\ and \') undone, then % and _ are
            // WQL's wildcards, compared without regard to case.
            string quoted = Regex.Match(queryString, @"like\s+'((?:[^'\\]|\\.)*)'", RegexOptions.IgnoreCase).Groups[1].Value;
            string pattern = Regex.Replace(quoted, @"\\(.)", "$1");
            string wildcards = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return new ManagementObjectCollection(PnpEntities.Read()
                .Where(caption => Regex.IsMatch(caption, wildcards, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                .Select(caption => new ManagementObject(caption)));
        }

        // - data members
        private string queryString;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        // - constructors
        internal ManagementObjectCollection(IEnumerable<ManagementObject> rows)
        {
            this.rows = rows.ToList();
        }

        // - methods
        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // - data members
        private List<ManagementObject> rows;
    }

    /// <summary>
    /// One Win32_PnPEntity row, of which Dalvirex reads the Caption.
    /// </summary>
    public class ManagementObject
    {
        // - constructors
        internal ManagementObject(string caption)
        {
            properties["Caption"] = caption;
        }

        // - properties
        public object this[string propertyName] => properties[propertyName];

        // - data members
        private Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the table afresh on every call. No variable, or no file, means no devices.
    /// </summary>
    internal static class PnpEntities
    {
        // - methods
        public static List<string> Read()
        {
            string path = Environment.GetEnvironmentVariable("WMI_PNP_ENTITIES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<string>();
            }
            return File.ReadAllLines(path).Where(line => line.Length > 0).ToList();
        }
    }
}
