/*
 * Collects machine identity and environment facts once per process through WMI, the registry,
 * network interfaces and the current culture. They are exposed as read-only properties of a lazily
 * built singleton. ReadInfo fills the instance before the Instance getter publishes it. Most
 * individual read failures leave a default (null, 0 or "") instead of failing the whole read.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Dynamic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PrintSetup.Help
{
    /// <summary>
    /// 本地机器参数获取
    /// </summary>
    public class LocalInfoReader
    {
        #region 单列模式
        private static LocalInfoReader localInfoReader;
        private LocalInfoReader() { }
        /// <summary>
        /// Creation takes no lock, so two threads reaching this first could each run ReadInfo. The
        /// last assignment wins.
        /// </summary>
        public static LocalInfoReader Instance
        {
            get
            {
                if (localInfoReader == null)
                {
                    LocalInfoReader reader = new LocalInfoReader();
                    reader.ReadInfo();
                    localInfoReader = reader;
                }
                return localInfoReader;
            }
        }
        #endregion

        #region 参数获取
        /// <summary>
        /// Mac地址
        /// </summary>
        public string MACAddress { get; private set; }
        /// <summary>
        /// IP地址
        /// </summary>
        public string IPAddress { get; private set; }

        /// <summary>
        /// 所在位置时区
        /// </summary>
        public string TimeZone { get; private set; }

        /// <summary>
        /// 语言界面读取
        /// </summary>
        public string Language { get; private set; }
        /// <summary>
        /// 获取语言国家
        /// </summary>
        public string Country { get; private set; }

        /// <summary>
        /// 本地程序更新时间
        /// </summary>
        public long UpdateTime { get; private set; }
        /// <summary>
        /// 本地程序安装时间
        /// </summary>
        public long InstallTime { get; private set; }
        /// <summary>
        /// 设备类型
        /// </summary>
        public string Category { get => "desk"; }
        /// <summary>
        /// 操作系统类型
        /// </summary>
        public string OS { get => "Windows"; }
        /// <summary>
        /// 操作系统版本
        /// </summary>
        public string OSVersion { get; private set; }
        /// <summary>
        /// 手机品牌
        /// </summary>
        public string DeviceBrand { get; private set; }
        /// <summary>
        /// 手机型号
        /// </summary>
        public string DeviceModels { get; private set; }
        /// <summary>
        /// 设备内存大小
        /// </summary>
        public string PhysicalMemory { get; private set; }
        /// <summary>
        /// 返回设备的Height参数
        /// </summary>
        public int ScreenHeight { get; private set; }
        /// <summary>
        /// 返回设备的宽度
        /// </summary>
        public int ScreenWidth { get; private set; }

        /// <summary>
        /// 屏幕分辨率
        /// </summary>
        public string ScreenResolution { get; private set; }
        /// <summary>
        /// 盘符序列号
        /// </summary>
        public string Guid { get; private set; }

        /// <summary>
        /// 主板UUID
        /// </summary>
        public string Uuid { get; private set; }

        /// <summary>
        ///机器GUID
        /// </summary>
        public string MachineGUID { get; private set; }

        /// <summary>
        /// CPUID
        /// </summary>
        public string CpuId { get; set; }
        /// <summary>
        /// 通过wmi读取设备参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="wmiScope"></param>
        /// <param name="wmiObjName"></param>
        /// <param name="wmiObjProperty"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        private T ReadByWMI<T>(string wmiScope, string wmiObjName, string wmiObjProperty, string condition = null)
        {
            // The WQL text is built by concatenation, and condition is appended after "where" as
            // given.
            string readcmd = string.IsNullOrWhiteSpace(condition) ?
                "Select " + wmiObjProperty + " FROM " + wmiObjName :
                "Select " + wmiObjProperty + " FROM " + wmiObjName + " where " + condition;
            try
            {
                using (var searcher = new ManagementObjectSearcher(wmiScope, readcmd))
                using (var result = searcher.Get())
                {
                    T resultValue = default;
                    // Returns the first instance whose property is non-null. With no instances, or
                    // all of them null, the result is default(T), for example 0 for uint.
                    foreach (ManagementObject obj in result)
                    {
                        var temp = obj[wmiObjProperty];
                        if (temp == null)
                        {
                            obj.Dispose();
                            continue;
                        }
                        // This is an unboxing cast, so T must match the WMI type exactly, such as
                        // ulong for a uint64 property. A mismatch falls into the
                        // InvalidCastException catch.
                        resultValue = (T)temp;
                        obj.Dispose();
                        return resultValue;
                    }
                    return resultValue;
                }
            }
            catch (ManagementException)
            {
                // Only ManagementException and InvalidCastException are handled. Anything else
                // propagates out of ReadInfo and the Instance getter.
                Console.WriteLine("查询失败");
                return default;
            }
            catch (InvalidCastException)
            {
                Console.WriteLine("转换值失败");
                return default;
            }
        }
        /// <summary>
        /// 读取设备参数
        /// </summary>
        private void ReadInfo()
        {
            var brand = ReadByWMI<string>(@"root\cimv2", "Win32_Computersystem", "Manufacturer");
            var model = ReadByWMI<string>(@"root\cimv2", "Win32_Computersystem", "Model");
            var memory = ReadByWMI<ulong>(@"root\cimv2", "Win32_Computersystem", "TotalPhysicalMemory");
            // If Win32_DesktopMonitor reports no size, these reads give 0, and the screen
            // properties end up 0.
            var screenHeight = ReadByWMI<uint>(@"root\cimv2", "Win32_DesktopMonitor", "ScreenHeight");
            var screenwidth = ReadByWMI<uint>(@"root\cimv2", "Win32_DesktopMonitor", "ScreenWidth");

            var Country = CultureInfo.CurrentUICulture.Name;
            var Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            // BaseUtcOffset ignores daylight saving, so the value stays the same all year.
            var TimeZone = System.TimeZoneInfo.Local.BaseUtcOffset.ToString();
            var OSVersion = ReadByWMI<string>(@"root\cimv2", "Win32_OperatingSystem", "Version");
            var OSArchitecture = ReadByWMI<string>(@"root\cimv2", "Win32_OperatingSystem", "OSArchitecture");
            var ips = ReadByWMI<string[]>(@"root\cimv2", "Win32_NetworkAdapterConfiguration ", "IPAddress", "IPEnabled  = true and MacAddress is not null");

            // This may hold a board UUID instead of a MAC when no suitable interface is found.
            this.MACAddress = GetMacByNetworkInterface();
            //获取gui
            if (File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Guid.xml")))
            {
                try
                {
                    // Guid is only read here from the temp folder, and it stays null if that file
                    // is absent or unreadable.
                    this.Guid = System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Guid.xml"));
                }
                catch (Exception)
                {
                }
            }
            try
            {
                SelectQuery query = new SelectQuery("select * from Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection products = searcher.Get())
                {
                    foreach (ManagementBaseObject mo in products)
                    {
                        using (mo)//使用后释放ManagementBaseObject资源
                        {
                            // Only the first product is used. A null UUID throws, is caught, and
                            // leaves Uuid null.
                            this.Uuid = mo["UUID"].ToString();
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
            }



            //获取电脑硬件标识 MachineGUID.Register表中的  HKEY_LOCAL_MACHINE -> SOFTWARE ->Microsoft ->Cryptography
            MachineGUID = GetMachineGUID();
            //获取CPUID
            CpuId = GetCPUId();
            // The first address of the first matching adapter is used, whether IPv4 or IPv6, in
            // the order WMI returns it.
            if (ips != null && ips.Length > 0)
            {
                IPAddress = ips[0];
            }
            if (OSVersion != null && OSArchitecture != null)
            {
                // Version "10.0" with architecture "64-bit" becomes "10.0-64-bit". If either read
                // fails, OSVersion stays null.
                this.OSVersion = $"{OSVersion}-{OSArchitecture}";
            }
            this.TimeZone = TimeZone;
            this.Language = Language;
            this.Country = Country;
            this.ScreenHeight = (int)screenHeight;
            this.ScreenWidth = (int)screenwidth;
            // The first two divisions are integer divisions on ulong. For example, 17,000,000,000
            // bytes becomes 16601562, then 16212, then 15.83 after the /1024.0, which rounds up to
            // "16GB". A failed read gives "0GB".
            this.PhysicalMemory = Math.Ceiling(memory / 1024 / 1024 / 1024.0) + "GB";
            this.DeviceModels = model;
            this.DeviceBrand = brand;
        }

        /// <summary>
        /// 获取CPUID
        /// </summary>
        public string GetCPUId()
        {
            // Returns the ProcessorId of the first processor. A null id throws inside and yields
            // "".
            try
            {
                using (ManagementClass myCimobject = new ManagementClass("Win32_Processor"))
                using (ManagementObjectCollection mobjCollection = myCimobject.GetInstances())
                {
                    foreach (ManagementObject obj in mobjCollection)
                    {
                        using (obj)
                        {
                            return obj.Properties["ProcessorId"].Value.ToString();
                        }
                    }
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 获取设备标识
        /// </summary>
        /// <returns></returns>
        public string GetMachineGUID()
        {
            // The 64-bit registry view is tried before the 32-bit one. "default" is passed as
            // GetValue's fallback and treated as not found. A missing subkey leaves tKey null,
            // which throws and returns "".
            try
            {
                //如果读取32机器不为空，则返回
                string machineGUID1 = string.Empty;
                //如果读取64机器不为空，则返回
                string machineGUID2 = string.Empty;
                Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                Microsoft.Win32.RegistryKey localKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                RegistryKey tKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                RegistryKey tKey32 = localKey32.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
                object value = tKey.GetValue("MachineGuid", "default");
                object value32 = tKey32.GetValue("MachineGuid", "default");
                tKey.Close();
                tKey32.Close();
                localKey.Close();
                localKey32.Close();
                tKey.Dispose();
                tKey32.Dispose();
                localKey.Dispose();
                localKey32.Dispose();
                tKey = null;
                tKey32 = null;
                localKey = null;
                localKey32 = null;
                if (value != null && value.ToString() != "default")
                {
                    return value.ToString();
                }
                if (value32 != null && value32.ToString() != "default")
                {
                    return value32.ToString();
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 获取首个真实连接的网卡物理地址
        /// </summary>
        /// <returns></returns>
        public string GetMacByNetworkInterface()
        {
            // Picks the first interface that is up and whose address does not begin with one of
            // the listed prefixes. If none qualifies, the product UUID is used instead.
            string macAddress = string.Empty;
            try
            {
                //获取所有网卡信息
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                // 遍历每一个网络接口
                string[] virtualOrSoftMacAddress = { "000569", "000C29", "005056", "001C14", "001C42", "0003FF", "000F4B", "00163E", "080027" };
                foreach (var netWork in interfaces)
                {
                    if (netWork.OperationalStatus == OperationalStatus.Up)
                    {
                        // Bytes 00-1A-2B-3C-4D-5E become "00:1A:2B:3C:4D:5E" with prefix "001A2B".
                        // BitConverter produces upper-case hex, the same case as the list.
                        macAddress = BitConverter.ToString(netWork.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");
                        if (!string.IsNullOrEmpty(macAddress))
                        {
                            // An address shorter than three bytes makes Substring throw. The catch
                            // then returns that short string, for example "00:1A".
                            string prefix = macAddress.Replace(":", "").Substring(0, 6);
                            if (!virtualOrSoftMacAddress.Contains(prefix))
                            {
                                break;
                            }
                            else
                            {
                                // The address is cleared so that a rejected last interface does
                                // not leak out as the result.
                                macAddress = string.Empty;
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(macAddress))
                {
                    SelectQuery query = new SelectQuery("select * from Win32_ComputerSystemProduct");
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    using (ManagementObjectCollection products = searcher.Get())
                    {
                        foreach (ManagementBaseObject mo in products)
                        {
                            using (mo)//使用后释放ManagementBaseObject资源
                            {
                                macAddress = mo["UUID"].ToString();
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return macAddress;
            }
            return macAddress;
        }
        #endregion
    }
}
