using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CommunicationDLL;
using Xunit;
using ParaVal = CommunicationDLL.Comm.ParaVal;

namespace CommunicationDLL.Tests
{
    /// <summary>
    /// Comm, its protocol files and TCPComm against the probe stand-in, the way iDebugger (012)
    /// joins them: one Comm per device type with IcdProc's procs registered, the device got by a
    /// ':' name from DeviceManager. One class, because TCPComm and IcdProc keep static state.
    /// </summary>
    public class ProbeCommTests : IDisposable
    {
        /// <summary>
        /// Every test runs in this one class, so the static state in TCPComm and IcdProc is never
        /// touched by two tests at once.
        /// </summary>
        const uint ESLinkII = 0x603;
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly List<ProbeSim.Server> servers = new List<ProbeSim.Server>();
        readonly string temp = Path.Combine(Path.GetTempPath(), "commtests-" + Guid.NewGuid().ToString("N"));

        public ProbeCommTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            // The probes are stopped before the temp folder goes, so no server still holds a file
            // in it.
            servers.ForEach(s => s.Stop());
            Directory.Delete(temp, true);
        }

        string StartProbe(uint type)
        {
            ProbeSim.Server server = ProbeSim.Server.Start(0, type, Path.Combine(Dir, "Prot"));
            servers.Add(server);
            return "127.0.0.1:" + server.Port;
        }

        static Comm Connect(uint type, string device_name)
        {
            // Same order as 012: protocol file and procs first, then Initial, then the device.
            Comm comm = new Comm();
            comm.RegProtocol(Path.Combine(Dir, "Prot", type + ".prot"));
            comm.RegProc(1, IcdProc.IcdProc.proc_download_hex);
            comm.RegProc(2, IcdProc.IcdProc.proc_download_hex_end);
            comm.RegProc(3, IcdProc.IcdProc.proc_lib_funcs);
            comm.RegProc(4, IcdProc.IcdProc.proc_download_eeprom);
            comm.RegProc(5, IcdProc.IcdProc.proc_read_check);
            comm.RegProc(6, IcdProc.IcdProc.proc_read_check_recive);
            comm.Initial();
            comm.RegDevice(new DeviceManager().GetDevice(device_name));
            return comm;
        }

        static Dictionary<string, ParaVal> Send(Comm comm, string function, params (string, ParaVal)[] paras)
        {
            Dictionary<string, ParaVal> request = paras.ToDictionary(p => p.Item1, p => p.Item2);
            // The function code is set last, so it wins over a "功能码" passed in paras.
            request["功能码"] = ParaVal.GetParaVal(function);
            return Send(comm, request);
        }

        /// <summary>
        /// The request goes by ref, and the procs write into it (such as "继续" while frames remain),
        /// which the callers' loops read back; the paras overload builds a fresh dictionary, so its
        /// caller never sees those changes.
        /// </summary>
        static Dictionary<string, ParaVal> Send(Comm comm, Dictionary<string, ParaVal> request)
        {
            Dictionary<string, ParaVal> response = null;
            Assert.Equal((uint)ComErr.X_NO_ERROR, comm.SynSend(ref request, ref response, 5000, 5000));
            return response;
        }

        /// <summary>Intel HEX of data at address 0, in 16-byte records.</summary>
        string WriteHex(string name, byte[] data)
        {
            StringBuilder text = new StringBuilder();
            for (int at = 0; at < data.Length; at += 16)
            {
                // Record bytes: length (16, or the remainder for the last record), address high,
                // address low, type 0, then the data. The address is cut to 16 bits, so data past
                // 64 KiB would wrap. For 2500 bytes that is 157 records, the last holding 4 bytes.
                byte[] record = new byte[] { (byte)Math.Min(16, data.Length - at), (byte)(at >> 8), (byte)at, 0 }
                    .Concat(data.Skip(at).Take(16)).ToArray();
                // Two's-complement checksum, so all the bytes of a record, checksum included, sum
                // to 0 mod 256.
                byte sum = (byte)(-record.Sum(b => b));
                text.Append(':').Append(string.Concat(record.Select(b => b.ToString("X2")))).Append(sum.ToString("X2")).Append('\n');
            }
            // End-of-file record.
            text.Append(":00000001FF\n");
            string path = Path.Combine(temp, name);
            File.WriteAllText(path, text.ToString());
            return path;
        }

