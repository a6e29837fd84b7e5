/*
 * Stand-in, compiled only off Windows: Mono's System.Management throws NotImplementedException.
 * Answers the two queries SetupWindow makes from Linux: Win32_OperatingSystem (Caption from
 * /etc/os-release, BuildNumber from Environment.OSVersion) and Win32_ComputerSystem
 * (TotalPhysicalMemory in bytes from /proc/meminfo).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        /// <summary>
        /// One object for the class named after FROM, or none for another class.
        /// </summary>
        public ManagementObject[] Get()
        {
            var o = new ManagementObject();
            if (_query.EndsWith("Win32_OperatingSystem"))
            {
                o.Values["Caption"] = Field("/etc/os-release", "PRETTY_NAME=").Trim('"');
                o.Values["BuildNumber"] = Environment.OSVersion.Version.Build.ToString();
            }
            else if (_query.EndsWith("Win32_ComputerSystem"))
                o.Values["TotalPhysicalMemory"] = ulong.Parse(Field("/proc/meminfo", "MemTotal:").Split(' ')[0]) * 1024;
            else return new ManagementObject[0];
            return new[] { o };
        }

        /// <summary>
        /// The rest of the first line of file that starts with key, trimmed.
        /// </summary>
        private static string Field(string file, string key)
        {
            return File.ReadLines(file).First(l => l.StartsWith(key)).Substring(key.Length).Trim();
        }

        public void Dispose()
        {
        }
    }

    internal sealed class ManagementObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public object this[string name] => Values[name];
    }
}
