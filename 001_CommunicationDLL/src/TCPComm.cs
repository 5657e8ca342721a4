/*
 * Gives FrameStreamDevice its byte link to a TCP probe. OpenLink connects within 3 s and keeps the
 * client and its stream. ReadLink and WriteLink move raw bytes over that stream, and CloseLink
 * drops both. Instance holds one client field, so it carries one connection at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;

namespace CommunicationDLL
{
    /// <summary>
    /// A probe reached over TCP: DeviceManager.GetDevice hands every name with a ':' ("host:port",
    /// such as "127.0.0.1:5000") to the one Instance. The frames are the same as over USB.
    /// GetDeviceList names the TCP probes to list: the lines of tcp_devices.ini beside this
    /// assembly and the entries of the COMM_TCP_DEVICES environment variable (';' or ','
    /// between names).
    /// </summary>
    internal class TCPComm : FrameStreamDevice
    {
        public static readonly TCPComm Instance = new TCPComm();

        public const string DevicesFile = "tcp_devices.ini";
        public const string DevicesVariable = "COMM_TCP_DEVICES";
        const int connect_timeout = 3000;

        TcpClient client;
        NetworkStream stream;

        public override byte GetDeviceType()
        {
            return (byte)DeviceType.DT_TCP;
        }

        public string[] GetDeviceList()
        {
            List<string> names = new List<string>();
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".", DevicesFile);
            if (File.Exists(file))
            {
                names.AddRange(File.ReadAllLines(file));
            }
            names.AddRange((Environment.GetEnvironmentVariable(DevicesVariable) ?? "").Split(';', ','));
            // Each entry is trimmed and kept only if it has a ':' and does not start with '#', so
            // blank lines and empty split pieces drop out; duplicates from the file and the
            // variable are listed once.
            return names.Select(n => n.Trim()).Where(n => n.Contains(":") && !n.StartsWith("#")).Distinct().ToArray();
        }

        protected override bool OpenLink(string name)
        {
            int colon = name.LastIndexOf(':');
            string host = name.Substring(0, colon);
            int port = int.Parse(name.Substring(colon + 1));

            TcpClient c = new TcpClient();
            IAsyncResult pending = c.BeginConnect(host, port, null, null);
            // A connect that has not finished within 3000 ms, or that failed, closes the client
            // and reports failure instead of blocking.
            if (!pending.AsyncWaitHandle.WaitOne(connect_timeout) || !c.Connected)
            {
                c.Close();
                return false;
            }
            c.EndConnect(pending);
            c.NoDelay = true;
            client = c;
            stream = c.GetStream();
            return true;
        }

        protected override void CloseLink()
        {
            if (client != null)
            {
                client.Close();
                client = null;
                stream = null;
            }
        }

        protected override int ReadLink(byte[] buf, int offset, int count)
        {
            NetworkStream s = stream;
            // After CloseLink has cleared the stream, this returns 0, as PacketDevice does when
            // its link closes.
            return s == null ? 0 : s.Read(buf, offset, count);
        }

        protected override void WriteLink(byte[] buf, int w_time_out)
        {
            // A timeout of 0 or less means the write waits without limit.
            stream.WriteTimeout = w_time_out <= 0 ? System.Threading.Timeout.Infinite : w_time_out;
            stream.Write(buf, 0, buf.Length);
        }
    }
}
