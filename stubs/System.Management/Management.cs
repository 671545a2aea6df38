// Stand-in for WMI (System.Management), the Windows host's management service, which Mono does
// not implement. It holds only what PrintSetup's LocalInfoReader calls, and answers the WMI
// classes that LocalInfoReader queries from what this machine reports (/proc/meminfo,
// /sys/class/dmi/id, Environment, NetworkInterface). A value the machine does not give is left
// out, as WMI leaves it null. The WHERE clause of a query is not read: the adapters given are the
// IP-enabled ones with a MAC, which is the only condition LocalInfoReader asks for.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        /// <summary>
        /// Here the query is parsed at construction, a text without a FROM class throws at once,
        /// and the scope argument is ignored. System.Management keeps the scope and reports a bad
        /// query only when Get runs it.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            Match match = Regex.Match(queryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            className = match.Groups[1].Value;
        }

        public ManagementObjectSearcher(SelectQuery query) : this(@"root\cimv2", query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Win32Classes.Instances(className));
        }

        /// <summary>
        /// Nothing is released here, unlike System.Management, which frees its underlying COM
        /// objects.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        /// <summary>
        /// The path is taken verbatim as the class name, so a path with a namespace prefix such as
        /// root\cimv2: reaches the default case and throws, where System.Management resolves it.
        /// </summary>
        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Win32Classes.Instances(className));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<Dictionary<string, object>> instances)
        {
            objects = instances.Select(properties => new ManagementObject(properties)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => Properties[propertyName].Value;

        public PropertyDataCollection Properties => new PropertyDataCollection(properties);

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> properties;

        internal PropertyDataCollection(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                // Any name gives a PropertyData with a null Value here, even one the class does
                // not have; System.Management throws ManagementException for an unknown property.
                properties.TryGetValue(propertyName, out object value);
                return new PropertyData(value);
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    // The instances of each WMI class, read from this machine.
    internal static class Win32Classes
    {
        public static IEnumerable<Dictionary<string, object>> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                    return new[] { Instance("Manufacturer", Dmi("sys_vendor"), "Model", Dmi("product_name"), "TotalPhysicalMemory", MemTotal()) };
                case "win32_operatingsystem":
                    return new[] { Instance("Version", Environment.OSVersion.Version.ToString(), "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") };
                case "win32_networkadapterconfiguration":
                    return NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.GetPhysicalAddress().GetAddressBytes().Length > 0)
                        .Select(nic => Instance(
                            "MacAddress", BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":"),
                            "IPAddress", nic.GetIPProperties().UnicastAddresses
                                .OrderBy(address => address.Address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                                .Select(address => address.Address.ToString()).ToArray()))
                        .Where(instance => ((string[])instance["IPAddress"]).Length > 0);
                case "win32_computersystemproduct":
                    return new[] { Instance("UUID", Dmi("product_uuid")) };
                case "win32_processor":
                    return new[] { Instance() }; // ProcessorId: Linux gives no CPUID signature to read
                case "win32_desktopmonitor":
                    return new Dictionary<string, object>[0]; // no monitor on this machine
                default:
                    throw new ManagementException("Invalid class " + className);
            }
        }

        // Pairs of name and value; a null value is left out.
        private static Dictionary<string, object> Instance(params object[] pairs)
        {
            var properties = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                if (pairs[i + 1] != null)
                {
                    properties[(string)pairs[i]] = pairs[i + 1];
                }
            }
            return properties;
        }

        private static string Dmi(string name)
        {
            try
            {
                string value = File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
                return value.Length > 0 ? value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object MemTotal()
        {
            try
            {
                string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                return ulong.Parse(Regex.Match(line, @"\d+").Value) * 1024;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
