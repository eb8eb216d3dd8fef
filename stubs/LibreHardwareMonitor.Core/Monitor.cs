// Stand-in for the LibreHardwareMonitor program that the monitor host loads: a window titled
// "Libre Hardware Monitor" holding a Computer, and the sensor tree on
// http://localhost:8085/data.json, read from the file that LHM_DATA_JSON names, else an empty root.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace LibreHardwareMonitor
{
    public class MainForm : Form
    {
        /// <summary>
        /// Never opened, so no hardware is read; LibreHardwareMonitor's form opens its Computer.
        /// </summary>
        private readonly Computer computer = new Computer();

        public MainForm()
        {
            Text = "Libre Hardware Monitor";
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            // Always served here; LibreHardwareMonitor runs its web server only when enabled in
            // its options.
            listener.Prefixes.Add("http://localhost:8085/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            Application.Run(new MainForm());
        }

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (context.Request.Url.AbsolutePath != "/data.json")
                    {
                        context.Response.StatusCode = 404;
                        continue;
                    }
                    string file = Environment.GetEnvironmentVariable("LHM_DATA_JSON");
                    string json = !string.IsNullOrEmpty(file) && File.Exists(file)
                        ? File.ReadAllText(file)
                        : "{\"id\":0,\"Text\":\"Sensor\",\"Children\":[]}";
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception e) { Console.Error.WriteLine("data.json: " + e.Message); }
                finally { try { context.Response.Close(); } catch { } }
            }
        }
    }
}