        [Theory]
        [InlineData(0x103u)]
        [InlineData(0x200u)]
        [InlineData(0x501u)]
        [InlineData(0x603u)]
        [InlineData(0x604u)]
        [InlineData(0x701u)]
        public void Handshake_through_each_protocol_file_is_answered_by_a_probe_of_that_type(uint type)
        {
            Comm comm = Connect(type, StartProbe(type));

            Dictionary<string, ParaVal> reply = Send(comm, "PC端与设备握手", ("通信方式", ParaVal.GetParaVal((uint)DeviceType.DT_TCP)));

            // 0xF4 is the status every successful reply in these tests carries.
            Assert.Equal(0xF4, reply["设备状态"].ToInt());
            Assert.Equal(0x0105, reply["固件版本"].ToInt());
        }

        [Fact]
        public void Handshake_in_another_types_protocol_is_refused()
        {
            Comm comm = Connect(0x200, StartProbe(ESLinkII));

            Dictionary<string, ParaVal> reply = Send(comm, "PC端与设备握手", ("通信方式", ParaVal.GetParaVal((uint)2)));

            Assert.Equal(0xA0, reply["设备状态"].ToInt());
        }

        [Fact]
        public void Devices_named_in_the_setting_are_listed_and_got_by_their_colon_name()
        {
            string name = StartProbe(ESLinkII);
            // The setting is cleared in finally so that no later DeviceManager lists this probe.
            Environment.SetEnvironmentVariable("COMM_TCP_DEVICES", name);
            try
            {
                DeviceManager manager = new DeviceManager();
                Assert.Contains(name, manager.GetDevices(1));
                ICommDevice device = manager.GetDevice(name);
                Assert.Equal((byte)DeviceType.DT_TCP, device.GetDeviceType());
                Assert.Equal(QUAVONIXDeviceType.ESSEMIDEVICE_UNKNOWN, manager.GetDeviceType(name));
                Assert.Equal(0u, device.Open());
                device.Close();
            }
            finally
            {
                Environment.SetEnvironmentVariable("COMM_TCP_DEVICES", null);
            }
        }

        [Fact]
        public void A_device_that_does_not_answer_gives_not_connected()
        {
            // Nothing answers on port 1 here, so the send fails instead of timing out on a reply.
            Comm comm = Connect(ESLinkII, "127.0.0.1:1");
            Dictionary<string, ParaVal> request = new Dictionary<string, ParaVal> { { "功能码", ParaVal.GetParaVal("复位") } };
            Dictionary<string, ParaVal> response = null;

            Assert.Equal((uint)Comm.ErrInfo.K_ErrorNotConnected, comm.SynSend(ref request, ref response, 1000, 1000));
        }

