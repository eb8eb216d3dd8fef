using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The monitor's port 8085 and its window are shared, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldeTix.Tests
{
    // Runs the programs of the built copy folder with mono, each test in a folder of its own, and
    // ends every process that the test or the programs it ran started.
    public abstract class Copy : IDisposable
    {
        public static readonly string CopyDir = FindCopy();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "zaldetix-" + Guid.NewGuid().ToString("N"));
        protected readonly string NeoMonitor;
        private readonly List<Process> started = new List<Process>();

        protected Copy()
        {
            NeoMonitor = Path.Combine(Dir, "data", "NeoMonitor");
            Directory.CreateDirectory(NeoMonitor);
        }

        private static string FindCopy()
        {
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d.TrimEnd('/')))
                if (File.Exists(Path.Combine(d, "copy", "ZaldeTix.exe"))) return Path.Combine(d, "copy") + "/";
            throw new InvalidOperationException("no built copy folder");
        }

        protected string Out(string name) { return Path.Combine(Dir, name); }

        // Starts "mono exe args" with the stand-ins' variables given as NAME=value only.
        protected Process Start(string exe, string args, params string[] env)
        {
            var psi = new ProcessStartInfo("mono", "\"" + (Path.IsPathRooted(exe) ? exe : CopyDir + exe) + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir
            };
            foreach (string v in new[] { "PAWNIO_SPD_DIR", "LHM_DATA_JSON", "BLE_ADVERTS", "ETW_EVENTS", "PRESENTMON_CSV" })
                psi.EnvironmentVariables.Remove(v);
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
            foreach (string e in env) psi.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            var output = new StringBuilder();
            Process p = Process.Start(psi);
            // Read on threads of their own: a monitor that the agent starts keeps its pipes open.
            Readers[p] = new[] { p.StandardOutput, p.StandardError }.Select(r => new Thread(() =>
            {
                string line;
                while ((line = r.ReadLine()) != null) lock (output) output.AppendLine(line);
            }) { IsBackground = true }).ToArray();
            foreach (Thread t in Readers[p]) t.Start();
            Outputs[p] = output;
            started.Add(p);
            return p;
        }

        private readonly Dictionary<Process, Thread[]> Readers = new Dictionary<Process, Thread[]>();
        protected readonly Dictionary<Process, StringBuilder> Outputs = new Dictionary<Process, StringBuilder>();
        protected string Output(Process p) { lock (Outputs[p]) return Outputs[p].ToString(); }

        protected int Exit(Process p, int seconds)
        {
            Assert.True(p.WaitForExit(seconds * 1000), "still running: " + p.StartInfo.Arguments);
            foreach (Thread t in Readers[p]) t.Join(3000);
            return p.ExitCode;
        }

        protected static bool Until(Func<bool> done, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (done()) return true;
            return done();
        }

        protected static string Read(string path)
        {
            try { return File.ReadAllText(path); } catch { return ""; }
        }

        protected static bool MonitorAnswers()
        {
            try { using (var w = new WebClient()) return w.DownloadString("http://localhost:8085/data.json").Contains("Text"); }
            catch { return false; }
        }

        // Under Xvfb a WinForms window now and then fails to open the display; the monitor then exits.
        protected bool DisplayFailed()
        {
            string log = Path.Combine(NeoMonitor, "lhm_errors.log");
            if (!Read(log).Contains("WindowsFormsSynchronizationContext")) return false;
            File.Delete(log);
            return true;
        }

        // Starts the monitor host and waits for its window and :8085, once more if the display failed.
        protected Process StartMonitor(params string[] env)
        {
            Func<bool> up = () => MonitorAnswers() && Read(Path.Combine(NeoMonitor, "lhm_groups.log")).Contains("ready: LibreHardwareMonitor.Hardware.Computer");
            Process host = Start("LibreHardwareMonitor.exe", "", env);
            Until(() => host.HasExited || up(), 30);
            if (host.HasExited && DisplayFailed()) host = Start("LibreHardwareMonitor.exe", "", env);
            Assert.True(Until(up, 30),
                "monitor window and :8085: " + Output(host) + Read(Path.Combine(NeoMonitor, "lhm_errors.log")));
            return host;
        }

        protected static Dictionary<string, object> Json(string text)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        }

        protected static Dictionary<string, object> At(object list, int i) { return (Dictionary<string, object>)((object[])list)[i]; }

        protected void Write(string name, string text) { File.WriteAllText(Out(name), text); }

        protected void StopAll()
        {
            foreach (Process p in started) { try { if (!p.HasExited) p.Kill(); } catch { } }
            // Monitors and PresentMon started by the agent run from the copy folder.
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                string cmd = Read(Path.Combine(proc, "cmdline"));
                if (cmd.Contains(CopyDir) || cmd.Contains(Dir)) { try { Process.GetProcessById(pid).Kill(); } catch { } }
            }
            Until(() => !MonitorAnswers(), 10);
        }

        public void Dispose()
        {
            StopAll();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
