using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LinkServer.Tests
{
    /// <summary>The jobs of LinkServer.exe against the probe stand-in, driven as 006 drives it.</summary>
    public class LinkServerTests
    {
        static string Device(Probe probe)
        {
            return string.Format("DeviceName = \"{0}\"", probe.Name);
        }

        /// <summary>startup with the metadata lines 011/006 send, then status polled until done.</summary>
        static List<string> StartDebugging(Server server, Probe probe, params string[] more)
        {
            List<string> lines = new List<string> { Device(probe), "RomSize = \"0x10000\"" };
            lines.AddRange(more);
            Assert.Equal(new[] { "done" }, server.Call("startup", lines.ToArray()));
            return server.PollStatus();
        }

        [Fact]
        public void QueryDevice_ListsTheProbe()
        {
            using (Probe probe = new Probe())
            using (Server server = new Server(probe))
            {
                Assert.Contains(string.Format("device = \"{0}\"", probe.Name), server.Call("query_device"));
            }
        }

        [Fact]
        public void Startup_UpdatesFirmwareAndTimingDownloadsAndServes()
        {
            using (Probe probe = new Probe())
            using (Server server = new Server(probe))
            using (Files files = new Files())
            {
                string timing = files.Hex("timing.hex", 0, Enumerable.Range(0, 512).Select(i => (byte)i).ToArray());
                List<string> status = StartDebugging(server, probe,
                    "HexFile = \"" + files.Program() + "\"",
                    "SkipDownloadHex = \"0x0\"",
                    // The probe runs firmware 0x105: 0x106 makes startup update it.
                    "FirmwareVer = \"0x106\"",
                    "FirmwareFile = \"" + files.Hex("update.hex", 0, new byte[] { 1, 2, 3, 4 }) + "\"",
                    "TimingFile = \"" + timing + "\"",
                    "ChipIDWord = \"0x12345678\"",
                    "ConfigStartAddr = \"0x800\"",
                    "ConfigWord = \"EDCB1234\"");

                Assert.Equal("done", status.Last());
                Assert.Contains(status, s => s.Contains("发送新固件"));
                Assert.Contains(status, s => s.Contains("时序下载"));
                using (Rsp gdb = new Rsp(server.GdbPort))
                {
                    Assert.Equal("T05", gdb.Packet("?"));
                    // A packet whose two checksum digits come in a later read than its '#' is answered too.
                    Assert.Equal("T05", gdb.Packet("?", 2));
                    // Vector table of the program, and the config word at ConfigStartAddr.
                    Assert.Equal("0010002041000000", gdb.Packet("m0,8"));
                    Assert.Equal("edcb1234", gdb.Packet("m800,4"));
                    // Halted and reset by startup: pc at the reset vector, sp from the vector table.
                    string regs = gdb.Packet("g");
                    Assert.Equal("00100020", regs.Substring(13 * 8, 8));
                    Assert.Equal("40000000", regs.Substring(15 * 8, 8));
                }
            }
        }

        [Fact]
        public void Startup_SkipDownloadHexLeavesTheFlashErased()
        {
            using (Probe probe = new Probe())
            using (Server server = new Server(probe))
            using (Files files = new Files())
            {
                List<string> status = StartDebugging(server, probe, "HexFile = \"" + files.Program() + "\"", "SkipDownloadHex = \"0x2\"");

                Assert.Equal("done", status.Last());
                using (Rsp gdb = new Rsp(server.GdbPort))
                {
                    Assert.Equal("ffffffffffffffff", gdb.Packet("m0,8"));
                }
            }
        }

        [Fact]
        public void Startup_RefusesABoardAbove5500mV()
        {
            using (Probe probe = new Probe(voltage: 6000))
            using (Server server = new Server(probe))
            {
                List<string> status = StartDebugging(server, probe, "SkipDownloadHex = \"0x2\"");

                Assert.StartsWith("error = \"电压冲突", status.Last());
                // An error status ends command reading and no server was started: the program ends.
                Assert.True(server.WaitForExit(10000));
            }
        }

        [Fact]
        public void SetDeviceStatus_ThenGetDeviceStatusShowsIt()
        {
            using (Probe probe = new Probe())
            using (Server server = new Server(probe))
            {
                Assert.Equal(new[] { "done" }, server.Call("set_device_status", Device(probe), "DefaultPower = \"0x3\"", "CurrentSpeed = \"0x4\""));

                Assert.Equal(new[] { "DefaultPower = \"3\"", "CurrentSpeed = \"4\"", "SystemVoltage = \"3300\"", "DeviceIDCode = \"305419896\"" },
                    server.Call("get_device_status", Device(probe)));
            }
        }

        [Fact]
        public void GetDeviceStatus_WithoutDeviceNameIsAnError()
        {
            using (Server server = new Server(null))
            {
                List<string> reply = server.Call("get_device_status");

                Assert.Single(reply);
                Assert.StartsWith("error = \"无效的设备名称", reply[0]);
            }
        }

        /// <summary>The mended fault: a command that throws no longer ends command reading.</summary>
        [Fact]
        public void ReadLines_GoesOnAfterACommandThrows()
        {
            using (Probe probe = new Probe())
            using (Server server = new Server(probe))
            {
                // Not a hex number: SetPowerState throws inside set_device_status.
                server.Send("set_device_status", Device(probe), "DefaultPower = \"zz\"");

                List<string> reply = server.Call("get_device_status", Device(probe));
                Assert.NotNull(reply);
                Assert.Contains("DefaultPower = \"1\"", reply);
            }
        }

        /// <summary>Input that ends before a done or error status ends command reading and the program.</summary>
        [Fact]
        public void ReadLines_EndsWhenInputEnds()
        {
            using (Server server = new Server(null))
            {
                Assert.NotNull(server.Call("get_device_status"));
                server.CloseInput();
                Assert.True(server.WaitForExit(10000));
            }
        }

        /// <summary>The FPB has four comparators: a fifth breakpoint is refused until one is removed.</summary>
        [Fact]
        public void Breakpoints_FifthIsRefusedUntilOneIsRemoved()
        {
            using (Probe probe = new Probe())
            using (Server server = new Server(probe))
            {
                Assert.Equal("done", StartDebugging(server, probe, "SkipDownloadHex = \"0x2\"").Last());
                using (Rsp gdb = new Rsp(server.GdbPort))
                {
                    foreach (string address in new[] { "40", "44", "48", "4e" })
                    {
                        Assert.Equal("OK", gdb.Packet("Z1," + address + ",2"));
                    }
                    Assert.Equal("E 06", gdb.Packet("Z1,50,2"));
                    Assert.Equal("E 06", gdb.Packet("Z2,20000000,4"));
                    Assert.Equal("OK", gdb.Packet("z1,44,2"));
                    Assert.Equal("OK", gdb.Packet("Z1,50,2"));
                    // Comparator 3 (0xE0002014) holds 0x4E: enabled, REPLACE 10 for the upper halfword of 0x4C.
                    Assert.Equal("4d000080", gdb.Packet("me0002014,4"));
                }
            }
        }
    }
}
