/*
 * Serves one TCP client on the loopback address from a background thread. Start reads the port
 * from the arguments and starts the thread. Fork opens the listener, accepts a single connection,
 * then hands each received chunk to a ServerMachine and writes back every reply it queued. The
 * loop ends on a detach request, a closed peer or an exception, which is logged. The Send
 * overloads write to the accepted socket and log errors instead of throwing them.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace LinkServer
{
    public class SocketFork
    {
        /// <summary>
        /// Started only by Start, after HandleOption has set iPort, so Fork binds the requested
        /// port.
        /// </summary>
        private readonly Thread iFork;
        private readonly Proxy iProxy;
        private Socket iListenSocket;
        private Socket iRemoteSocket;
        private int iPort;
        private byte[] iSocketBuffer;
        private object safe_visitor;
        private ServerMachine iServerMachine;
        public ServerMachine ServerMachine
        {
            get
            {
                return iServerMachine;
            }
        }

        public SocketFork(Proxy iProxy)
        {
            this.iFork = new Thread(Fork);
            this.iProxy = iProxy;
            safe_visitor = new object();
        }

        public void Fork()
        {
            try
            {
                RemoteOpen();
                // One byte more than SocketBufferSize, so a single Receive returns at most 16385
                // bytes.
                iSocketBuffer = new byte[iConstants.SocketBufferSize + 1];//16K
                iServerMachine = new ServerMachine(iProxy);
                // Blocks until a client connects. If RemoteOpen failed, this throws, and the outer
                // catch logs the exception and ends the thread.
                iRemoteSocket = iListenSocket.Accept();
                while (true)
                {
                    // Checked only between receives, so a detach is seen only after the blocking
                    // Receive returns.
                    if (iProxy.HasDetach)
                    {
                        break;
                    }

                    Array.Clear(iSocketBuffer, 0, iSocketBuffer.Count());
                    int iLength = iRemoteSocket.Receive(iSocketBuffer);
                    DateTime datetime0 = DateTime.Now;
                    Log.Ins.LogMessage(string.Format("[RecieveTime]{0}:{1}:{2}:{3}", datetime0.Hour, datetime0.Minute, datetime0.Second, datetime0.Millisecond));
                    // A zero-length receive means the peer closed, so the loop ends.
                    if (iLength == 0)
                    {
                        break;
                    }

                    // Only the iLength received bytes are passed on, and a TCP chunk may hold part
                    // of a message or several messages.
                    byte[] Recieve = new byte[iLength];
                    Buffer.BlockCopy(iSocketBuffer, 0, Recieve, 0, iLength);
                    Log.Ins.LogRecieve(Recieve);
                    lock (safe_visitor)
                    {
                        iServerMachine.RecieveBuffer.Enqueue(Recieve);
                        // Emptying SendBuffer here means the loop below sends only what
                        // RecieveProc queues for this chunk.
                        iServerMachine.SendBuffer.Clear();
                    }

                    iServerMachine.RecieveProc();
                    lock (safe_visitor)
                    {
                        while (iServerMachine.SendBuffer.Count() > 0)
                        {
                            Send(iServerMachine.SendBuffer.Dequeue());
                        }
                    }

                    DateTime datetime1 = DateTime.Now;
                    Log.Ins.LogMessage(string.Format("[SendTime]{0}:{1}:{2}:{3}", datetime1.Hour, datetime1.Minute, datetime1.Second, datetime1.Millisecond));
                }
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
            }
        }

        public void RemoteOpen()
        {
            try
            {
                iListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                iListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPEndPoint iRemoteIPEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), iPort);
                iListenSocket.Bind(iRemoteIPEP);
                iListenSocket.Listen(1);
                Log.Ins.LogMessage(string.Format("Listening {0} on port {1}", iRemoteIPEP.Address.ToString(), iRemoteIPEP.Port));
                // Reached only when every step above succeeded; otherwise the exception is logged
                // and swallowed.
                iProxy.SpitStatus(iConstants.Cmd.Status, "done");
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
            }
        }

        public void HandleOption(string[] args)
        {
            foreach (string arg in args)
            {
                // ":3333" sets the port to 3333, and a later ':' argument overrides an earlier
                // one. An empty argument throws at arg[0], and a non-numeric one throws in
                // int.Parse; both exceptions leave Start.
                if (arg[0] == ':')
                {
                    iPort = int.Parse(arg.Substring(1));
                    continue;
                }
            }
        }

        public void Start(string[] args)
        {
            HandleOption(args);
            iFork.Start();
        }

        public void Send(byte[] send)
        {
            try
            {
                // A null payload is skipped. A zero result or any exception is only logged and
                // never rethrown.
                if (send == null)
                {
                    return;
                }

                Log.Ins.LogSend(Encoding.Default.GetString(send));
                int result = iRemoteSocket.Send(send);
                if (result == 0)
                {
                    Log.Ins.LogError(string.Format("Send<{0}> Failed.", Encoding.Default.GetString(send)));
                }
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
            }
        }

        public void Send(string send)
        {
            try
            {
                Log.Ins.LogSend(send);
                // Uses Encoding.Default, the same encoding the byte overload uses for logging. A
                // null string throws in GetBytes, and the exception is logged.
                byte[] content = Encoding.Default.GetBytes(send);
                int result = iRemoteSocket.Send(content);
                if (result == 0)
                {
                    Log.Ins.LogError(string.Format("Send<{0}> Failed.", send));
                }
            }
            catch (Exception e)
            {
                Log.Ins.LogException(e);
            }
        }
    }
}
