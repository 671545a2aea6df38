/*
 * Recomputes the first up adapter's MAC and IPv4 address, the total memory and the OS version from
 * the machine itself, and expects LocalInfoReader to report the same values. The test needs
 * /proc/meminfo and an up interface with a MAC.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PrintSetup.Help;
using Xunit;

namespace PrintSetup.Tests
{
    public class LocalInfoReaderTests
    {
        [Fact]
        public void ReadsThisMachinesFacts()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up && n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            ulong memKb = ulong.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);

            LocalInfoReader reader = LocalInfoReader.Instance;

            Assert.Equal(BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":"), reader.MACAddress);
            Assert.Equal(nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString(), reader.IPAddress);
            // Memory is rounded up to whole gigabytes: a MemTotal of 8000000 kB gives 7812 MB by
            // integer division, then 7.63 GB, so "8GB".
            Assert.Equal(Math.Ceiling(memKb / 1024 / 1024.0) + "GB", reader.PhysicalMemory);
            Assert.Equal(Environment.OSVersion.Version + "-64-bit", reader.OSVersion);
        }
    }
}
