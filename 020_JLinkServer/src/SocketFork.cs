/*
 * Serves one TCP client at a time on a loopback port from its own thread. It passes each received
 * chunk to a ServerMachine and sends back whatever replies that machine queued. Fork owns the
 * loop: it opens the listener, accepts, receives, runs the machine synchronously and drains its
 * SendBuffer. Close shuts the sockets to end that loop, and Send writes to the current client
 * socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JLinkServer
{
	public class SocketFork
	{
		private readonly Thread iFork;
		private Socket iListenSocket;
		private Socket iRemoteSocket;
    private byte[] iSocketBuffer;
    private Object safe_visitor;

		private readonly Int32 iPort;
    private ServerMachine iServerMachine;
    public ServerMachine ServerMachine {
      get {
        return iServerMachine;
      }
    }

		public SocketFork(Int32 Port)
		{
			iPort = Port;
			iFork = new Thread(this.Fork);
      safe_visitor = new Object();
		}

		public void Fork()
		{
			try {

				this.RemoteOpen();

				// Each Receive result is handed on as one chunk, so a message larger than the
				// buffer or split by TCP reaches the machine across several calls.
				iSocketBuffer = new byte[16385];
        
				iServerMachine = new ServerMachine(this);


				iRemoteSocket = iListenSocket.Accept();
				while (true) {
					try {
						Array.Clear(iSocketBuffer, 0, iSocketBuffer.Count());
						if (!iRemoteSocket.Connected) {
							iRemoteSocket = iListenSocket.Accept();
						}

						Int32 iReceived = iRemoteSocket.Receive(iSocketBuffer);
              
						// Zero bytes means the peer closed the connection, so the socket is closed
						// and the loop waits for the next client.
						if (iReceived == 0) {
							iRemoteSocket.Close();
							iRemoteSocket = iListenSocket.Accept();
							continue;
						}


            byte[] recvBuf = new byte[iReceived];
            
            System.Buffer.BlockCopy(iSocketBuffer, 0, recvBuf, 0, iReceived);
						Logger.LogRecieve(recvBuf);

            
            // recv thead
            lock (Constants.Signal_RecieveBuffer) {
              iServerMachine.RecieveBuffer.Enqueue(recvBuf);
              iServerMachine.SendBuffer.Clear();
            }
            iServerMachine.RecieveProc();

						lock (Constants.Signal_SendBuffer) {
							while (iServerMachine.SendBuffer.Count > 0) {
								Send(iServerMachine.SendBuffer.Dequeue());
							}
						}

						
					}
					catch (SocketException ex) {
            Logger.LogException(ex);
            
					}
				}

			} catch (Exception ex) {
        Logger.LogException(ex);
      }
			finally {
				if (iListenSocket != null) {
					iListenSocket.Close();
				}
				if (iRemoteSocket != null) {
					iRemoteSocket.Close();
				}
			}
		}

    public void RemoteOpen()
		{
      try {
        iListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        iListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);


        IPEndPoint ep_server = new IPEndPoint(IPAddress.Parse("127.0.0.1"), iPort);

        iListenSocket.Bind(ep_server);
        iListenSocket.Listen(1);

        Logger.LogMessage(String.Format("Listening {0} on port {1}", ep_server.Address.ToString(), ep_server.Port));
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
			
		}

		public void Start()
		{
			iFork.Start();
		}

		public void Close()
		{
			if (iRemoteSocket != null)
				iRemoteSocket.Close();
			if (iListenSocket != null)
				iListenSocket.Close();
			// Closing the sockets ends a Fork that is blocked in Accept or Receive; Abort ends one
			// that has not ended within a second (aborting a thread that is ending on its own stops
			// Mono with a fatal assertion).
			if (iFork != null && !iFork.Join(1000))
				iFork.Abort();
		}

    /// <summary>
    /// A null array is ignored and a send of 0 bytes is logged as ESOCKET_FAILED. Exceptions, such
    /// as a send before any client connected, are logged and swallowed.
    /// </summary>
    public void Send(byte[] send)
		{
			try {
                if (send == null)
                    return;
				Logger.LogSend(Encoding.Default.GetString(send));
				int iRet = iRemoteSocket.Send(send);
				if (iRet == 0) {
          Logger.LogError(Constants.ESOCKET_FAILED, int.MinValue);
				}
			}
			catch (Exception ex) {
        Logger.LogException(ex);
				
			}
    }

    public void Send(string send)
    {
      try {
        Logger.LogSend(send);
        byte[] SendMsg = Encoding.Default.GetBytes(send);
        int iRet = iRemoteSocket.Send(SendMsg);
        if (iRet == 0) {
          Logger.LogError(Constants.ESOCKET_FAILED, int.MinValue);
        }
      } catch (Exception ex) {
        Logger.LogException(ex);

      }
    }
	}
}
