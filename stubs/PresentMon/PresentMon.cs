// Stand-in for PresentMon: prints the header line of the CSV file that PRESENTMON_CSV names, then
// its rows once a second, as one second's presents, until it is stopped.
using System;
using System.IO;
using System.Threading;

internal static class PresentMon
{
    private static int Main(string[] args)
    {
        string file = Environment.GetEnvironmentVariable("PRESENTMON_CSV");
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
            Console.Error.WriteLine("error: no capture (PRESENTMON_CSV names no file)");
            return 1;
        }
        string[] lines = File.ReadAllLines(file);
        if (lines.Length == 0) return 1;
        Console.WriteLine(lines[0]);
        while (true)
        {
            for (int i = 1; i < lines.Length; i++) Console.WriteLine(lines[i]);
            Console.Out.Flush();
            Thread.Sleep(1000);
        }
    }
}
