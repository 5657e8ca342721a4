/*
 * Runs a debug session through LinkServer.exe against a ProbeSim process on a local TCP port.
 * Probe starts ProbeSim, reads the address it announces and exposes it as Name. The test puts Name
 * into COMM_TCP_DEVICES before opening a Session, so the probe listing can find it. HRLinkMetadata
 * swaps the Emulator keys that Session sets for LinkServer keys and a hex file that Hex makes from
 * Target's ELF. Each test body runs under Bounded.Run, so a hang fails the test instead of
 * stalling the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using draleLia.iDebugger32;
using WeldeLia;
using Xunit;

namespace iDebugger32.Tests
{
    /// <summary>
    /// The default tool, HRLink: LinkServer.exe (021) as the GDB server over the ES-Link ARM probe
    /// stand-in (stubs/ProbeSim, reached over TCP through COMM_TCP_DEVICES): connection, registers,
    /// memory, address breakpoints and instruction steps.
    /// </summary>
    public class HRLinkJobs
    {
        /// <summary>
        /// The folder of the test assembly, where ProbeSim.exe and LinkServer.exe are looked up.
        /// </summary>
        static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(HRLinkJobs).Assembly.CodeBase).LocalPath);

        sealed class Probe : IDisposable
        {
            readonly Process process;
            public readonly string Name;

            public Probe()
            {
                // Port 0 fixes no port here, so the address is read from the process's first
                // output line.
                ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "ProbeSim.exe") + "\" --port 0 --type 0x701 --chip-id 0x12345678 --voltage 3300");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.WorkingDirectory = Dir;
                process = Process.Start(info);
                // ReadLine runs on a task so a process that never writes fails the assertion after
                // 20 s instead of blocking.
                Task<string> first = Task.Run(() => process.StandardOutput.ReadLine());
                Assert.True(first.Wait(20000), "ProbeSim did not start");
                Assert.StartsWith("listening on ", first.Result ?? "");
                Name = first.Result.Substring("listening on ".Length).Trim();
            }

            public void Dispose()
            {
                // Kill throws if the process has already exited; the exception is swallowed so
                // Dispose does not hide the test's own failure.
                try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
            }
        }

        static string Hex()
        {
            // Reading Target.Dir builds the target on first use; the hex is then reused by later
            // calls. Only .isr_vector and .text are converted, so the RAM sections .data and
            // .ramfunc are left out.
            string hex = Path.Combine(Target.Dir, "flash.hex");
            if (!File.Exists(hex))
            {
                ProcessStartInfo info = new ProcessStartInfo("arm-none-eabi-objcopy", "-O ihex -j .isr_vector -j .text \"" + Target.Elf + "\" \"" + hex + "\"");
                info.UseShellExecute = false;
                using (Process p = Process.Start(info))
                    Assert.True(p.WaitForExit(30000) && p.ExitCode == 0, "objcopy");
            }
            return hex;
        }

        static Metadata HRLinkMetadata(Session s)
        {
            Metadata md = s.Metadata;
            // md is the session's own Metadata, so these edits change it in place; the return
            // value is not needed by the caller.
            md.metadata.Remove("DebugTool");
            md.metadata.Remove("EmulatorPath");
            md.metadata.Remove("isQEMU");
            md.SetMetadata("GDBServerPath", Path.Combine(Dir, "LinkServer.exe"));
            md.SetMetadata("TargetFile", "iDebugTarget.exe");
            md.SetMetadata("HexFile", Hex());
            // 0x40000 is 256 KiB, the FLASH length in Target.LinkerScript.
            md.SetMetadata("RomSize", 0x40000);
            md.SetMetadata("SkipDownloadHex", 0);
            return md;
        }

        [Fact]
        public void HRLink_session_over_LinkServer_and_the_probe_stand_in()
        {
            Bounded.Run(() =>
            {
                using (Probe probe = new Probe())
                {
                    // The variable is process-wide and is not cleared afterwards; Target.cs turns
                    // off test parallelization for the assembly.
                    Environment.SetEnvironmentVariable("COMM_TCP_DEVICES", probe.Name);
                    using (Session s = new Session())
                    {
                        HRLinkMetadata(s);
                        DeviceInfo[] devices = s.ListProbes();
                        Assert.Contains(devices, d => d.Name == probe.Name);
                        Assert.Equal(0, s.Device.Open(devices.First(d => d.Name == probe.Name)));
                        Assert.Equal(0, s.Device.Initialize(s.Metadata));
                        // Inline instead of Session.Open, which opens devices[0], while this test
                        // needs the probe picked by name.
                        Assert.Equal(0, s.Debug.Initialize(s.Metadata, (m, p) => { if (m == iConstants.RunStoppedCall) s.Stops.Add(p); }));
                        s.Start();

                        LineInfo reset;
                        Assert.Equal(0, s.Debug.GetLineInfo("Reset_Handler", out reset));
                        int pc = s.Pc();
                        // Start stops after one instruction, so the PC lies at most 8 bytes past
                        // Reset_Handler's start.
                        Assert.InRange(pc, reset.StartAddress, reset.StartAddress + 8);

                        Assert.Equal(0, s.Debug.Step(StepType.InstructionStepIn));
                        s.WaitStop();
                        // One 16-bit Thumb instruction moves the PC by 2.
                        Assert.Equal(pc + 2, s.Pc());

                        Dictionary<uint, byte[]> memory;
                        Assert.Equal(0, s.Debug.WriteMemory(0x20000100, new byte[] { 1, 2, 3, 4 }));
                        Assert.Equal(0, s.Debug.ReadMemory(0x20000100, 4, out memory));
                        // The result is keyed by address, so it is sorted by key and joined before
                        // comparing the bytes.
                        Assert.Equal(new byte[] { 1, 2, 3, 4 }, memory.OrderBy(m => m.Key).SelectMany(m => m.Value).ToArray());

                        LineInfo main;
                        Assert.Equal(0, s.Debug.GetLineInfo("main", out main));
                        BreakpointInfo bp = new BreakpointInfo(BreakpointInfo.BreakpointType.CodeAddress, main.StartAddress, "", 0, "");
                        Assert.Equal(0, s.Debug.SetBreakpoint(bp));
                        // Execute runs until the breakpoint at main's first address stops the
                        // target.
                        Assert.Equal(0, s.Debug.Execute());
                        s.WaitStop();
                        Assert.Equal(main.StartAddress, s.Pc());
                        Assert.Equal(0, s.Debug.RemoveBreakpoint(bp));
                    }
                }
            }, 180);
        }

        [Fact]
        public void Device_status_through_LinkServer()
        {
            Bounded.Run(() =>
            {
                using (Probe probe = new Probe())
                {
                    Environment.SetEnvironmentVariable("COMM_TCP_DEVICES", probe.Name);
                    // No Session is used; DeviceStatus is given the server path directly.
                    DeviceStatus status = new DeviceStatus(Path.Combine(Dir, "LinkServer.exe"));
                    try
                    {
                        Metadata md = new Metadata();
                        Assert.Equal(0, status.GetDeviceStatus(ref md));
                        Assert.NotEmpty(md.metadata);
                        Metadata set = new Metadata();
                        // The status is copied unchanged into a new Metadata and written back as a
                        // round trip.
                        foreach (var kv in md.metadata)
                            set.SetMetadata(kv.Key, kv.Value);
                        Assert.Equal(0, status.SetDeviceStatus(set));
                    }
                    finally
                    {
                        // Close sits in finally so it runs even when an assertion throws.
                        status.Close();
                    }
                }
            }, 120);
        }
    }
}
