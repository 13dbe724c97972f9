// Stand-in for Windows' WMI (System.Management), which only throws off Windows. It answers the
// Win32 classes that SysInfoService queries from the machine's /etc, /proc and /sys files, read
// under the folder that the environment variable WMI_ROOT names (default /).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, string?> properties;

        internal ManagementObject(Dictionary<string, string?> properties)
        {
            this.properties = properties;
        }

        // A property with no value gives null.
        public object? this[string propertyName] => properties.GetValueOrDefault(propertyName);
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            className = Regex.Match(queryString, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public IEnumerable<ManagementObject> Get()
        {
            switch (className)
            {
                case "Win32_OperatingSystem":
                    var btime = Field("proc/stat", "btime", ' ');
                    yield return new ManagementObject(new()
                    {
                        ["Caption"] = Field("etc/os-release", "PRETTY_NAME", '=')?.Trim('"'),
                        ["Version"] = Read("proc/sys/kernel/osrelease"),
                        ["TotalVisibleMemorySize"] = Field("proc/meminfo", "MemTotal", ':')?.Split(' ')[0],
                        ["LastBootUpTime"] = btime == null ? null : ToDmtf(long.Parse(btime)),
                    });
                    break;
                case "Win32_Processor":
                    yield return new ManagementObject(new() { ["Name"] = Field("proc/cpuinfo", "model name", ':') });
                    break;
                case "Win32_VideoController":
                    // One controller per frame buffer, in name order.
                    var graphics = Path.Combine(Root, "sys/class/graphics");
                    var frameBuffers = Directory.Exists(graphics) ? Directory.GetDirectories(graphics, "fb*") : [];
                    foreach (var frameBuffer in frameBuffers.Order(StringComparer.Ordinal))
                    {
                        var size = Read(Path.Combine(frameBuffer, "virtual_size"))?.Split(',');
                        yield return new ManagementObject(new()
                        {
                            ["Name"] = Read(Path.Combine(frameBuffer, "name")),
                            ["CurrentHorizontalResolution"] = size?[0],
                            ["CurrentVerticalResolution"] = size?[1],
                        });
                    }
                    break;
                case "Win32_BaseBoard":
                    yield return new ManagementObject(new() { ["Product"] = Read("sys/class/dmi/id/board_name") });
                    break;
                case "Win32_BIOS":
                    yield return new ManagementObject(new() { ["SMBIOSBIOSVersion"] = Read("sys/class/dmi/id/bios_version") });
                    break;
            }
        }

        public void Dispose()
        {
        }

        private static string Root => Environment.GetEnvironmentVariable("WMI_ROOT") ?? "/";

        // The trimmed text of a file under the root, or null when it is missing.
        private static string? Read(string path)
        {
            var fullPath = Path.Combine(Root, path);
            return File.Exists(fullPath) ? File.ReadAllText(fullPath).Trim() : null;
        }

        // The value after the separator on the first line that starts with the key.
        private static string? Field(string path, string key, char separator)
        {
            var line = Read(path)?.Split('\n').FirstOrDefault(l => l.StartsWith(key));
            return line?[(line.IndexOf(separator) + 1)..].Trim();
        }

        // A WMI datetime in local time: yyyyMMddHHmmss.ffffff and the offset from UTC in minutes.
        private static string ToDmtf(long unixSeconds)
        {
            var time = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
            return time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
                + ((int)time.Offset.TotalMinutes).ToString("+000;-000", CultureInfo.InvariantCulture);
        }
    }

    public static class ManagementDateTimeConverter
    {
        // Parses a WMI datetime, whatever its offset, and returns it in local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            var time = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate[21..], CultureInfo.InvariantCulture));
            return new DateTimeOffset(time, offset).LocalDateTime;
        }
    }
}
