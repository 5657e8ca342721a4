using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LinkServer.Tests
{
    /// <summary>The commtest command: ReadLines opens the CommT dialog, whose buttons talk to the probe.</summary>
    public class CommTestTests
    {
        /// <summary>Passes frames between LinkServer and the probe and notes the function code of each request.</summary>
        sealed class Relay : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly int target;
            readonly List<TcpClient> clients = new List<TcpClient>();
            public readonly List<int> Codes = new List<int>();

            public Relay(int target)
            {
                this.target = target;
                listener.Start();
                new Thread(Accept) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            void Accept()
            {
                try
                {
                    while (true)
                    {
                        TcpClient host = listener.AcceptTcpClient();
                        TcpClient probe = new TcpClient();
                        probe.Connect(IPAddress.Loopback, target);
                        lock (clients)
                        {
                            clients.Add(host);
                            clients.Add(probe);
                        }
                        Pump(probe.GetStream(), host.GetStream(), null);
                        Pump(host.GetStream(), probe.GetStream(), Codes);
                    }
                }
                catch (Exception)
                {
                }
            }

            static void Pump(Stream from, Stream to, List<int> codes)
            {
                new Thread(() =>
                {
                    try
                    {
                        byte[] head = new byte[8];
                        while (Read(from, head, 0, 8))
                        {
                            byte[] frame = new byte[(head[4] << 8) | head[5]];
                            head.CopyTo(frame, 0);
                            if (!Read(from, frame, 8, frame.Length - 8))
                            {
                                break;
                            }
                            if (codes != null)
                            {
                                lock (codes)
                                {
                                    codes.Add((frame[6] << 8) | frame[7]);
                                }
                            }
                            to.Write(frame, 0, frame.Length);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            static bool Read(Stream s, byte[] buf, int offset, int count)
            {
                while (count > 0)
                {
                    int n = s.Read(buf, offset, count);
                    if (n <= 0)
                    {
                        return false;
                    }
                    offset += n;
                    count -= n;
                }
                return true;
            }

            public void Dispose()
            {
                listener.Stop();
                lock (clients)
                {
                    clients.ForEach(c => c.Close());
                }
            }
        }

        [Fact]
        public void CommTest_DialogButtonsSendTheirFunctions()
        {
            using (Probe probe = new Probe())
            using (Relay relay = new Relay(probe.Port))
            using (Files files = new Files())
            {
                global::LinkServer.Proxy proxy = new global::LinkServer.Proxy(new[] { "-c" });
                proxy.iMetadata.SetMetadata("DeviceName", "127.0.0.1:" + relay.Port);
                proxy.iMetadata.SetMetadata("FirmwareFile", files.Program());

                List<string> clicked = new List<string>();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.OfType<global::LinkServer.CommT>().FirstOrDefault();
                    if (dialog == null)
                    {
                        return;
                    }
                    timer.Stop();
                    foreach (string name in new[] { "Hand", "LoadFirmwareStart", "LoadFirmware", "ChangeDevice" })
                    {
                        ((Button)dialog.Controls.Find(name, true).Single()).PerformClick();
                        clicked.Add(name);
                    }
                    // The status block after commtest then reports done, which ends ReadLines.
                    proxy.SpitStatus(global::LinkServer.iConstants.Cmd.Status, "done");
                    dialog.Close();
                };

                TextReader stdin = Console.In;
                TextWriter stdout = Console.Out;
                StringWriter output = new StringWriter();
                try
                {
                    Console.SetIn(new StringReader("($send) commtest\n($send end)\n($send) status\n($send end)\n"));
                    Console.SetOut(output);
                    timer.Start();
                    global::LinkServer.LinkServer.ReadLines(proxy);
                }
                finally
                {
                    timer.Dispose();
                    Console.SetIn(stdin);
                    Console.SetOut(stdout);
                }

                Assert.Equal(4, clicked.Count);
                List<int> codes;
                lock (relay.Codes)
                {
                    codes = relay.Codes.ToList();
                }
                // Handshake, Bootloader开始, 发送新固件 (one frame here), 设备类切换.
                Assert.Equal(new[] { 0x01, 0x45, 0x46, 0x5A }, codes);
                Assert.Contains("done", output.ToString());
            }
        }
    }
}
