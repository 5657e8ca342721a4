/*
 * Test helpers that run the probe simulator and LinkServer as child processes from the test
 * assembly's folder, drive LinkServer through its standard streams, and talk to it over the GDB
 * remote protocol. A Probe is started first: its first output line gives its address, which a
 * Server passes to LinkServer in the COMM_TCP_DEVICES variable along with a free loopback port for
 * GDB. A background thread queues LinkServer's non-blank output lines, and Reply drains that queue
 * to pick out the block for one command. Files writes the Intel HEX images that startup downloads.
 * An Rsp connects to GdbPort only once startup has reached "done".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests start processes and listen on loopback ports: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkServer.Tests
{
    /// <summary>Starts the programs beside the tests, under Mono where the tests run under Mono.</summary>
    static class Programs
    {
        /// <summary>
        /// The programs are expected beside the test assembly, and this folder is also their
        /// working directory.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(Programs).Assembly.Location);

        public static Process Start(string exe, string args, bool redirect_input, Dictionary<string, string> env = null)
        {
            // Only the Mono runtime defines Mono.Runtime. There the exe runs as mono's first
            // argument with its path quoted, so "LinkServer.exe" with args "x" becomes mono
            // "<Dir>/LinkServer.exe" x.
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo info = new ProcessStartInfo(mono ? "mono" : Path.Combine(Dir, exe), (mono ? "\"" + Path.Combine(Dir, exe) + "\" " : "") + args);
            info.WorkingDirectory = Dir;
            info.UseShellExecute = false;
            info.RedirectStandardInput = redirect_input;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            // This is set before the caller's entries are copied, so an env entry with the same
            // key replaces it.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null)
            {
                foreach (var kv in env)
                {
                    info.EnvironmentVariables[kv.Key] = kv.Value;
                }
            }
            return Process.Start(info);
        }

        public static void Stop(Process p)
        {
            // Exceptions are swallowed, for example when the process exits between the HasExited
            // check and Kill. The wait is capped at 5 s, and the process is disposed either way.
            try
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
            }
            p.Dispose();
        }

        public static int FreePort()
        {
            // Binding port 0 makes the OS pick an unused port. The listener is stopped before
            // returning so that the caller's process can bind the port later.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The probe stand-in (stubs/ProbeSim) as the ES-Link ARM probe, type 0x701.</summary>
    sealed class Probe : IDisposable
    {
        readonly Process process;
        public readonly string Name;

        public Probe(uint voltage = 3300, uint chip_id = 0x12345678)
        {
            // Port 0 lets the simulator choose its own port. The voltage is in mV and the chip id
            // is passed as lowercase hex.
            process = Programs.Start("ProbeSim.exe", string.Format("--port 0 --type 0x701 --chip-id 0x{0:x} --voltage {1}", chip_id, voltage), false);
            string first = null;
            // ReadLine runs on its own thread so that a simulator that never prints can be given
            // up on after the 20 s Join. It is a background thread so that it cannot keep the test
            // host alive.
            Thread reader = new Thread(() => first = process.StandardOutput.ReadLine()) { IsBackground = true };
            reader.Start();
            Assert.True(reader.Join(20000), "ProbeSim did not start");
            Assert.True(first != null && first.StartsWith("listening on "), "ProbeSim: " + first);
            Name = first.Substring("listening on ".Length).Trim();
        }

        public int Port { get { return int.Parse(Name.Substring(Name.LastIndexOf(':') + 1)); } }

        public void Dispose()
        {
            Programs.Stop(process);
        }
    }

    /// <summary>
    /// LinkServer.exe started as 006's ServerManager starts it: "--remote-debug --multi -c :port
    /// target", commands on stdin, replies read back block by block.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by the reader thread and emptied by Reply. CompleteAdding at end of output makes
        /// TryTake fail at once instead of waiting.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Chosen before the process starts, because it is passed as "-c :port".
        /// </summary>
        public readonly int GdbPort = Programs.FreePort();

        public Server(Probe probe)
        {
            var env = new Dictionary<string, string>();
            if (probe != null)
            {
                env["COMM_TCP_DEVICES"] = probe.Name;
            }
            process = Programs.Start("LinkServer.exe", "--remote-debug --multi -c :" + GdbPort + " \"iDebugTarget.exe\"", true, env);
            // Without AutoFlush, a Send could sit in the writer's buffer and its Reply would time
            // out.
            process.StandardInput.AutoFlush = true;
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    // Blank lines are dropped, so a reply made only of blank lines comes back as
                    // an empty list.
                    if (line.Trim().Length > 0)
                    {
                        lines.Add(line);
                    }
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        public bool HasExited { get { return process.WaitForExit(0); } }

        public bool WaitForExit(int ms) { return process.WaitForExit(ms); }

        public void CloseInput() { process.StandardInput.Close(); }

        /// <summary>Sends one command with its "key = value" lines.</summary>
        public void Send(string command, params string[] parameters)
        {
            StringBuilder sb = new StringBuilder();
            // For example, Send("status") writes "($send) status\n($send end)\n".
            sb.Append("($send) ").Append(command).Append('\n');
            foreach (string p in parameters)
            {
                sb.Append(p).Append('\n');
            }
            sb.Append("($send end)\n");
            process.StandardInput.Write(sb.ToString());
        }

        /// <summary>The lines between "($receive)command" and "($receive end)"; null when none comes in time.</summary>
        public List<string> Reply(string command, int ms = 20000)
        {
            // The remaining time is clamped at 0, so once the deadline passes TryTake only takes
            // lines already queued. Lines before the matching header are discarded, including
            // blocks for other commands. An end line with no header open is ignored, and a
            // repeated header starts the block over.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            List<string> block = null;
            string line;
            // TryTake fails on timeout, or when output has ended and the queue is empty. Either
            // way the result is null.
            while (lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (line == "($receive)" + command)
                {
                    block = new List<string>();
                }
                else if (line == "($receive end)")
                {
                    if (block != null)
                    {
                        return block;
                    }
                }
                else if (block != null)
                {
                    block.Add(line);
                }
            }
            return null;
        }

        public List<string> Call(string command, params string[] parameters)
        {
            Send(command, parameters);
            return Reply(command);
        }

        /// <summary>Polls status as 006 does until done or an error; returns every status line seen.</summary>
        public List<string> PollStatus(int ms = 40000)
        {
            // Each round records only the first line of a status reply and stops on "done" or on
            // any line containing "error". If the deadline passes first, the lines seen so far are
            // returned, so callers check Last().
            List<string> seen = new List<string>();
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                // Before the first status the reply holds only blank lines: none is seen.
                Send("status");
                List<string> reply = Reply("status", 500);
                if (reply != null && reply.Count > 0)
                {
                    seen.Add(reply[0]);
                    if (reply[0] == "done" || reply[0].Contains("error"))
                    {
                        return seen;
                    }
                }
                Thread.Sleep(100);
            }
            return seen;
        }

        public void Dispose()
        {
            Programs.Stop(process);
        }
    }

    /// <summary>Files the startup job downloads: Intel HEX images written for each test.</summary>
    sealed class Files : IDisposable
    {
        /// <summary>
        /// A fresh GUID gives each instance its own temp folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "LinkServer.Tests." + Guid.NewGuid().ToString("N"));

        public Files()
        {
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// A Cortex-M image at 0: initial SP 0x20001000, reset vector 0x41 (Thumb), then 128 NOPs
        /// from 0x40 to 0x13F and a branch to itself.
        /// </summary>
        public string Program()
        {
            List<byte> image = new List<byte>();
            image.AddRange(BitConverter.GetBytes(0x20001000u));
            image.AddRange(BitConverter.GetBytes(0x00000041u));
            // Zero padding of 0x40 - 8 = 0x38 bytes brings the code to 0x40. The 128 two-byte NOPs
            // fill 0x40 to 0x13F, which puts the branch at 0x140.
            image.AddRange(new byte[0x40 - 8]);
            for (int i = 0; i < 128; i++)
            {
                // The Thumb NOP 0xBF00 in little-endian order.
                image.AddRange(new byte[] { 0x00, 0xBF });
            }
            image.AddRange(new byte[] { 0xFE, 0xE7 });   // b . : the core runs until stopped
            return Hex("program.hex", 0, image.ToArray());
        }

        public string Hex(string name, uint address, byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            // Each data record holds up to 16 bytes. Only the low 16 bits of the address are
            // written, and no extended-address records are emitted.
            for (int off = 0; off < data.Length; off += 16)
            {
                int n = Math.Min(16, data.Length - off);
                uint a = address + (uint)off;
                List<byte> rec = new List<byte> { (byte)n, (byte)(a >> 8), (byte)a, 0 };
                rec.AddRange(data.Skip(off).Take(n));
                // The checksum is the two's complement of the byte sum. For the bytes 1, 2, 3, 4
                // at 0, the record is 04 00 00 00 01 02 03 04, its sum is 0x0E, and the checksum
                // is 0xF2.
                rec.Add((byte)(-rec.Sum(b => b) & 0xFF));
                sb.Append(':').Append(string.Concat(rec.Select(b => b.ToString("X2")))).Append('\n');
            }
            // End-of-file record: its single byte 0x01 gives the checksum 0xFF.
            sb.Append(":00000001FF\n");
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        public void Dispose()
        {
            // Deletion errors are ignored so that Dispose never throws.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    /// <summary>A bare GDB remote-protocol client, for packets the tests check byte by byte.</summary>
    sealed class Rsp : IDisposable
    {
        readonly TcpClient client = new TcpClient();
        readonly NetworkStream stream;

        public Rsp(int port)
        {
            client.Connect(IPAddress.Loopback, port);
            // If no byte arrives within 10 s, a blocked ReadByte throws instead of hanging the
            // test.
            client.ReceiveTimeout = 10000;
            stream = client.GetStream();
        }

        /// <summary>Sends $packet#xx, its last later bytes in a second write, and returns the payload of the reply packet.</summary>
        public string Packet(string payload, int later = 0)
        {
            // The checksum is the byte sum mod 256 in two lowercase hex digits. "?" (0x3F) becomes
            // "$?#3f", and with later = 2 "$?#" goes first and "3f" follows 500 ms later.
            int sum = Encoding.ASCII.GetBytes(payload).Sum(b => b) & 0xFF;
            byte[] data = Encoding.ASCII.GetBytes("$" + payload + "#" + sum.ToString("x2"));
            stream.Write(data, 0, data.Length - later);
            if (later > 0)
            {
                Thread.Sleep(500);
                stream.Write(data, data.Length - later, later);
            }
            StringBuilder reply = new StringBuilder();
            int c;
            // Bytes before '$', such as an acknowledgement '+', are skipped. -1 means the
            // connection closed, which fails the test.
            while ((c = stream.ReadByte()) != '$')
            {
                Assert.NotEqual(-1, c);
            }
            while ((c = stream.ReadByte()) != '#')
            {
                Assert.NotEqual(-1, c);
                reply.Append((char)c);
            }
            // The two checksum digits of the reply are consumed but not checked.
            stream.ReadByte();
            stream.ReadByte();
            return reply.ToString();
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
