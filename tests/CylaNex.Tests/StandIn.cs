/*
 * Test base class that starts a local HTTP backend on a free loopback port. The backend serves
 * this sandbox's stubs/data folder, NUMPROOF_SERVER and NUMPROOF_STUB_DIR point at it, and the
 * repository's stubs/bin goes first on PATH. Derived tests seed and read data files, look up codes
 * from outbox.txt, and run CylaNex.exe as a child process that inherits these variables. Dispose
 * stops the server and clears NUMPROOF_SERVER before the base sandbox cleans up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CylaNex.Tests
{
    /// <summary>
    /// A sandbox with the stand-in backend running on a free port, NUMPROOF_SERVER pointing at it
    /// and stubs/bin first on PATH, as stubs/start.sh sets them up.
    /// </summary>
    public abstract class StandIn : Sandbox
    {
        /// <summary>
        /// Found once per process by walking up from the test binaries' folder.
        /// </summary>
        protected static readonly string Repo = FindRepo();
        protected readonly string StubDir;
        protected readonly string Data;
        private readonly Backend.Server _server;

        protected StandIn()
        {
            StubDir = Path.Combine(Root, "stubs");
            Data = Path.Combine(StubDir, "data");
            // Binding port 0 makes the OS choose a free port, which is released again so the
            // server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new Backend.Server(port, Data);
            _server.Start();
            Environment.SetEnvironmentVariable("NUMPROOF_SERVER", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("NUMPROOF_STUB_DIR", StubDir);
            string bin = Path.Combine(Repo, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The environment is process-wide, so this check keeps PATH from growing each time
            // another test instance is built.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }

        public override void Dispose()
        {
            _server.Dispose();
            // PATH and NUMPROOF_STUB_DIR are left as set.
            Environment.SetEnvironmentVariable("NUMPROOF_SERVER", null);
            base.Dispose();
        }

        protected void WriteData(string name, params string[] lines) { File.WriteAllLines(Path.Combine(Data, name), lines); }

        protected string[] DataLines(string name)
        {
            string f = Path.Combine(Data, name);
            return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        }

        /// <summary>The newest code the stand-in "emailed" to this address for this purpose.</summary>
        protected string Outbox(string email, string purpose)
        {
            // Each line is pipe-separated with email, purpose and code in fields 1 to 3, so
            // "x|a@b|login|42" gives "42"; Last throws if no line matches.
            return DataLines("outbox.txt").Select(l => l.Split('|')).Last(p => p[1] == email && p[2] == purpose)[3];
        }

        /// <summary>Runs CylaNex.exe under Mono, as a scheduled task would, with no display.</summary>
        protected void RunCylaNex(string arg)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CylaNex.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arg) { UseShellExecute = false };
            // Without DISPLAY the process has no display, as under a scheduled task.
            psi.EnvironmentVariables.Remove("DISPLAY");
            using (Process p = Process.Start(psi))
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("CylaNex.exe " + arg); }
        }

        private static string FindRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs", "bin"))) d = Path.GetDirectoryName(d);
            // Null if the filesystem root is reached without finding stubs/bin.
            return d;
        }
    }
}
