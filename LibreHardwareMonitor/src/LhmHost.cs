/*
 * Runs the LibreHardwareMonitor core executable inside this process by loading its assembly and
 * invoking its entry point, while a background thread switches its hardware groups on or off from
 * a text file. Main installs exception logging, checks that the core sits beside this assembly,
 * starts the Groups thread, then blocks in the core's entry point. Groups polls once a second,
 * finds the core's main form, takes its Computer-typed field by reflection, and reapplies the
 * group list whenever the file's text changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Hosts LibreHardwareMonitor in this process and drives its hardware groups.
//
// Hardware groups are driven entirely through LHM's own visibility properties. The Computer
// object is found through the reflection of a live instance, but nothing here assigns one of
// its collections - disabling a group only flips the group's own visibility flag.
internal static class LhmHost
{
    /// <summary>
    /// Callback for EnumWindows; returning false stops the enumeration.
    /// </summary>
    private delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc f, IntPtr l);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

    /// <summary>
    /// Shared count of Log calls across threads; from the 51st call on, nothing more is written
    /// during this run.
    /// </summary>
    private static int logged;

    private static void Log(string where, Exception e)
    {
        try
        {
            // Interlocked because Log can be reached from the UI thread and from other threads at
            // the same time.
            if (Interlocked.Increment(ref logged) > 50) return;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeoMonitor");
            Directory.CreateDirectory(dir);
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + where + ": " +
                (e == null ? "?" : e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace) +
                Environment.NewLine;
            File.AppendAllText(Path.Combine(dir, "lhm_errors.log"), line);
        }
        catch { }
    }

    /// <summary>
    /// Has no cap and does not create the folder; any write failure is swallowed.
    /// </summary>
    private static void GroupsLog(string text)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NeoMonitor");
            File.AppendAllText(Path.Combine(dir, "lhm_groups.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
        }
        catch { }
    }

    // ---------- Hardware groups ----------

    // LHM's visibility properties, paired with the names used in Neo Monitor's config.
    private static readonly string[][] GroupProps = new string[][]
    {
        new[] { "mainboard", "IsMotherboardEnabled" },
        new[] { "ram", "IsMemoryEnabled" },
        new[] { "storage", "IsStorageEnabled" },
        new[] { "controller", "IsControllerEnabled" },
        new[] { "network", "IsNetworkEnabled" }
    };

    /// <summary>
    /// Fallback used when Application.OpenForms is empty: finds a top-level window owned by this
    /// process whose title is exactly "Libre Hardware Monitor" and maps its handle to a WinForms
    /// Form, or returns null.
    /// </summary>
    private static Form MainWindow()
    {
        uint me = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        Form found = null;

        EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            if (pid != me) return true;

            StringBuilder title = new StringBuilder(64);
            GetWindowText(h, title, 64);
            if (title.ToString() != "Libre Hardware Monitor") return true;

            found = Control.FromHandle(h) as Form;
            // Keeps enumerating while the handle is not a managed Form and stops at the first one
            // that is.
            return found == null;
        }, IntPtr.Zero);

        return found;
    }

    private static void Groups()
    {
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NeoMonitor", "lhm_groups.txt");

        Form mw = null;
        object comp = null;
        // Each group's first observed value, recorded once, so a group that started disabled stays
        // disabled even after it leaves the list.
        var original = new Dictionary<string, bool>();
        string last = "";

        while (true)
        {
            Thread.Sleep(1000);
            try
            {
                if (comp == null)
                {
                    // When forms are open, the first one is taken as the main window.
                    mw = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : MainWindow();
                    if (mw == null) continue;

                    foreach (FieldInfo f in mw.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Matched on the short type name only, and the first such field wins.
                        if (f.FieldType.Name != "Computer") continue;
                        comp = f.GetValue(mw);
                        break;
                    }
                    // A form without a Computer field waits five more seconds, and the form is
                    // looked up again on the next pass.
                    if (comp == null) { Thread.Sleep(5000); continue; }
                    GroupsLog("ready: " + comp.GetType().FullName);
                }

                string wanted = "";
                try { if (File.Exists(path)) wanted = File.ReadAllText(path).Trim().ToLowerInvariant(); } catch { continue; }
                // Acts only when the file's text changes; a file that cannot be read is left for the
                // next tick, and a missing or empty file reads as "",
                // which matches the starting value, so nothing is touched until names appear.
                if (wanted == last) continue;

                // Example: "RAM, storage;network" is lowercased above and splits into {ram,
                // storage, network}; names not in GroupProps are never looked up and so have no
                // effect.
                HashSet<string> off = new HashSet<string>(wanted.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries));

                // Drive the flags on the form's own thread.
                mw.Invoke((MethodInvoker)delegate
                {
                    foreach (string[] gp in GroupProps)
                    {
                        PropertyInfo p = comp.GetType().GetProperty(gp[1]);
                        if (p == null) continue;

                        bool now = (bool)p.GetValue(comp, null);
                        if (!original.ContainsKey(gp[0])) original[gp[0]] = now;

                        // Example: storage started true; listed, want is false; once removed from
                        // the list, want returns to true.
                        bool want = !off.Contains(gp[0]) && original[gp[0]];
                        if (now != want) p.SetValue(comp, want, null);
                    }
                });
                GroupsLog("groups off: " + (wanted.Length > 0 ? wanted : "none"));
                // Set only after success, so after an exception the same text is retried following
                // the five-second pause.
                last = wanted;
            }
            catch (Exception e)
            {
                GroupsLog("error: " + e.Message);
                Thread.Sleep(5000);
            }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // CatchException sends UI-thread exceptions to the ThreadException handler below.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log("window", e.Exception); };
        // ExceptionObject need not be an Exception, in which case Log receives null.
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log("thread", e.ExceptionObject as Exception); };

        string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string core = Path.Combine(dir, "LibreHardwareMonitor.Core.exe");
        if (!File.Exists(core))
        {
            Log("start", new FileNotFoundException("LibreHardwareMonitor.Core.exe is missing", core));
            // Exit codes: 2 when the core is missing, 1 when its entry point throws, otherwise its
            // own result.
            return 2;
        }

        Assembly a = Assembly.LoadFrom(core);
        MethodInfo entry = a.EntryPoint;
        // Background, so this thread does not keep the process alive once the core's entry point
        // returns.
        new Thread(Groups) { IsBackground = true }.Start();
        // Args are passed only when the entry point declares a parameter; a void entry point
        // yields null and exits with 0.
        try { object r = entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { args }); return r is int ? (int)r : 0; }
        catch (TargetInvocationException e) { Log("main", e.InnerException ?? e); return 1; }
    }
}
