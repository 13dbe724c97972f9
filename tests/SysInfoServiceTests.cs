using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ITDestekApp;
using Xunit;

// SysInfoService reads the environment and the working directory, which are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ITDestekApp.Tests
{
    public class SysInfoServiceTests
    {
        // Takes a snapshot of a machine laid out under a new WMI_ROOT, which is also the working
        // directory. Without a URL the public IP is asked of a local port where nothing listens.
        private static SysInfoService Collect(Action<string> layOut, string? publicIpUrl = null)
        {
            var startDirectory = Directory.GetCurrentDirectory();
            var root = Directory.CreateTempSubdirectory().FullName;
            // The snapshot is taken inside the try, so the folder is deleted and the directory
            // restored even when construction throws.
            try
            {
                layOut(root);
                Environment.SetEnvironmentVariable("WMI_ROOT", root);
                Environment.SetEnvironmentVariable("PUBLIC_IP_URL", publicIpUrl ?? "http://127.0.0.1:9/");
                // The working directory is the root so that a relative folder such as C, as the
                // disk test lays out, resolves inside it.
                Directory.SetCurrentDirectory(root);
                return new SysInfoService();
            }
            finally
            {
                Directory.SetCurrentDirectory(startDirectory);
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Creates any missing parent folders first, so callers can name deep paths such as
        /// sys/class/dmi/id/board_name directly.
        /// </summary>
        private static void Write(string root, string path, string text)
        {
            var fullPath = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllText(fullPath, text);
        }

        [Fact]
        public void OsInfoComesFromReleaseKernelAndBootTime()
        {
            // A zone east of UTC, so that LastBoot shows whether the offset is kept.
            Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul");
            // TimeZoneInfo.Local is cached, so without clearing it the new TZ would not be seen.
            TimeZoneInfo.ClearCachedData();
            // 36 hours splits as 1 day and 12 hours with 0 minutes over, which the expected uptime
            // string carries in that order.
            var btime = DateTimeOffset.UtcNow.AddHours(-36).ToUnixTimeSeconds();
            var info = Collect(root =>
            {
                Write(root, "etc/os-release", "NAME=\"Debian\"\nPRETTY_NAME=\"Debian GNU/Linux 12\"\n");
                Write(root, "proc/sys/kernel/osrelease", "6.1.0-18-amd64\n");
                Write(root, "proc/stat", $"cpu  1 2 3\nbtime {btime}\n");
            });

            Assert.Equal("Debian GNU/Linux 12", info.OsInfo);
            Assert.Equal("6.1.0-18-amd64", info.OsBuild);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(btime).LocalDateTime, info.LastBoot);
            Assert.Equal("1G 12S 0D", info.UptimeStr);
        }

        [Fact]
        public void HardwareComesFromCpuMemoryAndBoardFiles()
        {
            var info = Collect(root =>
            {
                // Two processor blocks: only the first model name line is taken.
                Write(root, "proc/cpuinfo", "processor\t: 0\nmodel name\t: Test CPU\n\nprocessor\t: 1\nmodel name\t: Other\n");
                Write(root, "proc/meminfo", "MemTotal:       16777216 kB\n");
                Write(root, "sys/class/graphics/fb0/name", "simplefb\n");
                Write(root, "sys/class/graphics/fb1/name", "second\n");
                Write(root, "sys/class/dmi/id/board_name", "B450M\n");
                Write(root, "sys/class/dmi/id/bios_version", "F50\n");
            });

            Assert.Equal("Test CPU", info.CpuName);
            // 16777216 kB is 16 GiB, so the kB figure is read and divided down to whole gigabytes.
            Assert.Equal("16 GB", info.RamAmount);
            // Frame buffers are taken in name order, so fb0 wins over fb1.
            Assert.Equal("simplefb", info.GpuName);
            Assert.Equal("B450M", info.Motherboard);
            Assert.Equal("F50", info.BiosVersion);
        }

        [Fact]
        public void ScreenResolutionComesFromTheFrameBuffer()
        {
            var info = Collect(root => Write(root, "sys/class/graphics/fb0/virtual_size", "1920,1080\n"));

            Assert.Equal("1920x1080", info.ScreenRes);
        }

        [Fact]
        public void DiskFiguresAreThoseOfTheCFolderInWholeGigabytes()
        {
            var info = Collect(root => Directory.CreateDirectory(Path.Combine(root, "C")));

            // The temporary root lives under the temp path, so this drive holds the C folder.
            var drive = new DriveInfo(Path.GetTempPath());
            long total = drive.TotalSize / (1024 * 1024 * 1024);
            long free = drive.TotalFreeSpace / (1024 * 1024 * 1024);
            Assert.Equal($"{total} GB", info.DiskInfo);
            // For example 100 GB total and 40 free gives %60.
            Assert.Equal($"%{Math.Round((total - free) / (double)total * 100, 1)}", info.DiskUsage);
        }

        [Fact]
        public void MacAndIpv4AreThoseOfAnAdapterThatIsUp()
        {
            var info = Collect(root => { });

            // Single also demands that no other adapter shares the reported MAC.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Single(n => n.GetPhysicalAddress().ToString() == info.MacAddress);
            Assert.True(nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            Assert.Contains(info.IpAddress, nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()));
        }

        [Fact]
        public void PublicIpIsTheServiceAnswerOrZerosWhenNothingAnswers()
        {
            // Port 0 lets the system pick a free port.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            _ = Task.Run(() =>
            {
                using var client = server.AcceptTcpClient();
                var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                // Reads request headers up to the blank line that ends them; null on a closed
                // connection also stops the loop.
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                // The 14 body bytes are a space, the 12-character address and a newline, so the
                // service answer must be trimmed.
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 14\r\n\r\n 198.51.100.7\n"));
            });
            var url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/";

            Assert.Equal("198.51.100.7", Collect(root => { }, url).PublicIp);
            server.Stop();
            // With the listener stopped the request fails and the field falls back to zeros.
            Assert.Equal("0.0.0.0", Collect(root => { }, url).PublicIp);
        }

        [Fact]
        public void MissingSourcesLeaveFieldsAtTheirDefaults()
        {
            var empty = Collect(root => { });
            // No C folder is laid out here, so DiskInfo stays empty as well.
            Assert.All(new[] { empty.OsInfo, empty.OsBuild, empty.CpuName, empty.GpuName, empty.Motherboard,
                empty.BiosVersion, empty.ScreenRes, empty.UptimeStr, empty.DiskInfo }, Assert.Empty);
            Assert.Equal(DateTime.MinValue, empty.LastBoot);
            Assert.Equal("0 GB", empty.RamAmount);

            var noSize = Collect(root => Write(root, "sys/class/graphics/fb0/name", "simplefb\n"));
            // A frame buffer with no virtual_size gives two missing sizes, leaving only the
            // separator.
            Assert.Equal("x", noSize.ScreenRes);
        }
    }
}
