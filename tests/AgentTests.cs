/*
 * Runs ZaldeTix.exe as a separate process and checks the JSON and log files it writes. All input
 * reaches it through environment variables that name files: SPD images, a PresentMon CSV,
 * Bluetooth adverts, network events and the monitor's sensor tree. One-shot modes are judged after
 * they exit. The --fps watchers keep rewriting their files, so those files are polled with Until
 * for text that only one complete pass produces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZaldeTix.Tests
{
    public class AgentTests : Copy
    {
        // ---- SPD images of DDR5 DIMMs behind the PawnIO stand-in ----

        private static int Crc(byte[] s, int at, int count)
        {
            // CRC-16 with polynomial 0x1021, starting at zero, taking bits most significant first
            // and keeping every shift to 16 bits. Worked example: the byte 0x01 gives 0x0100,
            // seven shifts reach 0x8000, and the eighth gives 0x1021.
            int crc = 0;
            for (int i = at; i < at + count; i++)
            {
                crc ^= s[i] << 8;
                for (int b = 0; b < 8; b++) crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }

        /// <summary>
        /// Stores the CRC of the count bytes from at in the next two bytes, low byte first, for
        /// example at 510 and 511 for the base block. Setting broken flips bit 0, so the check must
        /// fail.
        /// </summary>
        private static void SetCrc(byte[] s, int at, int count, bool broken = false)
        {
            int crc = Crc(s, at, count) ^ (broken ? 1 : 0);
            s[at + count] = (byte)crc;
            s[at + count + 1] = (byte)(crc >> 8);
        }

        /// <summary>
        /// Builds a 1024-byte image that is zero except for what the agent decodes. Byte 2 is the
        /// DDR5 type checked at offset 2, and byte 4 comes back as density 4. The pairs at 512 and
        /// 552 come back as lists such as [128, 152]. The part number is padded to 30 bytes from
        /// 521 and read back without the padding.
        /// </summary>
        private static byte[] Dimm(string part, byte moduleMfr, byte dramMfr)
        {
            byte[] s = new byte[1024];
            s[2] = 0x12; // DDR5
            s[4] = 0x04;
            s[512] = 0x80; s[513] = moduleMfr; s[552] = 0x80; s[553] = dramMfr;
            Encoding.ASCII.GetBytes(part.PadRight(30)).CopyTo(s, 521);
            return s;
        }

        /// <summary>
        /// The test expects slots 0, 1 and 3 to match these file names, with no slot 2.
        /// </summary>
        private string WriteDimms()
        {
            string dir = Out("spd");
            Directory.CreateDirectory(dir);
            // Slot 0: XMP 3.0 with profile 1 enabled and named, profile 2, and profile 3 with a bad CRC.
            byte[] xmp = Dimm("KF560C36-32", 0x98, 0xCE);
            // Bytes 640 and 641 are the XMP header. Bit 0 of 643 enables profile 1 only, so
            // profile 2 reports enabled false, and only profile 1 gets a name.
            xmp[640] = 0x0C; xmp[641] = 0x4A; xmp[643] = 0x01;
            Encoding.ASCII.GetBytes("FURY 6000").CopyTo(xmp, 654);
            for (int k = 0; k < 3; k++)
            {
                // Profiles are 64-byte blocks from 704, each with a CRC over its first 62 bytes;
                // bytes 0 to 2 come back as vpp, vdd and vddq. For k = 1 the block starts at 768,
                // with vdd 0x55 = 85 and taa 0x4021. For k = 2 the CRC is broken, so that profile
                // must be dropped.
                int at = 704 + 64 * k;
                xmp[at] = 0x48; xmp[at + 1] = (byte)(0x54 + k); xmp[at + 2] = 0x55;
                xmp[at + 5] = 0xA6; xmp[at + 13] = (byte)(0x20 + k); xmp[at + 14] = 0x40; // tck 166, taa 0x4020 + k
                SetCrc(xmp, at, 62, k == 2);
            }
            SetCrc(xmp, 0, 510);
            File.WriteAllBytes(Path.Combine(dir, "dimm0.bin"), xmp);
            // Slot 1: EXPO with one enabled profile.
            byte[] expo = Dimm("F5-6000J3038F16G", 0xCD, 0xAD);
            // The EXPO block is 126 bytes from 832, with its CRC at 958. Byte 837 enables profile
            // 1, bytes 842 and 843 read back as vdd and vddq 90, and byte 844 as vpp 72. This
            // image has no XMP header, so its xmp list stays empty.
            Encoding.ASCII.GetBytes("EXPO").CopyTo(expo, 832);
            expo[837] = 0x01;
            expo[842] = 0x5A; expo[843] = 0x5A; expo[844] = 0x48; expo[846] = 0xA6; expo[876] = 0x2C; expo[877] = 0x01; // tck 166, tccd_l_wtr 300
            SetCrc(expo, 832, 126);
            SetCrc(expo, 0, 510);
            File.WriteAllBytes(Path.Combine(dir, "dimm1.bin"), expo);
            // Slot 3: the base block and the EXPO block both fail their CRC.
            byte[] bad = Dimm("BROKEN", 0x01, 0x01);
            Encoding.ASCII.GetBytes("EXPO").CopyTo(bad, 832);
            bad[846] = 0xA6;
            // Both CRCs are broken: the DIMM is still listed with base_crc_ok false, but its EXPO
            // profile is dropped.
            SetCrc(bad, 832, 126, true);
            SetCrc(bad, 0, 510, true);
            File.WriteAllBytes(Path.Combine(dir, "dimm3.bin"), bad);
            return dir;
        }

        [Fact]
        public void SpdReadWritesEveryDdr5Dimm()
        {
            Process agent = Start("ZaldeTix.exe", "--out " + Out("spd.json"), "PAWNIO_SPD_DIR=" + WriteDimms());
            Assert.Equal(0, Exit(agent, 60));
            var dimms = (object[])Json(Read(Out("spd.json")))["dimms"];
            Assert.Equal(3, dimms.Length);

            var xmp = At(dimms, 0);
            Assert.Equal(0, xmp["slot"]);
            Assert.Equal("KF560C36-32", xmp["part"]);
            Assert.Equal(new object[] { 128, 152 }, (object[])xmp["module_mfr"]);
            Assert.Equal(new object[] { 128, 206 }, (object[])xmp["dram_mfr"]);
            Assert.Equal(4, xmp["density"]);
            Assert.Equal(true, xmp["base_crc_ok"]);
            Assert.Equal(2, ((object[])xmp["xmp"]).Length);
            var p1 = At(xmp["xmp"], 0);
            var p2 = At(xmp["xmp"], 1);
            Assert.Equal(new object[] { 1, "FURY 6000", true, 84, 85, 72, 166, 0x4020 }, new[] { p1["n"], p1["name"], p1["enabled"], p1["vdd"], p1["vddq"], p1["vpp"], p1["tck"], p1["taa"] });
            Assert.Equal(new object[] { 2, "", false, 85, 0x4021 }, new[] { p2["n"], p2["name"], p2["enabled"], p2["vdd"], p2["taa"] });
            Assert.Empty((object[])xmp["expo"]);

            var expo = At(dimms, 1);
            Assert.Equal(new object[] { 1, "F5-6000J3038F16G", 205, true }, new[] { expo["slot"], expo["part"], ((object[])expo["module_mfr"])[1], expo["base_crc_ok"] });
            var e1 = At(expo["expo"], 0);
            Assert.Equal(new object[] { 1, true, 90, 90, 72, 166, 300 }, new[] { e1["n"], e1["enabled"], e1["vdd"], e1["vddq"], e1["vpp"], e1["tck"], e1["tccd_l_wtr"] });
            Assert.Empty((object[])expo["xmp"]);

            var bad = At(dimms, 2);
            Assert.Equal(new object[] { 3, false, 0 }, new[] { bad["slot"], bad["base_crc_ok"], ((object[])bad["expo"]).Length });

            // Without the driver the agent still writes spd.json, with the error.
            File.Delete(Out("spd.json"));
            Assert.Equal(1, Exit(Start("ZaldeTix.exe", "--out " + Out("spd.json")), 60));
            Assert.Equal("InvalidOperationException: PawnIO driver is not installed", Json(Read(Out("spd.json")))["error"]);
        }

        private string[] Stages()
        {
            return ((object[])Json(Read(Out("agent_stage.json")))["steps"]).Select(s => (string)((Dictionary<string, object>)s)["stage"]).ToArray();
        }

        /// <summary>
        /// With no monitor answering, the first run must start the monitor and wait for it before
        /// the SPD read. The second run finds it up and skips lhm_start and lhm_wait.
        /// </summary>
        [Fact]
        public void StartLhmStartsTheMonitorOnceAndThenFindsItRunning()
        {
            Assert.False(MonitorAnswers());
            string spd = "PAWNIO_SPD_DIR=" + WriteDimms();
            Assert.Equal(0, Exit(Start("ZaldeTix.exe", "--out " + Out("spd.json") + " --start-lhm", spd), 150));
            // One retry is allowed when the run hit lhm_slow and DisplayFailed reports true. The
            // stages checked next must then show the retry starting the monitor.
            if (Stages().Contains("lhm_slow") && DisplayFailed())
                Assert.Equal(0, Exit(Start("ZaldeTix.exe", "--out " + Out("spd.json") + " --start-lhm", spd), 150));
            Assert.Equal(new[] { "start", "lhm_start", "lhm_wait", "lhm_up", "spd", "spd_done" }, Stages());
            Assert.True(MonitorAnswers());
            Assert.Equal(3, ((object[])Json(Read(Out("spd.json")))["dimms"]).Length);

            Assert.Equal(0, Exit(Start("ZaldeTix.exe", "--out " + Out("spd.json") + " --start-lhm", spd), 150));
            Assert.Equal(new[] { "start", "lhm_up", "spd", "spd_done" }, Stages());
            Assert.Contains("stage lhm_up at ", Read(Out("agent.log")));
            Assert.Contains("(already running)", Read(Out("agent.log")));
        }

        // ---- --fps, PresentMon and the monitor watchdog ----

        private const string PresentMonCsv =
            "Application,ProcessID,SwapChainAddress,TimeInSeconds,MsBetweenPresents\n" +
            "game.exe,4242,0x1,0.016,16.0\ngame.exe,4242,0x1,0.032,16.0\nviewer.exe,777,0x2,0.040,40.0\n" +
            "game.exe,4242,0x1,0.048,16.0\ngame.exe,4242,0x1,0.064,16.0\nviewer.exe,777,0x2,0.080,40.0\n";

        /// <summary>
        /// In one pass of the CSV, game.exe has four frames 16 ms apart and viewer.exe two frames
        /// 40 ms apart, giving 1000 / 16 = 62.5 fps and 1000 / 40 = 25 fps. The advert and event
        /// lines check that --fps also starts the Bluetooth and network watchers.
        /// </summary>
        [Fact]
        public void FpsWritesFramesAndFpsPerProcessAndStartsTheWatchers()
        {
            Write("pm.csv", PresentMonCsv);
            Write("ble.txt", "0a1b2c3d4e5f -61 004c 0719010203\n");
            Write("etw.txt", "10 999901 100 127.0.0.1 5000 203.0.113.5 443\n");
            Process agent = Start("ZaldeTix.exe", "--fps --out " + Out("spd.json"),
                "PRESENTMON_CSV=" + Out("pm.csv"), "BLE_ADVERTS=" + Out("ble.txt"), "ETW_EVENTS=" + Out("etw.txt"));
            // A second holds one pass of the CSV: 4 frames of game.exe, 2 of viewer.exe.
            string fps = null;
            // The trailing comma keeps 40 or 44 frames from matching, so the file read holds
            // exactly one pass.
            Assert.True(Until(() => (fps = Read(Out("fps.json"))).Contains("\"game.exe\",\"frames\":4,"), 30), fps + Output(agent));
            var procs = ((object[])Json(fps)["procs"]).Cast<Dictionary<string, object>>().ToDictionary(p => (int)p["pid"]);
            // Json gives 62.5 as a decimal and 25 as an int, hence the m suffix on the first value
            // only.
            Assert.Equal(new object[] { "game.exe", 4, 62.5m }, new[] { procs[4242]["name"], procs[4242]["frames"], procs[4242]["fps"] });
            Assert.Equal(new object[] { "viewer.exe", 2, 25 }, new[] { procs[777]["name"], procs[777]["frames"], procs[777]["fps"] });
            Assert.True(Until(() => Read(Out("airpods.json")).Contains("0719010203") && Read(Out("net.json")).Contains("999901"), 15));
            Assert.False(agent.HasExited);
        }

        /// <summary>
        /// The agent must exit with 0 and print a line per process when frames were seen, 1 when
        /// none were, and 2 for a PresentMon.exe path the test never creates. Frame counts are left
        /// open; only fps is pinned.
        /// </summary>
        [Fact]
        public void SelftestPmReportsWhatPresentMonSaw()
        {
            Write("pm.csv", PresentMonCsv);
            Process frames = Start("ZaldeTix.exe", "--selftest-pm " + Copy.CopyDir + "PresentMon.exe", "PRESENTMON_CSV=" + Out("pm.csv"));
            Process none = Start("ZaldeTix.exe", "--selftest-pm " + Copy.CopyDir + "PresentMon.exe");
            Assert.Equal(2, Exit(Start("ZaldeTix.exe", "--selftest-pm " + Out("PresentMon.exe")), 30));
            Assert.Equal(0, Exit(frames, 30));
            Assert.Equal(1, Exit(none, 30));
            string lines = Output(frames);
            Assert.Contains("game.exe pid 4242: ", lines);
            Assert.Contains(" frames, 62.5 fps", lines);
            Assert.Contains("viewer.exe pid 777: ", lines);
            Assert.Contains(" frames, 25 fps", lines);
        }

        /// <summary>
        /// No monitor may be up at first; the agent must report it lost and then start one.
        /// </summary>
        [Fact]
        public void WatchdogRestartsAStoppedMonitorAndNamesALostFanChip()
        {
            Assert.False(MonitorAnswers());
            Process agent = Start("ZaldeTix.exe", "--fps --out " + Out("spd.json"));
            Assert.True(Until(() => Read(Out("agent.log")).Contains("LibreHardwareMonitor lost LibreHardwareMonitor (not running)"), 45), Read(Out("agent.log")));
            // When the monitor's window fails to open the display, the watchdog starts it again a
            // minute later.
            Assert.True(Until(MonitorAnswers, 80), "the watchdog started no monitor" + Output(agent) + Read(Out("agent.log")) + Read(Path.Combine(NeoMonitor, "lhm_errors.log")));
            StopAll();
            File.Delete(Out("agent.log"));

            // The ITE chip has one fan turning, so only the Nuvoton chip is lost; the ITE chip is
            // seen first, so it would be named if a single stopped fan were enough.
            Write("data.json", "{\"Text\":\"Sensor\",\"Children\":[{\"Text\":\"PC\",\"Children\":[" +
                Chip("ITE IT8688E", "it8688e/0", "0 RPM", "1250 RPM") + "," + Chip("Nuvoton NCT6798D", "nct6798d/0", "0 RPM", "0,0 RPM") + "]}]}");
            StartMonitor("LHM_DATA_JSON=" + Out("data.json"));
            agent = Start("ZaldeTix.exe", "--fps --out " + Out("spd.json"));
            Assert.True(Until(() => Read(Out("agent.log")).Contains(" - restarting it"), 80), Read(Out("agent.log")));
            // The Nuvoton fans, "0 RPM" and "0,0 RPM", both count as zero, and "100,0 %" is logged
            // as 100 %, so values with a decimal comma must parse.
            Assert.Contains("LibreHardwareMonitor lost Nuvoton NCT6798D (fans 0 RPM, controls 100 %) - restarting it", Read(Out("agent.log")));
            Assert.DoesNotContain("IT8688E", Read(Out("agent.log")));
        }

        /// <summary>
        /// Builds one chip node in the data.json shape: two Fan sensors under /lpc/&lt;id&gt;/fan/
        /// and one Control sensor always at "100,0 %".
        /// </summary>
        private static string Chip(string name, string id, string fan0, string fan1)
        {
            return "{\"Text\":\"" + name + "\",\"Children\":[{\"Text\":\"Fans\",\"Children\":[" +
                "{\"Text\":\"Fan #1\",\"SensorId\":\"/lpc/" + id + "/fan/0\",\"Type\":\"Fan\",\"Value\":\"" + fan0 + "\"}," +
                "{\"Text\":\"Fan #2\",\"SensorId\":\"/lpc/" + id + "/fan/1\",\"Type\":\"Fan\",\"Value\":\"" + fan1 + "\"}]}," +
                "{\"Text\":\"Controls\",\"Children\":[{\"Text\":\"Fan #1\",\"SensorId\":\"/lpc/" + id + "/control/0\",\"Type\":\"Control\",\"Value\":\"100,0 %\"}]}]}";
        }

        // ---- the Bluetooth and network dumps ----

        [Fact]
        public void BleDumpWritesAppleType7AdvertsOnly()
        {
            // Only the first advert has company 0x004C and data starting with 0x07. The second is
            // 0x004C with 0x10 first, and the third has 0x07 under 0x0006. The hex comes back in
            // lower case, so "aB" becomes "ab".
            Write("ble.txt", "a1b2c3d4e5f6 -60 004c 07190102030405aB\na1b2c3d4e5f7 -70 004c 1005010203\na1b2c3d4e5f8 -50 0006 0701020304\n");
            Assert.Equal(0, Exit(Start("ZaldeTix.exe", "--ble-dump 3 --out " + Out("spd.json"), "BLE_ADVERTS=" + Out("ble.txt")), 30));
            var adverts = (object[])Json(Read(Out("airpods.json")))["adverts"];
            Assert.Single(adverts);
            var ad = At(adverts, 0);
            Assert.Equal(new object[] { "07190102030405ab", -60, "a1b2c3d4e5f6" }, new[] { ad["hex"], ad["rssi"], ad["addr"] });
            Assert.True((DateTime.Now - DateTime.Parse((string)ad["t"])).TotalSeconds < 30);

            Assert.Equal(0, Exit(Start("ZaldeTix.exe", "--ble-dump 3 --out " + Out("spd.json")), 30));
            Assert.Contains("BLE watcher not started (no Bluetooth?)", Read(Out("agent.log")));
        }

        [Fact]
        public void NetDumpSumsTrafficPerProcessAndPeer()
        {
            // The fields are event id, pid, bytes, source address and port, then destination
            // address and port. By the asserted totals, ids 10, 42 and 58 count as up (1000 + 300
            // + 700 = 2000), ids 11, 43 and 27 as down (5000 + 200 + 900 = 6100), and id 14 as one
            // retransmission. The loopback-to-loopback line of 999903 counts nowhere, which leaves
            // two processes.
            Write("etw.txt",
                "10 999901 1000 127.0.0.1 50000 203.0.113.5 443\n" +
                "11 999901 5000 203.0.113.5 443 127.0.0.1 50000\n" +
                "43 999901 200 203.0.113.6 53 127.0.0.1 5353\n" +
                "42 999902 300 127.0.0.1 5353 203.0.113.9 53\n" +
                "58 999902 700 ::1 50001 2001:db8::7 443\n" +
                "27 999902 900 2001:db8::7 443 ::1 50001\n" +
                "14 999901 0 127.0.0.1 50000 203.0.113.5 443\n" +
                "10 999903 4444 127.0.0.1 1 127.0.0.1 2\n");
            Process agent = Start("ZaldeTix.exe", "--net-dump 5 --out " + Out("spd.json"), "ETW_EVENTS=" + Out("etw.txt"));
            // A second holds one pass of the events; a second may also hold none or two.
            string net = null;
            Assert.True(Until(() => (net = Read(Out("net.json"))).Contains("\"up\":2000,"), 30), net + Read(Out("agent.log")));
            var json = Json(net);
            Assert.Equal(new object[] { 2000, 6100, 1 }, new[] { json["up"], json["down"], json["retx"] });
            var procs = ((object[])json["procs"]).Cast<Dictionary<string, object>>().ToDictionary(p => (int)p["pid"]);
            Assert.Equal(2, procs.Count);
            Assert.Equal(new object[] { 1000, 5200, "203.0.113.5:443", 6000 }, new[] { procs[999901]["up"], procs[999901]["down"], procs[999901]["peer"], procs[999901]["peer_bytes"] });
            Assert.Equal(new object[] { 1000, 900, "2001:db8::7:443", 1600 }, new[] { procs[999902]["up"], procs[999902]["down"], procs[999902]["peer"], procs[999902]["peer_bytes"] });
            Assert.Equal(0, Exit(agent, 30));
            Assert.Contains("net watcher: session up", Read(Out("agent.log")));

            // Without ETW_EVENTS the trace fails to start, yet the dump still exits with 0 and
            // logs the StartTrace result.
            Assert.Equal(0, Exit(Start("ZaldeTix.exe", "--net-dump 2 --out " + Out("spd.json")), 30));
            Assert.Contains("net watcher: StartTrace 5", Read(Out("agent.log")));
        }
    }
}
