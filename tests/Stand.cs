using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BridaVia.Tests
{
    /// <summary>
    /// The printer host set up by stubs/setup.sh: two CUPS queues whose jobs end in files,
    /// and a fresh program folder for every test.
    /// </summary>
    static class Stand
    {
        public const string Label = "Etykieciarka";   // the system default
        public const string Office = "Biurowa";

        private static string Folder
        {
            get { return Environment.GetEnvironmentVariable("STUB_PRINTERS") ?? "/tmp/stub-printers"; }
        }

        /// <summary>Empty program folder and history, PDFs through pdftoppm, printer files emptied.</summary>
        public static Config Fresh()
        {
            if (Directory.Exists(Config.Folder)) Directory.Delete(Config.Folder, true);
            Config config = Config.Load();
            config.PdfHelperPath = "pdftoppm";
            config.Save();
            PrintHistory.Init(config);
            foreach (string queue in new[] { Label, Office })
            {
                Printed(queue);
                File.WriteAllBytes(Path.Combine(Folder, queue + ".out"), new byte[0]);
            }
            return config;
        }

        /// <summary>All that the queue's printer got, once CUPS holds no job for it.</summary>
        public static byte[] Printed(string queue)
        {
            WaitUntil(() => Run("lpstat", "-o " + queue).Trim().Length == 0);
            return File.ReadAllBytes(Path.Combine(Folder, queue + ".out"));
        }

        public static string PrintedText(string queue)
        {
            return new string(Printed(queue).Select(b => (char)b).ToArray());
        }

        public static HistoryEntry Last()
        {
            return PrintHistory.Snapshot().Last();
        }

        /// <summary>Waits up to 30 s, handling window messages meanwhile.</summary>
        public static void WaitUntil(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
