// Part of ProbeSim, the stand-in for the ICD / ES-Link / HR10M probes (see Program.cs).
// Accepts the host on 127.0.0.1, one connection at a time (a new one takes over, as when the
// host re-opens the probe), and passes each frame to the chip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProbeSim
{
    public class Server
    {
        readonly TcpListener listener;
        readonly ProtFile prot;
        readonly Chip chip;
        readonly object write_lock = new object();
        NetworkStream current;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        Server(int port, ProtFile prot, Chip chip)
        {
            this.prot = prot;
            this.chip = chip;
            chip.Push = Push;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Starts a probe of the given device type on 127.0.0.1:port (0 picks one).</summary>
        public static Server Start(int port, uint type, string prot_dir, uint chip_id = 0, uint voltage = 3300)
        {
            ProtFile prot = ProtFile.Load(Path.Combine(prot_dir, type + ".prot"));
            Chip chip = type == 0x701 ? (Chip)new CortexMChip(type, chip_id, voltage) : new Hr8Chip(type);
            Server server = new Server(port, prot, chip);
            server.listener.Start();
            new Thread(server.AcceptLoop) { IsBackground = true, Name = "accept" }.Start();
            return server;
        }

        public void Stop()
        {
            listener.Stop();
            chip.Halt();
            lock (write_lock)
            {
                current?.Close();
            }
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (write_lock)
                    {
                        current?.Close();
                        current = client.GetStream();
                    }
                    new Thread(Serve) { IsBackground = true, Name = "client" }.Start(client);
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    byte[] data = prot.ReadFrame(stream, out int code);
                    if (data == null)
                    {
                        break;
                    }
                    ProtFunction fn = code < 0 ? null : prot.Find(code);
                    if (fn == null)
                    {
                        // Unknown function or bad checksum: a bare command-error status.
                        Send(stream, code < 0 ? 0 : code, new byte[] { (byte)Chip.CommandError });
                        continue;
                    }
                    List<Action> after = new List<Action>();
                    Dictionary<string, object> reply = chip.Handle(fn.Name, prot.Decode(fn, data), after);
                    if (reply != null)
                    {
                        Send(stream, fn.Code, prot.Encode(fn, reply));
                    }
                    foreach (Action a in after)
                    {
                        a();
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        void Send(NetworkStream stream, int code, byte[] data)
        {
            byte[] frame = prot.Frame(code, data);
            lock (write_lock)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>A frame the probe sends on its own (the run-stopped report).</summary>
        void Push(string function, Dictionary<string, object> values)
        {
            ProtFunction fn = prot.Find(function);
            NetworkStream stream;
            lock (write_lock)
            {
                stream = current;
            }
            try
            {
                if (stream != null)
                {
                    Send(stream, fn.Code, prot.Encode(fn, values));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
