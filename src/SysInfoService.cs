using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;

namespace ITDestekApp
{
    /// <summary>
    /// Holds one snapshot of machine details, all filled once by the constructor; every property
    /// has a private setter, so values never refresh for the life of the instance.
    /// </summary>
    public class SysInfoService
    {
        public string MacAddress { get; private set; } = "";
        public string PcName { get; private set; } = "";
        public string UserName { get; private set; } = "";
        public string OsInfo { get; private set; } = "";
        public string OsBuild { get; private set; } = "";
        public string CpuName { get; private set; } = "";
        public string RamAmount { get; private set; } = "";
        public string GpuName { get; private set; } = "";
        public string Motherboard { get; private set; } = "";
        public string BiosVersion { get; private set; } = "";
        public string DiskInfo { get; private set; } = "";
        public string DiskUsage { get; private set; } = "";
        public string IpAddress { get; private set; } = "";
        public string PublicIp { get; private set; } = "";
        public string ScreenRes { get; private set; } = "";
        /// <summary>
        /// Stays DateTime.MinValue, and UptimeStr stays empty, when the OS query fails or returns
        /// no boot time.
        /// </summary>
        public DateTime LastBoot { get; private set; } = DateTime.MinValue;
        public string UptimeStr { get; private set; } = "";
        public string AppVersion { get; private set; } = "1.2.0";

        /// <summary>
        /// Collection runs synchronously here, including a network call and several WMI queries, so
        /// construction blocks until they all finish or fail.
        /// </summary>
        public SysInfoService()
        {
            CollectInfo();
        }

        /// <summary>
        /// Each section has its own try block, so a failure leaves only that section's properties
        /// at their defaults and the later sections still run.
        /// </summary>
        private void CollectInfo()
        {
            // Basic info
            PcName = Environment.MachineName;
            UserName = Environment.UserName;

            // MAC Address
            try
            {
                // Keeps interfaces that are up and not loopback; sorting on a bool puts Ethernet
                // adapters (true) ahead of others, so Wi-Fi is used only when no Ethernet
                // interface is up.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up 
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .FirstOrDefault();
                if (nic != null)
                {
                    // PhysicalAddress.ToString gives hex digits with no separators.
                    MacAddress = nic.GetPhysicalAddress().ToString();
                    // Takes the first IPv4 unicast address of the same interface; if it has none,
                    // IpAddress stays empty.
                    var ip = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ip != null) IpAddress = ip.Address.ToString();
                }
            }
            catch { }

            // Public IP
            try
            {
                using var wc = new WebClient();
                PublicIp = wc.DownloadString(Environment.GetEnvironmentVariable("PUBLIC_IP_URL") ?? "https://api.ipify.org").Trim();
            }
            catch { PublicIp = "0.0.0.0"; }

            // OS Info
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Caption, Version, LastBootUpTime FROM Win32_OperatingSystem");
                foreach (ManagementObject os in searcher.Get())
                {
                    OsInfo = os["Caption"]?.ToString() ?? "";
                    OsBuild = os["Version"]?.ToString() ?? "";
                    string boot = os["LastBootUpTime"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(boot))
                    {
                        // LastBootUpTime arrives as a WMI datetime string, which this converts to
                        // a DateTime.
                        LastBoot = ManagementDateTimeConverter.ToDateTime(boot);
                        var uptime = DateTime.Now - LastBoot;
                        // Days are truncated to whole numbers, e.g. 1 day 3 h 25 min gives "1G 3S
                        // 25D".
                        UptimeStr = $"{(int)uptime.TotalDays}G {uptime.Hours}S {uptime.Minutes}D";
                    }
                    // Only the first returned object is read; the CPU, GPU, board, BIOS and screen
                    // loops below stop the same way.
                    break;
                }
            }
            catch { }

            // CPU
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach (ManagementObject cpu in searcher.Get())
                {
                    CpuName = cpu["Name"]?.ToString() ?? "";
                    break;
                }
            }
            catch { }

            // RAM
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
                foreach (ManagementObject os in searcher.Get())
                {
                    // A missing value parses as 0 and gives "0 GB"; an unparsable value throws,
                    // and RamAmount stays empty.
                    long ram = long.Parse(os["TotalVisibleMemorySize"]?.ToString() ?? "0");
                    // The value is in kilobytes, so dividing by 1024², e.g. 16777216 KB, gives 16
                    // GB.
                    RamAmount = $"{Math.Round(ram / 1048576.0, 1)} GB";
                    break;
                }
            }
            catch { }

            // GPU
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                foreach (ManagementObject gpu in searcher.Get())
                {
                    GpuName = gpu["Name"]?.ToString() ?? "";
                    break;
                }
            }
            catch { }

            // Motherboard & BIOS
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Product FROM Win32_BaseBoard");
                foreach (ManagementObject mb in searcher.Get())
                {
                    Motherboard = mb["Product"]?.ToString() ?? "";
                    break;
                }
                // This query shares the motherboard's try block, so a failure there skips the BIOS
                // query too.
                using var biosSearcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion FROM Win32_BIOS");
                foreach (ManagementObject bios in biosSearcher.Get())
                {
                    BiosVersion = bios["SMBIOSBIOSVersion"]?.ToString() ?? "";
                    break;
                }
            }
            catch { }

            // Disk
            try
            {
                var drive = new DriveInfo("C");
                // Both sizes are truncated to whole GB before subtracting, so usage comes from
                // rounded figures.
                long total = drive.TotalSize / (1024 * 1024 * 1024);
                long free = drive.TotalFreeSpace / (1024 * 1024 * 1024);
                long used = total - free;
                DiskInfo = $"{total} GB";
                // For example, 476 GB total and 120 GB free give 356 used, which is 74.8%.
                double pct = used / (double)total * 100;
                DiskUsage = $"%{Math.Round(pct, 1)}";
            }
            catch { }

            // Screen Resolution
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController");
                foreach (ManagementObject vc in searcher.Get())
                {
                    // A null property interpolates as empty, so missing values give just "x".
                    ScreenRes = $"{vc["CurrentHorizontalResolution"]}x{vc["CurrentVerticalResolution"]}";
                    break;
                }
            }
            catch { }
        }
    }
}
