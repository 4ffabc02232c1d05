// Stand-in for Windows (off Windows only): the records of the Windows stand-ins below.
// One folder named by the environment variable WINDOWS_STANDIN, one sub-folder per WMI class
// (Win32_Product, Win32_Service, Win32_UserAccount), one file per object named after its Name,
// holding Key=Value lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsStandIn
{
    internal static class StandInStore
    {
        private static string getPath(string className, string name = "")
        {
            return Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN") ?? "", className, name);
        }

        public static IEnumerable<string> GetNames(string className)
        {
            string folder = getPath(className);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName) : Enumerable.Empty<string>();
        }

        /// <summary>The object's values, or null when there is no such object.</summary>
        public static Dictionary<string, string> Read(string className, string name)
        {
            string path = getPath(className, name);
            if (!File.Exists(path))
            {
                return null;
            }
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    values[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
            return values;
        }

        public static void Write(string className, string name, string key, string value)
        {
            Dictionary<string, string> values = Read(className, name);
            values[key] = value;
            File.WriteAllLines(getPath(className, name), values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }
}
