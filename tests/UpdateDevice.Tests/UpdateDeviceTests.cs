/*
 * Tests the static entry points of UpdateDevice: the device list, and the timing update with
 * progress reported through a callback. The tool is found through the InstallPath registry value,
 * which each test points at its own folder holding Burner.exe, a devices folder with one file per
 * connected device and a timing folder with one file per chip. A successful update copies the
 * chip's timing file into the device's file. UpdateDeviceInfo returns at once and the outcome
 * arrives through the callback, so Last waits on the ended event before reading the recorded
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using WeldeLia;
using Xunit;
using UD = QUAVONIX.UpdateDevice.UpdateDevice;

namespace UpdateDevice.Tests
{
    /// <summary>
    /// Drives Burner.exe (the stand-in in stubs/Burner) through HKCU\software\IXBEREX\ESBurner\InstallPath,
    /// which each test points at its own folder holding a copy of the tool and its devices\ and timing\ state.
    /// </summary>
    public class UpdateDeviceTests : IDisposable
    {
        readonly string tool = Path.Combine(Path.GetTempPath(), "burner-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The callback and the test both lock this list before touching it.
        /// </summary>
        readonly List<Tuple<string, int>> calls = new List<Tuple<string, int>>();
        /// <summary>
        /// Set by the callback at the final report, either a failure (progress -1) or the success
        /// task text. Tests that run a second update must Reset it first.
        /// </summary>
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        public UpdateDeviceTests()
        {
            Directory.CreateDirectory(Path.Combine(tool, "devices"));
            Directory.CreateDirectory(Path.Combine(tool, "timing"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Burner.exe"), Path.Combine(tool, "Burner.exe"));
            // Only MCU8A has timing data, so an update for MCU99 has nothing to write (see
            // UpdateFailures).
            File.WriteAllText(Path.Combine(tool, "timing", "MCU8A"), "timing data of MCU8A, version 0034");
            SetInstallPath(tool);
        }

        public void Dispose()
        {
            // The false argument keeps this from throwing when the key is already gone, and the
            // whole key is removed with its values.
            Registry.CurrentUser.DeleteSubKeyTree("software\\IXBEREX\\ESBurner", false);
            Directory.Delete(tool, true);
        }

        static void SetInstallPath(string path)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("software\\IXBEREX\\ESBurner"))
                k.SetValue("InstallPath", path);
        }

        /// <summary>
        /// A connected device is an empty file named after it; DeviceListComesFromTheTool expects
        /// exactly these names back.
        /// </summary>
        void Connect(string device) => File.WriteAllText(Path.Combine(tool, "devices", device), "");

        /// <summary>
        /// Builds the metadata an update needs: debugger type 8, chip, device and the callback.
        /// </summary>
        Metadata Update(string device, string chip)
        {
            var m = new Metadata();
            m.SetMetadata("DebuggerType", 8);
            m.SetMetadata("ChipName", chip);
            m.SetMetadata("UpdateDevice", device);
            m.SetMetadata("UpdateCallback", new UD.StatusCallback((task, progress) =>
            {
                lock (calls) calls.Add(Tuple.Create(task, progress));
                // progress -1 marks a failure; the other final case is the task text compared
                // here.
                if (progress == -1 || task == "时序更新成功") ended.Set();
            }));
            return m;
        }

        /// <summary>
        /// Waits up to 20 seconds for the final callback, then returns the last recorded call.
        /// </summary>
        Tuple<string, int> Last()
        {
            Assert.True(ended.Wait(20000), "no final callback");
            lock (calls) return calls[calls.Count - 1];
        }

        [Fact]
        public void DeviceListComesFromTheTool()
        {
            Connect("ESLinkII0");
            Connect("ESLinkII1");
            var m = new Metadata();
            m.SetMetadata("DebuggerType", 8);
            Assert.Equal(UD.S_OK, UD.GetQUAVONIXDeviceList(m, out string[] devices));
            Assert.Equal(new[] { "ESLinkII0", "ESLinkII1" }, devices);
        }

        [Fact]
        public void DeviceListRules()
        {
            var m = new Metadata();
            Assert.Equal(UD.S_ErrorInfo, UD.GetQUAVONIXDeviceList(m, out _));
            m.SetMetadata("DebuggerType", 8);
            // No programmer connected.
            Assert.Equal(UD.S_Fail, UD.GetQUAVONIXDeviceList(m, out string[] none));
            Assert.Null(none);
            // J-Link and CK-Link are not handled by the tool.
            m.SetMetadata("DebuggerType", 32);
            m.SetMetadata("DebugTool", "JLink");
            // The check order shows in the results: with the tool present, debugger type 32 with
            // DebugTool JLink gives S_Ready. Once InstallPath names a missing folder, both calls
            // give S_NoBurner, even the update whose metadata has no callback. So the tool is
            // checked before the debugger type and before the callback.
            Assert.Equal(UD.S_Ready, UD.GetQUAVONIXDeviceList(m, out _));
            SetInstallPath(Path.Combine(tool, "missing"));
            Assert.Equal(UD.S_NoBurner, UD.GetQUAVONIXDeviceList(m, out _));
            Assert.Equal(UD.S_NoBurner, UD.UpdateDeviceInfo(m));
        }

        [Fact]
        public void UpdateWritesTimingWithProgress()
        {
            Connect("ESLinkII0");
            // Five reports: 25, 50, 75 and 100 while updating, then the success task at 100. The
            // device's file ends up holding the MCU8A timing text.
            Assert.Equal(UD.S_OK, UD.UpdateDeviceInfo(Update("ESLinkII0", "MCU8A")));
            Assert.Equal(Tuple.Create("时序更新成功", 100), Last());
            lock (calls)
                Assert.Equal(new[] { 25, 50, 75, 100, 100 }, calls.ConvertAll(c => c.Item2));
            Assert.Equal("更新时序", calls[0].Item1);
            Assert.Equal("timing data of MCU8A, version 0034", File.ReadAllText(Path.Combine(tool, "devices", "ESLinkII0")));
        }

        [Fact]
        public void UpdateFailures()
        {
            Connect("ESLinkII0");
            // A device the tool does not list.
            Assert.Equal(UD.S_OK, UD.UpdateDeviceInfo(Update("ES10M0", "MCU8A")));
            Assert.Equal(Tuple.Create("设备错误", -1), Last());
            // A chip the tool has no timing for.
            ended.Reset();
            Assert.Equal(UD.S_OK, UD.UpdateDeviceInfo(Update("ESLinkII0", "MCU99")));
            Assert.Equal(Tuple.Create("不支持指定芯片", -1), Last());
            // The failed update for MCU99 left the device's file as Connect wrote it, empty.
            Assert.Equal("", File.ReadAllText(Path.Combine(tool, "devices", "ESLinkII0")));
            var m = Update("ESLinkII0", "MCU8A");
            m.metadata.Remove("UpdateCallback");
            // Without a callback in the metadata, the update is refused at once with S_ErrorInfo.
            Assert.Equal(UD.S_ErrorInfo, UD.UpdateDeviceInfo(m));
        }

        [Fact]
        public void ToolEndingEarlyEndsTheSession()
        {
            // A tool that lists the device, then ends during the update without a last line.
            string script = Path.Combine(tool, "early.exe");
            // A shell script that prints a line, reads input, prints a device line naming
            // ESLinkII0, prints another line, reads again, prints 25 and exits. InstallPath names
            // this script itself rather than a folder, and chmod makes it executable.
            File.WriteAllText(script, "#!/bin/sh\necho 请输入命令：\nread a\necho 设备列表：ESLinkII0\necho 请输入命令：\nread b\necho 25\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            SetInstallPath(script);
            Assert.Equal(UD.S_OK, UD.UpdateDeviceInfo(Update("ESLinkII0", "MCU8A")));
            // The only progress seen is 25 before the tool exits, and the session ends with the
            // device-error report at -1.
            Assert.Equal(Tuple.Create("设备错误", -1), Last());
            Assert.Equal(Tuple.Create("更新时序", 25), calls[0]);
        }
    }
}