        /// <summary>
        /// 012's DownloadHex and ReadAndCheck: frames until 继续 goes, the end frame with the file's
        /// checksum, then read-back in 1024-byte blocks compared with the padded image. The ROM
        /// size is not a multiple of 1024, so the last block is a short one (the mended GetReadInfo).
        /// </summary>
        [Fact]
        public void Hex_downloaded_in_frames_reads_back_equal_and_a_different_file_does_not()
        {
            Comm comm = Connect(ESLinkII, StartProbe(ESLinkII));
            // 2500 program bytes in a 3000-byte ROM: read-back goes as 1024 + 1024 + 952, and the
            // byte changed at 2499 falls in the short third block.
            byte[] program = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7 + 3)).ToArray();
            string hex = WriteHex("user.hex", program);
            const int rom_size = 3000;

            Dictionary<string, ParaVal> request = new Dictionary<string, ParaVal>
            {
                { "功能码", ParaVal.GetParaVal("用户程序下载") },
                { "程序文件名", ParaVal.GetParaVal(hex) },
                { "ROM SIZE", ParaVal.GetParaVal(rom_size) },
                { "填充数据", ParaVal.GetParaVal(0x00) },
            };
            int frames = 0;
            // Send keeps adding "继续" to the request while frames remain, so the loop runs until
            // the download is complete.
            do
            {
                Assert.Equal(0xF4, Send(comm, request)["设备状态"].ToInt());
                frames++;
            } while (request.ContainsKey("继续"));
            Assert.Equal(3, frames);
            Assert.Equal(0xF4, Send(comm, "用户程序下载完毕", ("程序文件名", ParaVal.GetParaVal(hex)), ("方式", ParaVal.GetParaVal(1)))["设备状态"].ToInt());

            Assert.Null(ReadBack(comm, hex, rom_size));
            byte[] other = (byte[])program.Clone();
            other[2499] ^= 0xFF;
            Assert.Equal(0x30404, ReadBack(comm, WriteHex("other.hex", other), rom_size));
        }

        /// <summary>012's ReadRomThreadProcess; the 读出状态 the read ended with, or null when all matched.</summary>
        static int? ReadBack(Comm comm, string hex, int rom_size)
        {
            Dictionary<string, ParaVal> request = new Dictionary<string, ParaVal>
            {
                { "功能码", ParaVal.GetParaVal("读出") },
                { "程序文件名", ParaVal.GetParaVal(hex) },
                { "ROM SIZE", ParaVal.GetParaVal(rom_size) },
                { "填充数据", ParaVal.GetParaVal(0xff) },
                { "校验方式", ParaVal.GetParaVal(1) },
            };
            // The cap of 10 stops a read that never ends; 3000 bytes take 3 blocks.
            for (int blocks = 0; blocks < 10; ++blocks)
            {
                Dictionary<string, ParaVal> response = Send(comm, request);
                Assert.Equal(0xF4, response["设备状态"].ToInt());
                // A "读出状态" means the read stopped on a mismatch, and it is returned before any
                // check for "继续".
                if (response.ContainsKey("读出状态"))
                {
                    return response["读出状态"].ToInt();
                }
                if (!response.ContainsKey("继续"))
                {
                    Assert.Equal(0xF4, Send(comm, "读程序结束", ("程序文件名", ParaVal.GetParaVal(hex)), ("校验方式", ParaVal.GetParaVal(1)))["设备状态"].ToInt());
                    return null;
                }
                // Here the position is carried from the reply into the next request.
                request["继续"] = response["继续"];
            }
            throw new Exception("read-back did not end");
        }

        /// <summary>012's DownloadTimingThreadProcess: the padded timing image's checksum matches the probe's.</summary>
        [Fact]
        public void Timing_download_checksum_matches_the_probes()
        {
            Comm comm = Connect(ESLinkII, StartProbe(ESLinkII));
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            string timing = WriteHex("timing.hex", data);
            Assert.Equal(0xF4, Send(comm, "时序下载开始")["设备状态"].ToInt());
            Dictionary<string, ParaVal> request = new Dictionary<string, ParaVal>
            {
                { "功能码", ParaVal.GetParaVal("时序下载") },
                { "时序文件名", ParaVal.GetParaVal(timing) },
                { "区间开始地址", ParaVal.GetParaVal(0) },
                { "区间结束地址", ParaVal.GetParaVal(0x7FF) },
                { "填充数据", ParaVal.GetParaVal(0xff) },
                { "ROM SIZE", ParaVal.GetParaVal(0x800) },
            };
            do
            {
                Assert.Equal(0xF4, Send(comm, request)["设备状态"].ToInt());
            } while (request.ContainsKey("继续"));

            Dictionary<string, ParaVal> end = Send(comm, "时序下载完毕", ("时序文件名", ParaVal.GetParaVal(timing)));

            Assert.Equal(0xF4, end["设备状态"].ToInt());
            // Only the low 16 bits of the two checksums are compared.
            Assert.Equal(end["$HEX文件校验和"].ToUInt() & 0xFFFF, end["时序校验和"].ToUInt() & 0xFFFF);
            // 300 data bytes sum to 32640 (0..255) + 946 (0..43) = 33586, and the 1748 fill bytes
            // of 0xFF add 445740, giving 479326.
            Assert.Equal((uint)data.Sum(b => b) + (0x800u - 300) * 0xFF, end["$HEX文件校验和"].ToUInt());
        }

        /// <summary>Run to a breakpoint: the probe's stop report comes through TCPComm to the callback.</summary>
        [Fact]
        public void Running_chip_reports_its_stop_at_a_breakpoint_through_the_callback()
        {
            Comm comm = Connect(ESLinkII, StartProbe(ESLinkII));
            string hex = WriteHex("run.hex", new byte[0x400]);
            Dictionary<string, ParaVal> request = new Dictionary<string, ParaVal>
            {
                { "功能码", ParaVal.GetParaVal("用户程序下载") },
                { "程序文件名", ParaVal.GetParaVal(hex) },
                { "ROM SIZE", ParaVal.GetParaVal(0x400) },
                { "填充数据", ParaVal.GetParaVal(0x00) },
            };
            do { Send(comm, request); } while (request.ContainsKey("继续"));
            Send(comm, "用户程序下载完毕", ("程序文件名", ParaVal.GetParaVal(hex)), ("方式", ParaVal.GetParaVal(1)));
            Send(comm, "复位");
            Send(comm, "设置PC断点", ("断点地址", ParaVal.GetParaVal(0x150)));
            Dictionary<string, ParaVal> stop = null;
            ManualResetEvent stopped = new ManualResetEvent(false);
            // The callback is registered before "全速运行", so the stop report cannot arrive before
            // it.
            comm.RegCallback((ref Dictionary<string, ParaVal> paras) => { stop = paras; stopped.Set(); return 0; });

            Assert.Equal(0xF4, Send(comm, "全速运行")["设备状态"].ToInt());

            Assert.True(stopped.WaitOne(5000));
            Assert.Equal(0x150, stop["当前PC"].ToInt());
            Assert.Equal(0x14F, stop["上一PC"].ToInt());
            Assert.Equal(0x150, stop["StopWatch"].ToInt());
            Assert.Equal(0x151, Send(comm, "汇编单步")["当前PC"].ToInt());
        }

        /// <summary>012's WriteMemory (address-value triples) and ReadMemory.</summary>
        [Fact]
        public void Memory_written_in_triples_is_read_back()
        {
            Comm comm = Connect(ESLinkII, StartProbe(ESLinkII));
            // Each triple is address high, address low, value: 0x120 = 0x5A and 0x121 = 0xA5.
            // Reading 4 from 0x11F then gives 0, 0x5A, 0xA5, 0.
            byte[] triples = { 0x01, 0x20, 0x5A, 0x01, 0x21, 0xA5 };

            Dictionary<string, ParaVal> written = Send(comm, "导入寄存器数据", ("导入数据数量", ParaVal.GetParaVal(2)), ("导入数据列表", ParaVal.GetParaVal(triples)));
            Dictionary<string, ParaVal> read = Send(comm, "读寄存器段", ("待读寄存器首地址", ParaVal.GetParaVal((uint)0x11F)), ("待读寄存器数量", ParaVal.GetParaVal(4)));

            Assert.Equal(triples, written["导入数据列表"].ToBytes());
            Assert.Equal(new byte[] { 0, 0x5A, 0xA5, 0 }, read["待读寄存器数据"].ToBytes());
        }

        /// <summary>proc_lib_funcs packs start/end pairs big-endian and checks each pair's entries.</summary>
        [Fact]
        public void Lib_funcs_are_packed_and_a_short_entry_is_caught()
        {
            Comm.PartInfo part = new Comm.PartInfo();
            Dictionary<string, ParaVal> paras = new Dictionary<string, ParaVal>
            {
                { "库函数地址列表", ParaVal.GetParaVal(new List<byte[]> { BitConverter.GetBytes(0x100), BitConverter.GetBytes(0x1FF), BitConverter.GetBytes(0x300), BitConverter.GetBytes(0x3FF) }) },
            };
            IcdProc.IcdProc.proc_lib_funcs(ref part, ref paras);
            Assert.Equal(2, paras["$库函数个数"].ToInt());
            Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 1, 0xFF, 0, 0, 3, 0, 0, 0, 3, 0xFF }, paras["$库函数列表"].ToBytes());

            // The second pair's start entry (index 2) is short: the check must look at it, not at entry [i].
            paras["库函数地址列表"] = ParaVal.GetParaVal(new List<byte[]> { new byte[4], new byte[4], new byte[3], new byte[4] });
            FailListener listener = new FailListener();
            // A failed Trace or Debug assertion calls Fail on every listener in Trace.Listeners.
            // Throwing from Fail turns it into an exception that ThrowsAny sees, and Failed shows
            // that the assertion was the cause. Trace.Listeners is global, so the listener is
            // removed in finally.
            Trace.Listeners.Add(listener);
            try
            {
                Assert.ThrowsAny<Exception>(() => IcdProc.IcdProc.proc_lib_funcs(ref part, ref paras));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.True(listener.Failed);
        }

        class FailListener : TraceListener
        {
            public bool Failed;
            public override void Fail(string message, string detail) { Failed = true; throw new InvalidOperationException(message); }
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }
    }
}
