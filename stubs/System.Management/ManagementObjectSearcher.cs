// Host stand-in for Windows' WMI (System.Management), which Mono does not implement. It answers
// only the two queries the program sends: the logged-in user from Win32_ComputerSystem, and the
// attached USB devices from Win32_PnPEntity. The attached devices are the lines of the file that
// the environment variable USB_DEVICES_FILE names, one PnP device ID a line, read at each query.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex PNP_QUERY = new Regex(
            @"^select DeviceID from Win32_PnPEntity Where DeviceID Like '(.*)'$", RegexOptions.IgnoreCase);

        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (query.Equals("SELECT UserName FROM Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                // The user comes from this process's environment; WMI reports the user signed in
                // at the console, which may be someone else.
                string userName = Environment.UserDomainName + "\\" + Environment.UserName;
                return new ManagementObjectCollection(new[] { new ManagementObject("UserName", userName) });
            }

            Match match = PNP_QUERY.Match(query);
            if (!match.Success)
            {
                // Any other query throws here; the real searcher runs any query WMI accepts.
                throw new NotSupportedException("Query not answered by the WMI stand-in: " + query);
            }
            Regex like = likeToRegex(match.Groups[1].Value.Replace("\\\\", "\\"));
            return new ManagementObjectCollection(attachedDevices()
                .Where(deviceId => like.IsMatch(deviceId))
                .Select(deviceId => new ManagementObject("DeviceID", deviceId)));
        }

        private static IEnumerable<string> attachedDevices()
        {
            string file = Environment.GetEnvironmentVariable("USB_DEVICES_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new string[0];
            }
            return File.ReadAllLines(file).Select(line => line.Trim()).Where(line => line.Length > 0);
        }

        // WQL LIKE: % is any run of characters, _ is one character; the match ignores case.
        private static Regex likeToRegex(string pattern)
        {
            var regex = new StringBuilder("^");
            foreach (char c in pattern)
            {
                // Brackets are literal here, while WQL LIKE reads [ ] as a character set.
                regex.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            return new Regex(regex.Append("$").ToString(), RegexOptions.IgnoreCase);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly string propertyName;
        private readonly object value;

        internal ManagementBaseObject(string propertyName, object value)
        {
            this.propertyName = propertyName;
            this.value = value;
        }

        public object this[string name]
        {
            get
            {
                if (!name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    // An unknown property throws ArgumentException here; the real indexer throws
                    // ManagementException.
                    throw new ArgumentException("Not found: " + name);
                }
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        internal ManagementObject(string propertyName, object value) : base(propertyName, value)
        {
        }

        public void Dispose()
        {
        }
    }
}
