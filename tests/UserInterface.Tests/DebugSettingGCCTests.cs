/*
 * Checks the 32-bit debug settings dialog against a live adapter chain. The test starts the
 * ProbeSim simulator, reads its address from the first output line and puts it in
 * COMM_TCP_DEVICES. It then opens DeviceStatus on LinkServer.exe and reads the adapter state
 * through a first dialog. It changes the speed and confirms with OK, then reads the speed back
 * through a second dialog. Cleanup closes the device connection first and then stops the
 * simulator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace UserInterface.Tests
{
    public class DebugSettingGCCTests
    {
        /// <summary>
        /// Folder of the test assembly, from which ProbeSim.exe and LinkServer.exe are resolved and
        /// the simulator is started.
        /// </summary>
        static readonly string Here = Path.GetDirectoryName(typeof(DebugSettingGCCTests).Assembly.Location);

        /// <summary>
        /// The 32-bit debug settings as 011 opens them: DeviceStatus on LinkServer.exe, which reaches
        /// the probe stand-in (ProbeSim, an ES-Link ARM probe on 127.0.0.1) named in COMM_TCP_DEVICES.
        /// </summary>
        [Fact]
        public void DebugSettingGCC_ReadsTheAdapterStateAndSendsAChangedSpeed()
        {
            // When this returns true the rest of the body is skipped.
            if (InChild.Ran(this)) return;
            // The simulator's address is taken from its output rather than fixed here, and the
            // chip ID and voltage given here are what the dialog later shows in lblIDCode and
            // lblVoltage.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "ProbeSim.exe") + "\" --port 0 --type 0x701 --chip-id 0x12345678 --voltage 3300")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Here,
            };
            using (Process probe = Process.Start(psi))
            {
                try
                {
                    // Reading on a separate task lets a silent simulator fail the test after 20
                    // seconds instead of blocking it.
                    Task<string> first = Task.Run(() => probe.StandardOutput.ReadLine());
                    Assert.True(first.Wait(20000), "ProbeSim did not start");
                    Assert.StartsWith("listening on ", first.Result);
                    // The text after the prefix, trimmed, is the endpoint; it is set before
                    // DeviceStatus is created below, which then reaches the simulator through it.
                    Environment.SetEnvironmentVariable("COMM_TCP_DEVICES", first.Result.Substring("listening on ".Length).Trim());

                    // This connection must be closed before the simulator is killed, which the
                    // nested finally blocks ensure.
                    draleLia.iDebugger32.DeviceStatus device_status = new draleLia.iDebugger32.DeviceStatus(Path.Combine(Here, "LinkServer.exe"));
                    try
                    {
                        DebugSettingGCC win = new DebugSettingGCC(false, device_status);
                        // InitData fills the fields from the adapter: power 1 and speed 2, voltage
                        // 3300 echoing --voltage, and the ID code 0x12345678 echoing --chip-id.
                        Assert.True(win.InitData());
                        Assert.Equal("1", win.txtPower.Text);
                        Assert.Equal("2", win.txtSpeed.Text);
                        Assert.Equal("3300", win.lblVoltage.Text);
                        Assert.Equal("0x12345678", win.lblIDCode.Text);

                        // The callback plays the user: it ticks the reset option, types speed 12
                        // and confirms.
                        DialogResult res = InChild.Show(win, f =>
                        {
                            win.ResetToMainCheck.Checked = true;
                            win.txtSpeed.Text = "12";
                            win.btnOK.PerformClick();
                        });
                        Assert.Equal(DialogResult.OK, res);
                        Assert.True(win.ResetToMainCheck.Checked);

                        // The adapter now runs at the new speed.
                        DebugSettingGCC again = new DebugSettingGCC(true, device_status);
                        // Reading speed 12 from a fresh dialog shows that OK wrote the speed to
                        // the adapter, while power stays at 1.
                        Assert.True(again.InitData());
                        Assert.Equal("12", again.txtSpeed.Text);
                        Assert.Equal("1", again.txtPower.Text);
                        again.Dispose();
                    }
                    finally
                    {
                        device_status.Close();
                    }
                }
                finally
                {
                    // The simulator may already have ended, so it is killed only if still running,
                    // and the wait is bounded to five seconds.
                    if (!probe.HasExited)
                        probe.Kill();
                    probe.WaitForExit(5000);
                }
            }
        }
    }
}
