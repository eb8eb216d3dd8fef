/*
 * Reads the raw SPD contents of every DDR5 module it finds through RAMSPDToolkit and writes them
 * as one JSON file, with XMP and EXPO profiles decoded into raw timing words. With --start-lhm it
 * first launches this copy's LibreHardwareMonitor and waits for it; with --fps a per-folder named
 * mutex admits a single agent, which then hands over to FpsAgent. The --ble-dump and --net-dump
 * flags switch to one of two recorders instead: BleWatch for Apple Bluetooth adverts and NetWatch
 * for per-process traffic, each rewriting a JSON file about once a second. Main sets the static
 * stage fields before its first Stage call so every step is stamped to agent_stage.json and the
 * log. Every writer takes its output paths from Targets, and LhmWatch polls the monitor's JSON and
 * restarts it when it looks dead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using RAMSPDToolkit;
using RAMSPDToolkit.I2CSMBus;
using RAMSPDToolkit.SPD;
using RAMSPDToolkit.SPD.Interop.Shared;
using RAMSPDToolkit.Windows.Driver;
using RAMSPDToolkit.Windows.Driver.Interfaces;

namespace ZaldeTix {
    internal static class Program {
        /// <summary>
        /// Returns the process exit code: StartLhm's code when that failed, otherwise 1 if the SPD
        /// read failed and 0 if it succeeded. --selftest-pm returns straight from inside the
        /// argument loop, so arguments after it are never looked at.
        /// </summary>
        static int Main(string[] args) {
            string outPath = null;
            bool startLhm = false;
            bool fps = false;
            int bleSeconds = 0;
            int netSeconds = 0;
            for (int i = 0; i < args.Length; i++) {
                // A flag that needs a value but comes last is skipped by the i + 1 check. The dump
                // durations are parsed with the invariant culture, and a value of zero or less
                // leaves that mode off.
                if (args[i] == "--out" && i + 1 < args.Length) outPath = args[++i];
                else if (args[i] == "--start-lhm") startLhm = true;
                else if (args[i] == "--fps") fps = true;
                else if (args[i] == "--selftest-pm" && i + 1 < args.Length) return FpsAgent.SelfTest(args[++i]);
                else if (args[i] == "--ble-dump" && i + 1 < args.Length)
                    bleSeconds = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--net-dump" && i + 1 < args.Length)
                    netSeconds = int.Parse(args[++i], CultureInfo.InvariantCulture);
            }
            // The base directory without its trailing backslash identifies this copy. It feeds the
            // mutex name, the folder test in LhmRunsHere and the NetWatch session name.
            string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The recorders are checked after all arguments are read, so BLE wins over net when
            // both are given, and neither run touches the stage file or the mutex. Main only gets
            // here with a positive duration, so the recorder's loop ends.
            if (bleSeconds > 0) { BleWatch.Run(here, outPath, bleSeconds); return 0; }
            if (netSeconds > 0) { NetWatch.Run(here, outPath, netSeconds); return 0; }
            int rc = 0;
            // The stage file sits beside the --out file when one is given, else beside the agent.
            stagePath = Path.Combine(outPath != null ? Path.GetDirectoryName(outPath) :
                here, "agent_stage.json");
            // Stage reads these three statics, so they must be set before the first Stage call
            // below; while they are null, Stage neither writes the file nor logs.
            stageOutPath = outPath; stageHere = here;
            // Without --fps no mutex is made and singleOwner stays true, so plain SPD runs may
            // overlap.
            bool singleOwner = true;
            Mutex own = null;
            if (fps) {
                // Only one agent of this very copy runs the FPS part.
                bool created;
                // The name comes from the hash of the lowercased folder, so the same folder
                // written with other letter case maps to the same mutex. Masking clears the sign
                // bit before hex formatting: a hash of -5 becomes 0x7ffffffb and the name ends in
                // "7ffffffb".
                string name = "ZaldeTixAgent_" + (here.ToLowerInvariant().GetHashCode() & 0x7fffffff)
                              .ToString("x", CultureInfo.InvariantCulture);
                // The mutex is created without being acquired: created is true only for the
                // process that brought the name into being, and the name lasts while some process
                // holds a handle to it.
                own = new Mutex(false, name, out created);
                singleOwner = created;
            }
            // A second agent of this copy waits up to 15 × 2 s = 30 s while the monitor process
            // exists but does not answer yet. It starts the monitor only if asked and none runs,
            // then exits without reading SPD.
            if (!singleOwner) {
                for (int t = 0; t < 15 && !LhmAnswers() && LhmRunsHere(here); t++)
                    Thread.Sleep(2000);
                if (startLhm && !LhmAnswers() && !LhmRunsHere(here)) rc = StartLhm(here);
                FpsAgent.Log(here, outPath, "another agent of this copy is running - this one leaves");
                return rc;
            }
            Stage("start");
            if (startLhm) {
                if (!LhmAnswers()) {
                    Stage("lhm_start");
                    rc = StartLhm(here);
                    Stage("lhm_wait");
                    // Both waits end early: up to 60 × 2 s = 120 s for the PawnIO driver to show
                    // up, then up to 90 × 1 s for the monitor to answer HTTP. The SPD read needs
                    // the driver and throws without it.
                    for (int t = 0; t < 60 && !LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled; t++) Thread.Sleep(2000);
                    for (int t = 0; t < 90 && !LhmAnswers(); t++) Thread.Sleep(1000);
                    // Give the monitor a moment to settle before the SPD read.
                    Stage(LhmAnswers() ? "lhm_up" : "lhm_slow");
                    Thread.Sleep(3000);
                } else {
                    Stage("lhm_up", "already running");
                }
            }
            StringBuilder sb = new StringBuilder();
            string failure = null;
            Stage("spd");
            // Any exception ends the read, but the modules already appended to sb stay, so a
            // partial list is still written together with the error text.
            try { ReadAll(sb); }
            catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
            Stage("spd_done", failure ?? "");
            // The JSON is built by hand. read_at is local time with no zone, and the error key is
            // present only when the read failed.
            string json = "{\"read_at\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"dimms\":[" + sb + "]" +
                          (failure != null ? ",\"error\":" + Quote(failure) : "") + "}";
            // Targets yields its paths lazily and the loop breaks on the first successful write,
            // so exactly one file gets written. When every write fails, only console lines report
            // it.
            foreach (string target in Targets(outPath, here)) {
                try {
                    File.WriteAllText(target, json, new UTF8Encoding(false));
                    Console.WriteLine("written: " + target);
                    break;
                } catch (Exception ex) { Console.WriteLine("cannot write " + target + ": " + ex.Message); }
            }
            if (failure != null) Console.WriteLine("error: " + failure);
            if (fps) {
                string fpsPath = outPath != null ? Path.Combine(Path.GetDirectoryName(outPath), "fps.json") : null;
                // KeepAlive on both sides of FpsAgent.Run keeps the mutex object reachable until
                // Run returns. Otherwise it could be finalized, its handle closed, and a later
                // agent of this copy would see itself as the only one.
                GC.KeepAlive(own);
                Stage("ready");
                FpsAgent.Run(here, fpsPath);
                GC.KeepAlive(own);
            }
            // Example: the monitor started (rc 0) but ReadAll threw, so failure is set and the
            // result is 1; a failed monitor start (rc 2) returns 2 whatever the SPD outcome.
            return rc == 0 ? (failure == null ? 0 : 1) : rc;
        }

        /// <summary>
        /// True only for an HTTP 200 within 3 s. Refused connections, timeouts and error statuses
        /// (GetResponse throws for those) all give false.
        /// </summary>
        private static bool LhmAnswers() {
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://localhost:8085/data.json");
                req.Timeout = 3000;
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                    return r.StatusCode == HttpStatusCode.OK;
            } catch { return false; }
        }

        // Every start-up step gets a timestamp: agent_stage.json is overwritten at
        // every step and each step is also appended to the agent log.
        private static readonly Stopwatch stageClock = Stopwatch.StartNew();
        /// <summary>
        /// Taken when the class is first initialized, and shown as "started" in every stage file so
        /// the steps of one run can be told apart.
        /// </summary>
        private static readonly DateTime stageStarted = DateTime.Now;
        /// <summary>
        /// Holds every step reached so far, so each rewrite of the stage file carries the whole
        /// history and not just the latest step.
        /// </summary>
        private static readonly StringBuilder stageSteps = new StringBuilder();
        private static string stagePath, stageOutPath, stageHere;
        /// <summary>
        /// The ms value is time since the stopwatch started, not since the previous step. Write
        /// errors are swallowed so that stage tracking can never stop the startup; the log line
        /// carries the note only when it is non-empty.
        /// </summary>
        private static void Stage(string stage, string note = "") {
            long ms = stageClock.ElapsedMilliseconds;
            if (stageSteps.Length > 0) stageSteps.Append(',');
            stageSteps.Append("{\"stage\":" + Quote(stage) + ",\"ms\":" + ms.ToString(CultureInfo.InvariantCulture) + "}");
            string json = "{\"stage\":" + Quote(stage) + ",\"note\":" + Quote(note ?? "") +
                          ",\"at\":" + Quote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")) +
                          ",\"started\":" + Quote(stageStarted.ToString("yyyy-MM-dd HH:mm:ss.fff")) +
                          ",\"pid\":" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) +
                          ",\"steps\":[" + stageSteps + "]}";
            if (stagePath != null) {
                try { File.WriteAllText(stagePath, json, new UTF8Encoding(false)); } catch { }
            }
            if (stageHere != null)
                FpsAgent.Log(stageHere, stageOutPath, "stage " + stage + " at " + ms.ToString(CultureInfo.InvariantCulture) +
                                   " ms" + (string.IsNullOrEmpty(note) ? "" : " (" + note + ")"));
        }

        // Whether LibreHardwareMonitor.exe of THIS copy runs, even while it does not
        // answer on :8085 yet.
        private static bool LhmRunsHere(string here) {
            // With no process of that name the loop is empty and the method returns false.
            foreach (Process p in Process.GetProcessesByName("LibreHardwareMonitor")) {
                try {
                    // The match is by this copy's folder, separator included, so a sibling folder
                    // whose name begins with this one's does not match. A process whose module cannot
                    // be read counts as this copy's, so a second monitor is never started on doubt.
                    if (p.MainModule.FileName.StartsWith(here.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                } catch { return true; }
            }
            // Reached only when every matching process was readable and lives in another folder.
            return false;
        }

        // The LHM watchdog below restarts the monitor through these two.
        public static int StartLhmPublic(string here) => StartLhm(here);
        /// <summary>
        /// Both wrappers keep the private methods' behaviour unchanged and only widen access for
        /// LhmWatch.
        /// </summary>
        public static bool LhmAnswersPublic() => LhmAnswers();

        // Starts the LibreHardwareMonitor of the copy this agent sits in.
        private static int StartLhm(string here) {
            // Return codes: 0 when the exe is absent, when a monitor already answers, when this
            // copy's monitor is still starting, or when the launch worked; 2 only when
            // Process.Start throws.
            string exe = Path.Combine(here, "LibreHardwareMonitor.exe");
            if (!File.Exists(exe)) return 0;
            if (LhmAnswers()) {
                Console.WriteLine("LibreHardwareMonitor already answers on :8085, not starting a second one");
                return 0;
            }
            if (LhmRunsHere(here)) {
                // Still starting, not listening yet.
                Console.WriteLine("LibreHardwareMonitor of this copy is starting, not starting a second one");
                return 0;
            }
            // The working directory is the copy folder, not the agent's current directory.
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = here, UseShellExecute = true };
            try { Process.Start(psi); return 0; }
            catch (Exception ex) { Console.WriteLine("cannot start LibreHardwareMonitor: " + ex.Message); return 2; }
        }

        // Result files go to the explicit path first, then beside the agent itself,
        // then to %LOCALAPPDATA%\NeoMonitor.
        internal static IEnumerable<string> Targets(string explicitPath, string here) { return Targets(explicitPath, here, "spd.json"); }
        /// <summary>
        /// Being an iterator, nothing runs until enumeration. A null explicit path is skipped, and
        /// the local-app-data folder is created only when the caller's loop reaches the third path,
        /// which means both earlier writes failed. CreateDirectory does nothing if the folder
        /// already exists.
        /// </summary>
        internal static IEnumerable<string> Targets(string explicitPath, string here, string name) {
            if (explicitPath != null) yield return explicitPath;
            yield return Path.Combine(here, name);
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeoMonitor");
            Directory.CreateDirectory(local);
            yield return Path.Combine(local, name);
        }

        // ---- SPD reading through RAMSPDToolkit (requires the PawnIO driver) ----

        private static readonly object[,] XMP_FIELDS = {
            { "tck", 5 }, { "taa", 13 }, { "trcd", 15 }, { "trp", 17 }, { "tras", 19 }, { "trc", 21 }, { "twr", 23 },
            { "trfc1", 25 }, { "trfc2", 27 }, { "trfcsb", 29 }, { "trrd_l", 31 }, { "tccd_l_wr", 34 }, { "tccd_l_wr2", 37 },
            { "tccd_l_wtr", 40 }, { "tccd_s_wtr", 43 }, { "tccd_l", 46 }, { "trtp", 49 }, { "tfaw", 52 }
        };
        /// <summary>
        /// Each row pairs a JSON key with a byte offset inside one profile block, and Fields reads
        /// a little-endian 16-bit word there. The EXPO table uses the same keys as the XMP table,
        /// but at its own offsets and in a different order.
        /// </summary>
        private static readonly object[,] EXPO_FIELDS = {
            { "tck", 4 }, { "taa", 6 }, { "trcd", 8 }, { "trp", 10 }, { "tras", 12 }, { "trc", 14 }, { "twr", 16 },
            { "trfc1", 18 }, { "trfc2", 20 }, { "trfcsb", 22 }, { "trrd_l", 24 }, { "tccd_l", 26 }, { "tccd_l_wr", 28 },
            { "tccd_l_wr2", 30 }, { "tfaw", 32 }, { "tccd_l_wtr", 34 }, { "tccd_s_wtr", 36 }, { "trtp", 38 }
        };
        /// <summary>
        /// Derived positions: XMP profile k starts at 640 + 64 + 64k, so 704, 768 and 832, and its
        /// name at 654 + 16k. EXPO profile k starts at 832 + 10 + 40k, so 842 and 882, with one CRC
        /// at 958..959 covering 832..957. XMP profile 3 and the EXPO block share bytes from 832 on,
        /// so each parser checks its own signature first.
        /// </summary>
        private const int SPD_SIZE = 1024;
        private const int XMP_BASE = 640, XMP_HEADER = 64, XMP_PROFILE = 64, XMP_PROFILES = 3, XMP_NAME_AT = 14, XMP_NAME_LEN = 16;
        private const int EXPO_BASE = 832, EXPO_HEADER = 10, EXPO_PROFILE = 40, EXPO_PROFILES = 2, EXPO_BLOCK = 128;

        /// <summary>
        /// Throws when PawnIO is missing; Main catches that. Every detected bus is probed at
        /// addresses 0x50 through 0x57, eight per bus. Addresses whose detector throws, is invalid,
        /// or has an accessor that is not DDR5 are skipped without a trace in the output. n counts
        /// written modules across all buses and decides where commas go.
        /// </summary>
        private static void ReadAll(StringBuilder sb) {
            if (!LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled) throw new InvalidOperationException("PawnIO driver is not installed");
            DriverManager.Driver = new LhmPawnIoDriver();
            DriverManager.LoadDriver();
            SMBusManager.DetectSMBuses();
            int n = 0;
            foreach (SMBusInterface bus in SMBusManager.RegisteredSMBuses) {
                for (byte a = 0x50; a <= 0x57; a++) {
                    SPDDetector det;
                    try { det = new SPDDetector(bus, a); } catch { continue; }
                    if (!det.IsValid || det.Accessor == null) continue;
                    DDR5AccessorBase acc = det.Accessor as DDR5AccessorBase;
                    if (acc == null) continue;
                    byte[] s = new byte[SPD_SIZE];
                    // The 1024 bytes are read one At call at a time through the accessor.
                    for (int i = 0; i < SPD_SIZE; i++) s[i] = acc.At((ushort)i);
                    // CRC of the base block: if it was read mid-write, retry once.
                    bool crcOk = Crc16(s, 0, 510) == (s[510] | (s[511] << 8));
                    if (!crcOk) {
                        for (int i = 0; i < SPD_SIZE; i++) s[i] = acc.At((ushort)i);
                        crcOk = Crc16(s, 0, 510) == (s[510] | (s[511] << 8));
                    }
                    acc.At(0); // back to page 0
                    // The part number is 30 bytes at 521, the DRAM maker code is at 552..553 and
                    // the module maker code at 512..513, all written as raw bytes. Density is byte
                    // 4 unconverted.
                    string modulePart = Ascii(s, 521, 30);
                    string modMfr = "\"dram_mfr\":[" + s[552] + "," + s[553] + "],\"module_mfr\":[" + s[512] + "," + s[513] + "],\"density\":" + s[4];
                    if (n++ > 0) sb.Append(',');
                    // Slot is the address minus 0x50: address 0x52 gives slot 2, and the address
                    // itself is printed in decimal as 82. Two buses can both report slot 2.
                    sb.Append("{\"slot\":").Append(a - 0x50).Append(",\"address\":").Append(a)
                      .Append(",\"part\":").Append(Quote(modulePart)).Append(",").Append(modMfr)
                      .Append(",\"base_crc_ok\":").Append(crcOk ? "true" : "false")
                      .Append(",\"xmp\":[").Append(Xmp(s)).Append("],\"expo\":[").Append(Expo(s)).Append("]}");
                }
            }
        }

        /// <summary>
        /// Without the two signature bytes at 640..641 the result is empty and the JSON holds
        /// "xmp":[]. Bit k of byte 643 marks profile k + 1 enabled. A profile whose tCK word at
        /// offset 5 is zero counts as empty. Example for k = 1: the block is at 768, the name at
        /// 670..685, the CRC covers 768..829 against the word at 830..831.
        /// </summary>
        private static string Xmp(byte[] s) {
            if (s[XMP_BASE] != 0x0C || s[XMP_BASE + 1] != 0x4A) return "";
            int enabled = s[XMP_BASE + 3];
            List<string> profiles = new List<string>();
            for (int k = 0; k < XMP_PROFILES; k++) {
                int at = XMP_BASE + XMP_HEADER + k * XMP_PROFILE;
                if (U16(s, at + 5) == 0) continue;
                string name = Ascii(s, XMP_BASE + XMP_NAME_AT + k * XMP_NAME_LEN, XMP_NAME_LEN);
                bool pcrc = Crc16(s, at, XMP_PROFILE - 2) == U16(s, at + XMP_PROFILE - 2);
                // Profiles that fail their CRC are left out, so crc_ok is true in every entry
                // written.
                if (!pcrc) continue;
                // The three voltage bytes are written raw, in this order within the block: vpp at
                // +0, vdd at +1, vddq at +2.
                profiles.Add("{\"n\":" + (k + 1) + ",\"name\":" + Quote(name) + ",\"enabled\":" + ((((enabled >> k) & 1) == 1) ? "true" : "false") +
                             ",\"crc_ok\":" + (pcrc ? "true" : "false") + ",\"vdd\":" + s[at + 1] + ",\"vddq\":" + s[at + 2] +
                             ",\"vpp\":" + s[at + 0] + Fields(s, at, XMP_FIELDS) + "}");
            }
            return String.Join(",", profiles.ToArray());
        }

        /// <summary>
        /// A missing four-byte signature at 832..835, or a block CRC mismatch, gives an empty list.
        /// One CRC covers both profiles, so one bad byte drops both. Bit k of byte 837 marks
        /// profile k + 1 enabled, and a profile with a zero tCK word at +4 is skipped. The voltage
        /// order differs from XMP: vdd at +0, vddq at +1, vpp at +2.
        /// </summary>
        private static string Expo(byte[] s) {
            if (s[EXPO_BASE] != 0x45 || s[EXPO_BASE + 1] != 0x58 || s[EXPO_BASE + 2] != 0x50 || s[EXPO_BASE + 3] != 0x4F) return "";
            int enabled = s[EXPO_BASE + 5];
            bool crcBlock = Crc16(s, EXPO_BASE, EXPO_BLOCK - 2) == U16(s, EXPO_BASE + EXPO_BLOCK - 2);
            if (!crcBlock) return "";
            List<string> profs = new List<string>();
            for (int k = 0; k < EXPO_PROFILES; k++) {
                int at = EXPO_BASE + EXPO_HEADER + k * EXPO_PROFILE;
                if (U16(s, at + 4) == 0) continue;
                profs.Add("{\"n\":" + (k + 1) + ",\"enabled\":" + ((((enabled >> k) & 1) == 1) ? "true" : "false") +
                          ",\"crc_ok\":" + (crcBlock ? "true" : "false") + ",\"vdd\":" + s[at + 0] + ",\"vddq\":" + s[at + 1] +
                          ",\"vpp\":" + s[at + 2] + Fields(s, at, EXPO_FIELDS) + "}");
            }
            return String.Join(",", profs.ToArray());
        }

        /// <summary>
        /// Each row adds a leading comma, which lets the result follow the vpp value directly.
        /// Example: tck at offset 5 of the block at 768 reads bytes 773 and 774.
        /// </summary>
        private static string Fields(byte[] s, int at, object[,] fields) {
            StringBuilder f = new StringBuilder();
            for (int i = 0; i < fields.GetLength(0); i++) f.Append(",\"").Append((string)fields[i, 0]).Append("\":").Append(U16(s, at + (int)fields[i, 1]));
            return f.ToString();
        }
        /// <summary>
        /// Little-endian: bytes 0x40, 0x01 give 0x0140 = 320.
        /// </summary>
        private static int U16(byte[] s, int at) { return s[at] | (s[at + 1] << 8); }
        private static string Ascii(byte[] s, int at, int len) {
            StringBuilder sb = new StringBuilder();
            // Reading stops at the first zero byte, and non-printable bytes become '?'. Trimming
            // drops the padding spaces, so "AB  " followed by zeros yields "AB".
            for (int i = 0; i < len; i++) { byte b = s[at + i]; if (b == 0) break; sb.Append(b >= 32 && b < 127 ? (char)b : '?'); }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// CRC-16 with polynomial 0x1021, start value 0, most significant bit first and no final
        /// XOR (the XMODEM form). The mask after each shift keeps the value within 16 bits.
        /// </summary>
        private static int Crc16(byte[] s, int at, int count) {
            int crc = 0;
            for (int i = 0; i < count; i++) {
                crc ^= s[at + i] << 8;
                for (int b = 0; b < 8; b++) crc = ((crc & 0x8000) != 0) ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc;
        }
        internal static string Quote(string v) {
            StringBuilder sb = new StringBuilder("\"");
            string t = v ?? "";
            for (int i = 0; i < t.Length; i++) {
                char c = t[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // Bluetooth watch for the AirPods: Apple manufacturer data (company 0x004C)
        // of record type 0x07 goes byte for byte as hex into airpods.json; the
        // decoding happens elsewhere.
        internal static class BleWatch {
            /// <summary>
            /// Gate guards Latest between the watcher's Received callback and the once-a-second
            /// writer in Run.
            /// </summary>
            static readonly object Gate = new object();
            /// <summary>
            /// Keyed by the payload hex, so a repeated identical payload just refreshes its entry,
            /// while a device whose payload changes gets a new entry each time.
            /// </summary>
            static readonly Dictionary<string, Seen> Latest = new Dictionary<string, Seen>();
            class Seen { public string Hex; public short Rssi; public DateTime At; public ulong Addr; }

            public static void Run(string here, string outPath, int seconds) {
                string target = outPath != null ? Path.Combine(Path.GetDirectoryName(outPath), "airpods.json") : null;
                Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher w;
                try {
                    w = new Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher();
                    w.ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active;
                    // The callback runs on a thread of the watcher. Its exceptions are swallowed
                    // so one malformed advert cannot end delivery.
                    w.Received += delegate(Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher sender,
                                           Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementReceivedEventArgs e) {
                        try {
                            foreach (Windows.Devices.Bluetooth.Advertisement.BluetoothLEManufacturerData md in e.Advertisement.ManufacturerData) {
                                if (md.CompanyId != 0x004C || md.Data == null || md.Data.Length < 4) continue;
                                byte[] b = new byte[md.Data.Length];
                                Windows.Storage.Streams.DataReader.FromBuffer(md.Data).ReadBytes(b);
                                if (b[0] != 0x07) continue;
                                string hex = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                                // The newest sighting replaces the old one, with fresh signal
                                // strength, time and address.
                                lock (Gate) { Latest[hex] = new Seen { Hex = hex, Rssi = e.RawSignalStrengthInDBm, At = DateTime.Now, Addr = e.BluetoothAddress }; }
                            }
                        } catch { }
                    };
                    w.Start();
                } catch (Exception ex) {
                    FpsAgent.Log(here, outPath, "BLE watcher not started (no Bluetooth?): " + ex.Message);
                    return;
                }
                DateTime started = DateTime.Now;
                // A zero duration would loop forever, but Main only calls this with a positive
                // one.
                while (seconds == 0 || (DateTime.Now - started).TotalSeconds < seconds) {
                    Thread.Sleep(1000);
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{\"t\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\",\"adverts\":[");
                    bool first = true;
                    lock (Gate) {
                        List<string> gone = new List<string>();
                        foreach (KeyValuePair<string, Seen> kv in Latest) {
                            TimeSpan age = DateTime.Now - kv.Value.At;
                            // Entries unseen for more than 20 s are left out of the file and
                            // removed after the loop, because changing the dictionary while
                            // enumerating it would throw.
                            if (age.TotalSeconds > 20) { gone.Add(kv.Key); continue; }
                            if (!first) sb.Append(',');
                            first = false;
                            sb.Append("{\"hex\":\"").Append(kv.Value.Hex).Append("\",\"rssi\":").Append(kv.Value.Rssi)
                              .Append(",\"addr\":\"").Append(kv.Value.Addr.ToString("x12"))
                              .Append("\",\"t\":\"").Append(kv.Value.At.ToString("yyyy-MM-dd HH:mm:ss")).Append("\"}");
                        }
                        foreach (string key in gone) Latest.Remove(key);
                    }
                    sb.Append("]}");
                    foreach (string path in Program.Targets(target, here, "airpods.json")) {
                        try {
                            // The file is written to a .tmp file first and then swapped in with
                            // Replace or Move, so a reader never sees half a file. The first path
                            // that works ends the loop, and any failure falls through to the next
                            // target.
                            string tmp = path + ".tmp";
                            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                            if (File.Exists(path)) File.Replace(tmp, path, null);
                            else File.Move(tmp, path);
                            break;
                        } catch { }
                    }
                }
                try { w.Stop(); } catch { }
            }
        }
        // Per-process traffic for the dashboard: a kernel network event session of
        // our own (ZaldeTix_net_<copy hash>) reports sent and received data and
        // retransmissions. net.json holds the per-second aggregation: per PID up and
        // down bytes, the endpoint which moved most of them, and the retransmission
        // count of that second.
        internal static class NetWatch {
            /// <summary>
            /// The GUID of the provider enabled in the session.
            /// </summary>
            static readonly Guid Provider = new Guid("7DD42A49-5329-4832-8DFD-43D979153A88");
            /// <summary>
            /// Win32 flag and control values used by Props and Run.
            /// </summary>
            const uint WNODE_FLAG_TRACED_GUID = 0x00020000, EVENT_TRACE_REAL_TIME_MODE = 0x00000100,
                PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000, EVENT_TRACE_CONTROL_STOP = 1,
                EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;
            /// <summary>
            /// PROPS_SIZE is the size of the properties struct that Props lays out. NAME_ROOM is
            /// the byte room left for each name behind it. ERROR_ALREADY_EXISTS is the StartTrace
            /// result when the session name is already taken.
            /// </summary>
            const int PROPS_SIZE = 120, NAME_ROOM = 2048, ERROR_ALREADY_EXISTS = 183;

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            static extern int StartTraceW(out ulong handle, string name, IntPtr props);
            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            static extern int ControlTraceW(ulong handle, string name, IntPtr props, uint code);
            [DllImport("advapi32.dll")]
            static extern int EnableTraceEx2(ulong handle, ref Guid provider, uint code, byte level,
                ulong any, ulong all, uint timeout, IntPtr p);
            /// <summary>
            /// Only OpenTraceW sets the last error, so the Marshal.GetLastWin32Error call right
            /// after it is meaningful.
            /// </summary>
            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILEW logfile);
            [DllImport("advapi32.dll")]
            static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
            [DllImport("advapi32.dll")]
            static extern int CloseTrace(ulong handle);

            [StructLayout(LayoutKind.Sequential)]
            struct EVENT_TRACE_HEADER {
                public ushort Size, FieldTypeFlags;
                public uint Version, ThreadId, ProcessId;
                public long TimeStamp;
                public Guid Guid;
                public uint KernelTime, UserTime;
            }
            [StructLayout(LayoutKind.Sequential)]
            struct EVENT_TRACE {
                public EVENT_TRACE_HEADER Header;
                public uint InstanceId, ParentInstanceId;
                public Guid ParentGuid;
                public IntPtr MofData;
                public uint MofLength, ClientContext;
            }
            /// <summary>
            /// Mirrors the native logfile struct that OpenTraceW reads. Because the event-record
            /// mode is set, the native side calls EventCallback with an EVENT_RECORD pointer, which
            /// OnEvent reads by fixed offsets instead of through the EVENT_TRACE fields.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct EVENT_TRACE_LOGFILEW {
                [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName, LoggerName;
                public long CurrentTime;
                public uint BuffersRead, ProcessTraceMode;
                public EVENT_TRACE CurrentEvent;
                public TRACE_LOGFILE_HEADER LogfileHeader;
                public IntPtr BufferCallback;
                public uint BufferSize, Filled, EventsLost;
                public IntPtr EventCallback;
                public uint IsKernelTrace;
                public IntPtr Context;
            }
            /// <summary>
            /// These two structs only fill out the layout of TRACE_LOGFILE_HEADER, so the fields
            /// after it land at their native offsets.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct SYSTEMTIME { public ushort Y, M, Dow, D, H, Mi, S, Ms; }
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct TIME_ZONE_INFORMATION {
                public int Bias;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string StandardName;
                public SYSTEMTIME StandardDate;
                public int StandardBias;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DaylightName;
                public SYSTEMTIME DaylightDate;
                public int DaylightBias;
            }
            [StructLayout(LayoutKind.Sequential)]
            struct TRACE_LOGFILE_HEADER {
                public uint BufferSize, Version, ProviderVersion, NumberOfProcessors;
                public long EndTime;
                public uint TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten;
                public Guid LogInstanceGuid;
                public IntPtr LoggerName, LogFileName;
                public TIME_ZONE_INFORMATION TimeZone;
                public long BootTime, PerfFreq, StartTime;
                public uint ReservedFlags, BuffersLost;
            }
            delegate void EventRecordCallback(IntPtr record);

            /// <summary>
            /// Gate guards Current and the Local set. Ids and Names are locked on themselves.
            /// Events and Parsed only ever grow through Interlocked, while Retx is taken and zeroed
            /// once a second by WriteLoop.
            /// </summary>
            static readonly object Gate = new object();
            /// <summary>
            /// Swapped for a fresh dictionary every second, so each net.json shows one second of
            /// traffic.
            /// </summary>
            static Dictionary<int, Agg> Current = new Dictionary<int, Agg>();
            static long Retx;
            static long Events;
            static long Parsed;
            static readonly Dictionary<int, long> Ids = new Dictionary<int, long>();
            static HashSet<string> Local = new HashSet<string>();
            static DateTime LocalAt = DateTime.MinValue;
            static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
            static DateTime NamesAt = DateTime.MinValue;

            /// <summary>
            /// Totals for one process in the current second, plus bytes per remote endpoint;
            /// WriteLoop picks the largest endpoint from these.
            /// </summary>
            class Agg {
                public long Up, Down;
                public Dictionary<string, long> Peers = new Dictionary<string, long>();
            }

            /// <summary>
            /// Allocates 120 + 2 × 2048 = 4216 bytes and zeroes them in 4-byte steps; 4216 divides
            /// by 4. The logger name is stored as UTF-16 with its terminator at offset 120, which
            /// leaves room for 1024 characters. The caller owns the memory and must free it with
            /// FreeHGlobal. A fresh buffer is used for each call because the trace calls write back
            /// into it.
            /// </summary>
            static IntPtr Props(string name) {
                int size = PROPS_SIZE + NAME_ROOM * 2;
                IntPtr p = Marshal.AllocHGlobal(size);
                for (int i = 0; i < size; i += 4) Marshal.WriteInt32(p, i, 0);
                Marshal.WriteInt32(p, 0, size);                 // Wnode.BufferSize
                Marshal.WriteInt32(p, 40, 1);                   // ClientContext = SystemTime
                Marshal.WriteInt32(p, 44, (int)WNODE_FLAG_TRACED_GUID);
                Marshal.WriteInt32(p, 48, 64);                  // BufferSize in KB
                Marshal.WriteInt32(p, 52, 8);                   // MinimumBuffers
                Marshal.WriteInt32(p, 56, 64);                  // MaximumBuffers
                Marshal.WriteInt32(p, 64, (int)EVENT_TRACE_REAL_TIME_MODE);
                Marshal.WriteInt32(p, 68, 1);                   // FlushTimer: drain the ring every second
                Marshal.WriteInt32(p, 112, PROPS_SIZE + NAME_ROOM); // LogFileNameOffset, never logged to
                Marshal.WriteInt32(p, 116, PROPS_SIZE);         // LoggerNameOffset, right behind the struct
                byte[] bytes = Encoding.Unicode.GetBytes(name + "\0");
                Marshal.Copy(bytes, 0, new IntPtr(p.ToInt64() + PROPS_SIZE), bytes.Length);
                return p;
            }

            // Runs the session; with seconds == 0 it restarts it whenever it ends.
            public static void Run(string here, string outPath, int seconds) {
                string target = outPath != null ? Path.Combine(Path.GetDirectoryName(outPath), "net.json") : null;
                // Same per-copy hash as the mutex name in Main, so two copies in different folders
                // use separate sessions.
                string session = "ZaldeTix_net_" + (here.ToLowerInvariant().GetHashCode() & 0x7fffffff).ToString("x", CultureInfo.InvariantCulture);
                DateTime started = DateTime.Now;
                int streak = 0;
                while (seconds == 0 || (DateTime.Now - started).TotalSeconds < seconds) {
                    ulong handle = 0, trace = ulong.MaxValue;
                    IntPtr props = Props(session);
                    try {
                        ControlTraceW(0, session, props, EVENT_TRACE_CONTROL_STOP); // recover an orphan I may own
                        Marshal.FreeHGlobal(props);
                        props = Props(session);
                        int rc = StartTraceW(out handle, session, props);
                        if (rc == ERROR_ALREADY_EXISTS) { // still there: stop it and try once more
                            ControlTraceW(0, session, props, EVENT_TRACE_CONTROL_STOP);
                            Marshal.FreeHGlobal(props);
                            props = Props(session);
                            rc = StartTraceW(out handle, session, props);
                        }
                        if (rc != 0) throw new Exception("StartTrace " + rc);
                        Guid prov = Provider;
                        // Level 5 with every MatchAnyKeyword bit set, no MatchAll bits and a
                        // timeout of 0, so the enable call does not wait.
                        rc = EnableTraceEx2(handle, ref prov, EVENT_CONTROL_CODE_ENABLE_PROVIDER, 5, ulong.MaxValue, 0, 0, IntPtr.Zero);
                        if (rc != 0) throw new Exception("EnableTraceEx2 " + rc);

                        Keep = OnEvent;
                        EVENT_TRACE_LOGFILEW log = new EVENT_TRACE_LOGFILEW {
                            LoggerName = session,
                            ProcessTraceMode = PROCESS_TRACE_MODE_EVENT_RECORD | EVENT_TRACE_REAL_TIME_MODE,
                            EventCallback = Marshal.GetFunctionPointerForDelegate(Keep)
                        };
                        // trace starts as ulong.MaxValue, the value OpenTraceW returns on failure
                        // in a 64-bit process, so the finally block skips CloseTrace when nothing
                        // was opened.
                        trace = OpenTraceW(ref log);
                        int openError = Marshal.GetLastWin32Error();
                        // streak is zero only on the first pass, so this line is logged once per
                        // Run.
                        if (streak == 0) FpsAgent.Log(here, outPath, "net watcher: session up, logfile struct " +
                            Marshal.SizeOf(typeof(EVENT_TRACE_LOGFILEW)) + " bytes, trace handle " + trace.ToString("x", CultureInfo.InvariantCulture));
                        if (trace == ulong.MaxValue) throw new Exception("OpenTrace " + openError
                            + " (logfile struct " + Marshal.SizeOf(typeof(EVENT_TRACE_LOGFILEW)) + " bytes)");

                        DateTime stopAt = seconds == 0 ? DateTime.MaxValue : started.AddSeconds(seconds);
                        // A background thread, so it never keeps the process alive. It stops at
                        // stopAt, which for an endless run is never.
                        new Thread(() => WriteLoop(here, outPath, target, stopAt)) { IsBackground = true }.Start();
                        if (seconds > 0) new Thread(() => {
                            // Stopping the session ends ProcessTrace below.
                            Thread.Sleep(seconds * 1000);
                            IntPtr stop = Props(session);
                            ControlTraceW(0, session, stop, EVENT_TRACE_CONTROL_STOP);
                            Marshal.FreeHGlobal(stop);
                        }) { IsBackground = true }.Start();
                        // OnEvent is called on this thread for each event until the session is
                        // stopped.
                        rc = ProcessTrace(new ulong[] { trace }, 1, IntPtr.Zero, IntPtr.Zero); // blocks until stopped
                        if (seconds > 0) return;
                        FpsAgent.Log(here, outPath, "net: ProcessTrace ended (" + rc + ") - restarting");
                    } catch (Exception ex) {
                        FpsAgent.Log(here, outPath, "net watcher: " + ex.Message);
                        if (seconds > 0) return;
                    } finally {
                        // Stopping the session again here ensures none is left running after Run
                        // returns or before the next pass.
                        if (trace != ulong.MaxValue) { try { CloseTrace(trace); } catch { } }
                        Marshal.FreeHGlobal(props);
                        props = Props(session);
                        try { ControlTraceW(0, session, props, EVENT_TRACE_CONTROL_STOP); } catch { }
                        Marshal.FreeHGlobal(props);
                    }
                    // streak grows on every pass, success or failure. Passes 1 to 6 wait 15 s, and
                    // from pass 7 on (7 > 6) the wait is 300 s.
                    Thread.Sleep(++streak > 6 ? 300000 : 15000); // retry every 15 s, every 5 min after six tries
                }
            }

            static bool IsLocal(string ip) {
                if ((DateTime.Now - LocalAt).TotalSeconds > 60) {
                    HashSet<string> set = new HashSet<string>();
                    try {
                        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                            foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
                                set.Add(a.Address.ToString());
                    } catch { }
                    set.Add("127.0.0.1"); set.Add("::1"); set.Add("0.0.0.0");
                    lock (Gate) { Local = set; LocalAt = DateTime.Now; }
                }
                lock (Gate) { return Local.Contains(ip); }
            }
            /// <summary>
            /// The four bytes are in network order and printed in dotted decimal.
            /// </summary>
            static string Ip4(IntPtr data, int off) { return Marshal.ReadByte(data, off) + "." + Marshal.ReadByte(data, off + 1) + "." + Marshal.ReadByte(data, off + 2) + "." + Marshal.ReadByte(data, off + 3); }
            static string Ip6(IntPtr data, int off) { byte[] b = new byte[16]; Marshal.Copy(new IntPtr(data.ToInt64() + off), b, 0, 16); return new IPAddress(b).ToString(); }
            /// <summary>
            /// Big-endian: bytes 0x01, 0xBB give 443.
            /// </summary>
            static int Port(IntPtr data, int off) { return (Marshal.ReadByte(data, off) << 8) | Marshal.ReadByte(data, off + 1); }
            /// <summary>
            /// Offset 40 is the event id in the EVENT_RECORD header, 86 the user-data length and 96
            /// the user-data pointer; these are the 64-bit record offsets. Each id is counted in
            /// Ids, including ids that are then ignored. Ids 14 and 30 only bump Retx, and ids
            /// outside the send and receive sets end there.
            /// </summary>
            static void OnEvent(IntPtr rec) {
                try {
                    int id = (ushort)Marshal.ReadInt16(rec, 40);
                    Interlocked.Increment(ref Events);
                    lock (Ids) { long c; Ids.TryGetValue(id, out c); Ids[id] = c + 1; }
                    bool send = (id == 10 || id == 26 || id == 42 || id == 58);
                    bool recv = (id == 11 || id == 27 || id == 43 || id == 59);
                    if (!send && !recv) { if (id == 14 || id == 30) Interlocked.Increment(ref Retx); return; }
                    int len = (ushort)Marshal.ReadInt16(rec, 86);
                    IntPtr data = Marshal.ReadIntPtr(rec, 96);
                    // Ids from 26 up, except 42 and 43, take the IPv6 layout.
                    bool v6 = id >= 26 && id != 42 && id != 43;
                    // Minimum payload sizes: IPv4 needs pid and size (0..7), two addresses (8..15)
                    // and two ports (16..19), 20 bytes in all. IPv6 uses addresses at 8..23 and
                    // 24..39 and ports at 40 and 42, so 44 bytes.
                    if (len < (v6 ? 44 : 20)) return;
                    int pid = Marshal.ReadInt32(data, 0);
                    long size = (uint)Marshal.ReadInt32(data, 4);
                    string from = v6 ? Ip6(data, 8) : Ip4(data, 8);
                    string to = v6 ? Ip6(data, 24) : Ip4(data, 12);
                    int fromPort = Port(data, v6 ? 40 : 16), toPort = Port(data, v6 ? 42 : 18);
                    bool fromLocal = IsLocal(from), toLocal = IsLocal(to);
                    if (fromLocal && toLocal) return;                 // local-only traffic stays off the chart
                    // The remote side is the peer when traffic goes from local to remote; in every
                    // other case the source endpoint is used.
                    string peer = fromLocal && !toLocal ? to + ":" + toPort : from + ":" + fromPort;
                    Interlocked.Increment(ref Parsed);
                    lock (Gate) {
                        Agg a;
                        if (!Current.TryGetValue(pid, out a)) { a = new Agg(); Current[pid] = a; }
                        if (send) a.Up += size; else a.Down += size;
                        long p; a.Peers.TryGetValue(peer, out p); a.Peers[peer] = p + size;
                    }
                } catch { }
            }
            /// <summary>
            /// The whole cache is cleared every 30 s, so a reused PID picks up its new name within
            /// that time. The process lookup runs outside the lock. PIDs 4 and 0 get fixed names,
            /// and a process that has already exited is shown as "pid N".
            /// </summary>
            static string NameOf(int pid) {
                lock (Names) {
                    if ((DateTime.Now - NamesAt).TotalSeconds > 30) { Names.Clear(); NamesAt = DateTime.Now; } // recycled PIDs
                    string n;
                    if (Names.TryGetValue(pid, out n)) return n;
                }
                string name;
                if (pid == 4) name = "System";
                else if (pid == 0) name = "Idle";
                else { try { name = Process.GetProcessById(pid).ProcessName + ".exe"; } catch { name = "pid " + pid; } }
                lock (Names) Names[pid] = name;
                return name;
            }
            /// <summary>
            /// Each second the current totals and the Retx count are taken under Gate and replaced
            /// with empty ones. Rows are sorted by total bytes, largest first. The up and down
            /// totals cover every process, while only the first 30 rows are listed. The events,
            /// parsed and ids counters add up over the whole run.
            /// </summary>
            static void WriteLoop(string here, string outPath, string target, DateTime stopAt) {
                while (DateTime.Now < stopAt) {
                    Thread.Sleep(1000);
                    Dictionary<int, Agg> seen;
                    long retx;
                    lock (Gate) { seen = Current; Current = new Dictionary<int, Agg>(); retx = Interlocked.Exchange(ref Retx, 0); }
                    List<KeyValuePair<int, Agg>> rows = new List<KeyValuePair<int, Agg>>(seen);
                    rows.Sort(delegate(KeyValuePair<int, Agg> x, KeyValuePair<int, Agg> y) { return (y.Value.Up + y.Value.Down).CompareTo(x.Value.Up + x.Value.Down); });
                    long up = 0, down = 0;
                    foreach (KeyValuePair<int, Agg> r in rows) { up += r.Value.Up; down += r.Value.Down; }
                    StringBuilder sb = new StringBuilder();
                    string ids; lock (Ids) { List<string> parts = new List<string>(); foreach (KeyValuePair<int, long> kv in Ids) parts.Add("\"" + kv.Key + "\":" + kv.Value); ids = string.Join(",", parts.ToArray()); }
                    sb.Append("{\"t\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\",\"up\":").Append(up).Append(",\"down\":").Append(down).Append(",\"retx\":").Append(retx).Append(",\"events\":").Append(Interlocked.Read(ref Events)).Append(",\"parsed\":").Append(Interlocked.Read(ref Parsed)).Append(",\"ids\":{").Append(ids).Append("},\"procs\":[");
                    int n = 0;
                    foreach (KeyValuePair<int, Agg> r in rows) {
                        // n is raised before the test, so the 31st row breaks out and n > 1 places
                        // the commas.
                        if (n++ >= 30) break; // top 30 processes: enough for the chart, small JSON
                        string peer = "";
                        long bestB = -1;
                        // The strict > keeps the first of several equally large peers. Every
                        // recorded byte also adds to a peer, so bestB is only -1 for an empty peer
                        // list, and is then written as 0.
                        foreach (KeyValuePair<string, long> p in r.Value.Peers) if (p.Value > bestB) { bestB = p.Value; peer = p.Key; }
                        if (n > 1) sb.Append(',');
                        sb.Append("{\"pid\":").Append(r.Key).Append(",\"name\":").Append(Quote(NameOf(r.Key))).Append(",\"up\":").Append(r.Value.Up).Append(",\"down\":").Append(r.Value.Down).Append(",\"peer\":").Append(Quote(peer)).Append(",\"peer_bytes\":").Append(bestB < 0 ? 0 : bestB).Append('}');
                    }
                    sb.Append("]}");
                    foreach (string path in Targets(target, here, "net.json")) {
                        try { string tmp = path + ".tmp"; File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                              if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); break; } catch { }
                    }
                }
            }
            static EventRecordCallback Keep; // the delegate must not be collected while the session is up
        }

        // Watchdog for this copy's LibreHardwareMonitor: restarts it when it is not
        // running at all, or when a fan chip reports 0 RPM on every fan while every
        // control of that chip sits at 100 %.
        internal static class LhmWatch {
            /// <summary>
            /// Captures the chip part of a sensor id: "/lpc/chip/0/fan/1" gives the key "chip/0",
            /// so all fans and controls of one chip land in one bucket.
            /// </summary>
            static readonly Regex ChipRe = new Regex("^/lpc/([^/]+/\\d+)/");
            /// <summary>
            /// Takes the first number in a value text, with a dot or comma as decimal mark: "37.5
            /// %" gives 37.5 and "0 RPM" gives 0.
            /// </summary>
            static readonly Regex NumRe = new Regex("-?\\d+(?:[.,]\\d+)?");
            /// <summary>
            /// Node texts that name a sensor group rather than a piece of hardware, so Walk does
            /// not take them as the hardware name.
            /// </summary>
            static readonly string[] SensorGroups = {
                "Fans", "Controls", "Temperatures", "Voltages", "Clocks", "Load", "Powers", "Currents", "Data", "Factors",
                "Levels", "Throughput", "Timings", "Frequencies", "Energy", "Noise", "Humidity", "Flows", "Conductivity"
            };

            /// <summary>
            /// Polls every 30 s without end; a pause from FpsAgent clears the strikes. strikes
            /// counts consecutive polls with a problem. A monitor that is down is restarted after
            /// one strike if the last restart is at least 1 min old. A lost chip needs two polls in
            /// a row (about 60 s) and at least 10 min since the last restart. Exceptions are logged
            /// and polling goes on.
            /// </summary>
            public static void Run(string here, string outPath) {
                int strikes = 0;
                DateTime lastRestart = DateTime.MinValue;
                while (true) {
                    Thread.Sleep(30000);
                    if (FpsAgent.LhmPaused) { strikes = 0; continue; }
                    try {
                        string lost = LostChip();
                        // A monitor counts as down only if no process of that name runs at all, in
                        // any folder. This is tested only when LostChip found nothing, which
                        // includes the case where the fetch failed.
                        bool down = lost == null && !LhmAnswersPublic() && Process.GetProcessesByName("LibreHardwareMonitor").Length == 0;
                        if (down) lost = "LibreHardwareMonitor (not running)";
                        strikes = lost != null ? strikes + 1 : 0;
                        if ((down && strikes >= 1 && (DateTime.Now - lastRestart).TotalMinutes >= 1) ||
                            (strikes >= 2 && (DateTime.Now - lastRestart).TotalMinutes >= 10)) {
                            lastRestart = DateTime.Now;
                            strikes = 0;
                            FpsAgent.Log(here, outPath, "LibreHardwareMonitor lost " + lost + " (fans 0 RPM, controls 100 %) - restarting it");
                            Restart(here);
                        }
                    } catch (Exception ex) { FpsAgent.Log(here, outPath, "lhm watch: " + ex.Message); }
                }
            }

            // Name of the hardware whose fan chip looks lost, or null.
            static string LostChip() {
                // A failed fetch returns null, so a silent monitor never counts as a lost chip.
                // Otherwise the chip lists from Walk are checked, and the first chip in dictionary
                // order with at least one fan and one control, every fan at 0 and every control at
                // 99.5 or more, is reported. Example: fans [0, 0] with controls [100, 99.6]
                // qualifies; controls [100, 60] does not.
                string json;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://localhost:8085/data.json");
                req.Timeout = 5000;
                try {
                    using (WebResponse r = req.GetResponse())
                    using (StreamReader reader = new StreamReader(r.GetResponseStream())) json = reader.ReadToEnd();
                } catch { return null; }
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> root = js.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return null;
                Dictionary<string, List<double>[]> chips = new Dictionary<string, List<double>[]>();
                Dictionary<string, string> names = new Dictionary<string, string>();
                Walk(root, "", chips, names);
                foreach (KeyValuePair<string, List<double>[]> kv in chips) {
                    List<double> fans = kv.Value[0], controls = kv.Value[1];
                    if (fans.Count > 0 && controls.Count > 0 && fans.TrueForAll(v => v == 0) && controls.TrueForAll(v => v >= 99.5))
                        return names[kv.Key];
                }
                return null;
            }

            /// <summary>
            /// Walks the deserialized tree, in which JavaScriptSerializer gives objects as
            /// dictionaries and arrays as object[]. hw carries the text of the nearest ancestor
            /// that has text but no id, no type and is not a group heading. A chip's name is fixed
            /// the first time the chip is seen. A value with no parsable number adds nothing to the
            /// lists.
            /// </summary>
            static void Walk(Dictionary<string, object> node, string hw, Dictionary<string, List<double>[]> chips, Dictionary<string, string> names) {
                object o;
                string id = node.TryGetValue("SensorId", out o) ? o as string : null;
                string type = node.TryGetValue("Type", out o) ? o as string : null;
                string text = node.TryGetValue("Text", out o) ? o as string : null;
                if (!string.IsNullOrEmpty(id) && (type == "Fan" || type == "Control")) {
                    Match chip = ChipRe.Match(id);
                    if (chip.Success) {
                        string key = chip.Groups[1].Value;
                        List<double>[] lists;
                        if (!chips.TryGetValue(key, out lists)) {
                            lists = new List<double>[] { new List<double>(), new List<double>() };
                            chips[key] = lists;
                            names[key] = hw;
                        }
                        Match num = NumRe.Match((node.TryGetValue("Value", out o) ? o as string : null) ?? "");
                        double v;
                        if (num.Success && double.TryParse(num.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                            lists[type == "Fan" ? 0 : 1].Add(v);
                    }
                }
                bool group = Array.IndexOf(SensorGroups, text) >= 0;
                string under = string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(text) && string.IsNullOrEmpty(type) && !group ? text : hw;
                if (node.TryGetValue("Children", out o)) {
                    object[] children = o as object[];
                    if (children != null) {
                        foreach (object child in children) {
                            Dictionary<string, object> c = child as Dictionary<string, object>;
                            if (c != null) Walk(c, under, chips, names);
                        }
                    }
                }
            }

            /// <summary>
            /// Only processes whose exe lies in this copy's folder are killed, each given 5 s to
            /// exit. A process whose module cannot be read is left alone here. After 3 s StartLhm
            /// runs, and it still declines to start while a monitor answers or this copy's process
            /// is seen.
            /// </summary>
            static void Restart(string here) {
                foreach (Process p in Process.GetProcessesByName("LibreHardwareMonitor")) {
                    try {
                        if (p.MainModule.FileName.StartsWith(here.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                            p.Kill();
                            p.WaitForExit(5000);
                        }
                    } catch { }
                }
                Thread.Sleep(3000);
                StartLhmPublic(here);
            }
        }
    }
}
