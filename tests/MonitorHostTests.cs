/*
 * Runs the LibreHardwareMonitor.exe host and checks its exit code, its logs under NeoMonitor, and
 * its printed output as lhm_groups.txt changes.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZaldeTix.Tests
{
    public class MonitorHostTests : Copy
    {
        [Fact]
        public void StartsTheMonitorWindowAndExits2WithoutTheCore()
        {
            StartMonitor();

            // A lone copy of the host, with no LibreHardwareMonitor.Core.exe beside it, must exit
            // with 2 and log that the core is missing.
            string lonely = Out("lonely");
            Directory.CreateDirectory(lonely);
            File.Copy(Copy.CopyDir + "LibreHardwareMonitor.exe", Path.Combine(lonely, "LibreHardwareMonitor.exe"));
            Assert.Equal(2, Exit(Start(Path.Combine(lonely, "LibreHardwareMonitor.exe"), ""), 30));
            Assert.Contains("LibreHardwareMonitor.Core.exe is missing", Read(Path.Combine(NeoMonitor, "lhm_errors.log")));
        }

        [Fact]
        public void SwitchesHardwareGroupsFromTheFile()
        {
            Process host = StartMonitor();
            string groups = Path.Combine(NeoMonitor, "lhm_groups.txt"), log = Path.Combine(NeoMonitor, "lhm_groups.log");

            // Names match regardless of case and may be split by ";" or ","; the log shows the
            // text lower-cased but otherwise as written.
            File.WriteAllText(groups, "RAM; storage");
            Assert.True(Until(() => Read(log).Contains("groups off: ram; storage"), 15), Read(log));
            Assert.Contains("IsMemoryEnabled=False", Output(host));
            Assert.Contains("IsStorageEnabled=False", Output(host));

            // A name taken out of the file switches its group back on; unknown names match none.
            File.WriteAllText(groups, "ram,bogus");
            Assert.True(Until(() => Output(host).Contains("IsStorageEnabled=True"), 15), Output(host));
            Assert.Contains("groups off: ram,bogus", Read(log));
            // Flags are printed only when switched: memory stays off, and motherboard was never
            // touched.
            Assert.DoesNotContain("IsMemoryEnabled=True", Output(host));
            Assert.DoesNotContain("IsMotherboardEnabled", Output(host));
        }
    }
}
