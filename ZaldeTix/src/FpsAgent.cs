using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZaldeTix {
    // The long-running part of --fps: PresentMon's frame times become fps.json once a second,
    // while the monitor watchdog and the Bluetooth and network watchers run beside it.
    internal static class FpsAgent {
        // Read by the monitor watchdog; nothing in the agent sets it.
        public static bool LhmPaused;

        static readonly object LogGate = new object();

        // Appends to agent.log beside outPath, else to the first place of Program.Targets that
        // takes it.
        public static void Log(string here, string outPath, string text) {
            string beside = outPath != null ? Path.Combine(Path.GetDirectoryName(outPath), "agent.log") : null;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine;
            lock (LogGate) {
                foreach (string path in Program.Targets(beside, here, "agent.log")) {
                    try { File.AppendAllText(path, line, new UTF8Encoding(false)); break; } catch { }
                }
            }
        }

        class Agg { public string Name; public long Frames; public double Ms; }

        // Never returns: PresentMon is started again 15 s after it ends or fails to start.
        public static void Run(string here, string fpsPath) {
            new Thread(() => Program.LhmWatch.Run(here, fpsPath)) { IsBackground = true }.Start();
            new Thread(() => Program.BleWatch.Run(here, fpsPath, 0)) { IsBackground = true }.Start();
            new Thread(() => Program.NetWatch.Run(here, fpsPath, 0)) { IsBackground = true }.Start();
            string pm = Path.Combine(here, "PresentMon.exe");
            while (true) {
                Dictionary<int, Agg> current = new Dictionary<int, Agg>();
                object gate = new object();
                Process p = null;
                try {
                    p = StartPresentMon(pm, here);
                    Log(here, fpsPath, "PresentMon started, pid " + p.Id.ToString(CultureInfo.InvariantCulture));
                    // The reader adds to the current second; this thread swaps it out once a
                    // second and writes it, so a second with no presents writes no processes.
                    Thread reader = new Thread(() => Read(p, current, gate)) { IsBackground = true };
                    reader.Start();
                    while (reader.IsAlive) {
                        Thread.Sleep(1000);
                        Dictionary<int, Agg> second;
                        lock (gate) { second = new Dictionary<int, Agg>(current); current.Clear(); }
                        WriteFps(here, fpsPath, second);
                    }
                    p.WaitForExit(5000);
                    Log(here, fpsPath, "PresentMon ended (" + (p.HasExited ? p.ExitCode.ToString(CultureInfo.InvariantCulture) : "?") + ") - restarting in 15 s");
                } catch (Exception ex) {
                    Log(here, fpsPath, "PresentMon not started: " + ex.Message + " - retrying in 15 s");
                } finally {
                    if (p != null) { try { if (!p.HasExited) p.Kill(); } catch { } p.Dispose(); }
                }
                Thread.Sleep(15000);
            }
        }

        // Runs PresentMon at pm for 10 s and prints what it saw: 0 when frames were read, 1 when
        // none were, 2 when it could not be started.
        public static int SelfTest(string pm) {
            string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            Process p;
            try { p = StartPresentMon(pm, here); }
            catch (Exception ex) { Console.WriteLine("cannot start " + pm + ": " + ex.Message); return 2; }
            Dictionary<int, Agg> seen = new Dictionary<int, Agg>();
            object gate = new object();
            new Thread(() => Read(p, seen, gate)) { IsBackground = true }.Start();
            Thread.Sleep(10000);
            try { if (!p.HasExited) p.Kill(); } catch { }
            long frames = 0;
            lock (gate) {
                foreach (KeyValuePair<int, Agg> kv in seen) {
                    frames += kv.Value.Frames;
                    Console.WriteLine(kv.Value.Name + " pid " + kv.Key + ": " + kv.Value.Frames + " frames, " + Fps(kv.Value) + " fps");
                }
            }
            return frames > 0 ? 0 : 1;
        }

        static Process StartPresentMon(string pm, string here) {
            // The session name carries the copy hash, made as the mutex and the net session make
            // theirs, so copies in different folders don't stop each other's session.
            string session = "ZaldeTix_pm_" + (here.ToLowerInvariant().GetHashCode() & 0x7fffffff).ToString("x", CultureInfo.InvariantCulture);
            ProcessStartInfo psi = new ProcessStartInfo(pm, "--output_stdout --stop_existing_session --session_name " + session) {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
            };
            return Process.Start(psi);
        }

        // Reads PresentMon's CSV until its output ends. Columns are found by the header's names;
        // lines before the header and lines that don't parse are skipped.
        static void Read(Process p, Dictionary<int, Agg> into, object gate) {
            int app = -1, pid = -1, ms = -1;
            string line;
            try {
                while ((line = p.StandardOutput.ReadLine()) != null) {
                    string[] f = line.Split(',');
                    if (app < 0 || pid < 0 || ms < 0) {
                        app = Array.IndexOf(f, "Application"); pid = Array.IndexOf(f, "ProcessID"); ms = Array.IndexOf(f, "MsBetweenPresents");
                        continue;
                    }
                    int id;
                    double between;
                    if (f.Length <= Math.Max(app, Math.Max(pid, ms)) || !int.TryParse(f[pid], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ||
                        !double.TryParse(f[ms], NumberStyles.Float, CultureInfo.InvariantCulture, out between)) continue;
                    lock (gate) {
                        Agg a;
                        if (!into.TryGetValue(id, out a)) { a = new Agg { Name = f[app] }; into[id] = a; }
                        a.Frames++;
                        a.Ms += between;
                    }
                }
            } catch { }
        }

        // frames × 1000 / the sum of their frame times.
        static string Fps(Agg a) {
            return (a.Ms > 0 ? Math.Round(a.Frames * 1000.0 / a.Ms, 1) : 0).ToString(CultureInfo.InvariantCulture);
        }

        static void WriteFps(string here, string fpsPath, Dictionary<int, Agg> second) {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"t\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\",\"procs\":[");
            int n = 0;
            foreach (KeyValuePair<int, Agg> kv in second) {
                if (n++ > 0) sb.Append(',');
                sb.Append("{\"pid\":").Append(kv.Key).Append(",\"name\":").Append(Program.Quote(kv.Value.Name))
                  .Append(",\"frames\":").Append(kv.Value.Frames).Append(",\"fps\":").Append(Fps(kv.Value)).Append('}');
            }
            sb.Append("]}");
            // Written as net.json is: to .tmp, then replacing the file, so readers never see half
            // of it.
            foreach (string path in Program.Targets(fpsPath, here, "fps.json")) {
                try { string tmp = path + ".tmp"; File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); break; } catch { }
            }
        }
    }
}
