/*
 * Starts ProbeSim as a child process with port 0, reads the address it reports on its first output
 * line, and publishes that address in COMM_TCP_DEVICES so device listing finds it. Dispose clears
 * the variable and stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace iDebugger.Tests
{
    /// <summary>
    /// The probe stand-in (stubs/ProbeSim) as its own process on 127.0.0.1: an HR10M probe
    /// (device type 0x501) with an 8-bit HR chip, reached through CommunicationDLL's TCPComm by
    /// the device name "127.0.0.1:&lt;port&gt;". DeviceManager lists the names in COMM_TCP_DEVICES.
    /// </summary>
    public sealed class Probe : IDisposable
    {
        public const int HR10M = 0x501;
        public const string DevicesVariable = "COMM_TCP_DEVICES";
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        readonly Process process;
        public readonly string Name;

        public Probe(int type = HR10M)
        {
            string exe = Path.Combine(Dir, "ProbeSim.exe");
            string args = string.Format("--port 0 --type 0x{0:X} --prot \"{1}\"", type, Path.Combine(Dir, "Prot"));
            // Under Mono the simulator runs through the mono executable, with the exe path passed
            // as its first argument.
            ProcessStartInfo info = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo(MonoPath(), "\"" + exe + "\" " + args)
                : new ProcessStartInfo(exe, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            process = Process.Start(info);

            // Its first line: "listening on 127.0.0.1:<port>".
            string line = process.StandardOutput.ReadLine() ?? "";
            Match m = Regex.Match(line, @"listening on (127\.0\.0\.1:\d+)");
            // Kills the started process before failing, so a bad start leaves nothing running.
            if (!m.Success)
            {
                Dispose();
                throw new InvalidOperationException("ProbeSim did not start: " + line);
            }
            Name = m.Groups[1].Value;
            Environment.SetEnvironmentVariable(DevicesVariable, Name);
        }

        static string MonoPath()
        {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // Reuses the running mono binary when the host is mono itself; otherwise it relies on
            // "mono" being found on the PATH.
            return Path.GetFileName(self).StartsWith("mono") ? self : "mono";
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(DevicesVariable, null);
            try
            {
                // An InvalidOperationException from HasExited or Kill is ignored, so the Process
                // object is still disposed; the wait is capped at 5 s.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
