/*
 * Relays GDB remote protocol traffic over loopback between a gdb client and a gdb server,
 * answering some packets itself. ResetSocket picks a port with TestTcpPort and listens on it. It
 * starts gdb_fork, which accepts gdb and passes its data to gdb_server_send, then connects to the
 * server and starts gdb_server_fork, which passes server data to gdb_send. While is_first_inst or
 * is_virtual_break is set, gdb_server_send may reply to gdb itself instead of forwarding. gdb_send
 * resends stop replies until gdb acknowledges, through stopped_event, which the other direction
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Net.NetworkInformation;

namespace draleLia.iDebugger32
{
    class SocketAgent
    {
        /// <summary>
        /// Shared by all callers of the static TestTcpPort. It remembers where the last search
        /// stopped, so the next call starts one above the last port returned.
        /// </summary>
        static ushort curr_port = 3000;

        /// <summary>
        /// 找到一个未使用的端口  //？可能不安全
        /// </summary>     
        public static bool TestTcpPort(out string port)
        {
            port = "";
            // Only ports with an active TCP listener are treated as taken; other uses of a port
            // are not checked.
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            //获得TCP监听的端口
            IPEndPoint[] Listeners = properties.GetActiveTcpListeners();
            HashSet<int> ListenPorts = new HashSet<int>();
            foreach (IPEndPoint ip in Listeners)
            {
                ListenPorts.Add(ip.Port);
            }

            //挨着检查端口
            for (ushort i = curr_port; i < 49152; i += 10)  // 范围：3000 ~ 49152;
            {
                // The check uses curr_port, not i. With curr_port 3000 and 3000 listening, 3001 is
                // tried next; if it is free, port becomes "3001" and curr_port becomes 3002. Past
                // 49151 the search wraps to 3000. i advances by 10 from its starting value, which
                // bounds the number of tries; false means none succeeded within them.
                if (!ListenPorts.Contains(curr_port))
                {
                    port = Convert.ToString(curr_port++);
                    return true;
                }

                ++curr_port;
                if (curr_port >= 49152)     //如果没有够的监听端口了，则重头检查
                {
                    curr_port = 3000;
                }
            }

            return false;
        }

        public class RemoteSocketTest
        {
            /// <summary>
            /// These statics are shared by Test and its worker thread, so only one Test may run at
            /// a time.
            /// </summary>
            static int rest_time = 0;
            static string test_port = "";
            static AutoResetEvent stopped_event = new AutoResetEvent(false);

            static void tcp_test_connect()
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Each failed connect sleeps 100 ms and takes 100 from rest_time. A success breaks
                // out with rest_time still positive. Time spent inside Connect itself is not
                // counted.
                while (rest_time > 0)
                {
                    try
                    {
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        //IP地址，端口号
                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Convert.ToInt32(test_port));
                        //关联侦听指定端口
                        socket.Connect(remoteEP);
                        socket.Disconnect(true);
                        socket.Close();
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                        rest_time -= 100;
                        continue;
                    }
                    break;
                }

                stopped_event.Set();
            }

            /// <summary>
            /// Blocks until the worker finishes. Example: timeout 1000 allows ten failed attempts,
            /// after which rest_time is 0 and false is returned. A success on the third attempt
            /// leaves 800 and returns true.
            /// </summary>
            public static bool Test(string port, int timeout)
            {
                rest_time = timeout;
                test_port = port;
                stopped_event.Reset();
                Thread tcp_test_thread = new Thread(tcp_test_connect);
                tcp_test_thread.Start();

                stopped_event.WaitOne(-1);
                return rest_time > 0;
            }
        }

        /// <summary>
        /// socket_agent listens for gdb, gdb_comm is the accepted gdb connection, and
        /// gdb_server_comm is the connection to the gdb server.
        /// </summary>
        Socket socket_agent = null, gdb_comm = null, gdb_server_comm = null;

        Thread gdb_thread = null, gdb_server_thread = null;

        /// <summary>
        /// There is one lock per direction. gdb_send holds gdb_signal while it waits for an
        /// acknowledgment, and that acknowledgment is handled under gdb_server_signal on the other
        /// thread, so the wait does not block it.
        /// </summary>
        object gdb_signal = new object();
        object gdb_server_signal = new object();
        AutoResetEvent stopped_event = new AutoResetEvent(false);


        bool flag = true;
        /// <summary>
        /// A one-character string of byte 3, which gdb_server_send compares with incoming data as
        /// the interrupt request.
        /// </summary>
        string interrupt_cmd = Encoding.ASCII.GetString(new[] { (byte)3 });

        //QEMU或非VMware第一条指令需要处理
        bool is_first_inst = false;

        /// <summary>
        /// When set through VirtualBreak, interrupt and continue packets from gdb are answered here
        /// and not forwarded to the server.
        /// </summary>
        bool is_virtual_break = false;

        public bool VirtualBreak
        {
            get { return is_virtual_break; }
            set { is_virtual_break = value; }
        }

        private string decode(byte[] buf)
        {
            return Encoding.ASCII.GetString(buf);
        }

        /// <summary>
        /// Sends the packet, then waits 100 ms for stopped_event. If gdb_server_send has not yet
        /// seen an acknowledgment, the packet is sent again, and this repeats until it has.
        /// Resetting the event first keeps an older acknowledgment from ending the wait early. A
        /// send error or zero-byte send returns 0.
        /// </summary>
        private int gdb_syn_send(byte[] buf)
        {
            int len = 0;

            stopped_event.Reset();
            do
            {
                try
                {
                    len = gdb_comm.Send(buf);
                }
                catch
                {
                    return 0;
                }
                if (len == 0)
                {
                    return 0;
                }
            }
            while (!stopped_event.WaitOne(100));

            return len;
        }

        /// <summary>
        /// gdb发向gdbserver的请求
        /// </summary>
        /// <param name="buf"></param>
        private void gdb_send(byte[] buf)
        {
            // Waits until gdb has connected, then forwards server data. Stop-reply packets go
            // through gdb_syn_send with retransmission; other data is sent once. A failed or
            // zero-length send is logged and the data is dropped without retry.
            try
            {
                lock (gdb_signal)
                {
                    while (gdb_comm == null || !gdb_comm.Connected)
                    { }

                    int len = 0;

                    string test = decode(buf);

                    if (test == "$T05#b9" || test.StartsWith("$T05thread:01"))
                    {
                        len = gdb_syn_send(buf);
                    }
                    else
                    {
                        len = gdb_comm.Send(buf);
                    }

                    if (len == 0)
                    {
                        throw new Exception();
                    }

                    Logger.TcpMessage("->gdb:" + decode(buf));
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_send error");
            }

        }

        /// <summary>
        /// Returns the number of bytes sent, or 0 without sending for an empty string.
        /// </summary>
        private int tcp_send(Socket conn, string str)
        {
            byte[] buf = Encoding.ASCII.GetBytes(str);

            if (buf != null && buf.Length > 0)
                return conn.Send(buf);

            return 0;
        }

        private void gdb_server_send(byte[] buf)
        {
            // Decides, for each chunk received from gdb, whether to forward it to the server or
            // answer it here. A bare + acknowledgment releases gdb_syn_send and is still
            // forwarded. The tests compare whole chunks, so a packet matches only when it arrives
            // alone in one Receive.
            try
            {
                lock (gdb_server_signal)
                {
                    string test = decode(buf);

                    if (test == "+")
                    {
                        stopped_event.Set();
                    }
                    else if (is_first_inst)
                    {
                        // While is_first_inst is set, gdb's first step request is not forwarded.
                        // The agent sends + and a matching stop reply itself and clears the flag.
                        // Any other packet is forwarded, and the flag stays set.
                        if (test == "$s#73" || test == "+$s#73")
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05#b9");
                            Logger.TcpMessage("first ->gdb server:+$T05#b9");
                            return;
                        }
                        if (test.StartsWith("$vCont;s:1") || test.StartsWith("+$vCont;s:1"))
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05thread:01;#07");
                            Logger.TcpMessage("first ->gdb server:+$T05thread:01;#07");
                            return;
                        }
                        if (test.StartsWith("$vCont;s:0") || test.StartsWith("+$vCont;s:0"))
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05thread:00;#06");
                            Logger.TcpMessage("first ->gdb server:+$T05thread:00;#06");
                            return;
                        }
                        if (test.StartsWith("$vCont;S11:1;c") || test.StartsWith("+$vCont;S11:1;c"))      //qemu多核开启指令
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05thread:01;#07");
                            Logger.TcpMessage("first ->gdb server:+$T05thread:01;#07");
                            return;
                        }
                    }                 
                    else if (is_virtual_break)
                    {
                        // This branch is reached only when is_first_inst is clear, because of the
                        // else-if chain.
                        if (test == interrupt_cmd)          //Virtual break模式，中断时回复带3个冒号的中断返回包(qemu要)
                        {
                            tcp_send(gdb_comm, "$T05#b9");
                            return;
                        }
                        else if (test == "$c#63")           //虚拟Break模式下连续运行，后发来的空指令只回复+
                        {
                            tcp_send(gdb_comm, "+");
                            return;
                        }
                    }
                    
                    // Reached by every chunk not answered above, including a bare +.
                    int len = gdb_server_comm.Send(buf);
                    if (len == 0)
                    {
                        throw new Exception();
                    }
                    Logger.TcpMessage("->gdb server:" + decode(buf));
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_server_send error");
            }
        }

        /// <summary>
        /// 内部socket的客户端线程，等待连接gdb并转发gdb请求，通过gdb_send将数据发给真正的gdbserver
        /// </summary>
        private void gdb_fork()
        {
            byte[] buf = new byte[8192];
            byte[] real_buf = null;
            try
            {
                // Accept blocks until gdb connects. A zero-byte Receive means gdb closed, so the
                // socket is closed and the next pass accepts a new gdb. Any exception, including
                // those from sockets closed by Terminate, ends the thread after logging.
                while (flag)
                {
                    Array.Clear(buf, 0, buf.Length);
                    

                    if (gdb_comm == null || !gdb_comm.Connected)
                        gdb_comm = socket_agent.Accept();
                    int temp_len = gdb_comm.Receive(buf);

                    if (temp_len != 0)
                    {
                        // Only the received bytes are copied, so the comparisons downstream see
                        // the exact chunk without trailing zeros.
                        real_buf = new byte[temp_len];
                        Array.Copy(buf, real_buf, temp_len);

                        
                        gdb_server_send(real_buf);

                    }
                    else
                    {
                        gdb_comm.Close();
                        gdb_comm = null;
                    }
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_fork error");
            }
        }

        private void gdb_server_fork()
        {
            byte[] buf = new byte[8192];
            byte[] real_buf = null;
            try
            {
                while (flag)
                {
                    if (gdb_server_comm != null)
                    {
                        Array.Clear(buf, 0, buf.Length);
                        int temp_len = gdb_server_comm.Receive(buf);

                        // A zero-byte Receive means the server closed. The thread then ends, and
                        // server data is not relayed again until ResetSocket runs.
                        if (temp_len != 0)
                        {
                            real_buf = new byte[temp_len];
                            Array.Copy(buf, real_buf, temp_len);

                            
                            gdb_send(real_buf);

                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_server_fork error");
            }

        }

        internal int ResetSocket(string jlink_port, out string gdb_port)
        {
            // Rebuilds the relay. Old sockets are closed first, then a new listening port is
            // chosen and returned in gdb_port for gdb to connect to. jlink_port is the server's
            // port on 127.0.0.1. Returns 0, or -1 after closing everything on any failure.
            Logger.Log("ResetSocket");
            gdb_port = "";
            try
            {
                Terminate();
                if (!TestTcpPort(out gdb_port))
                {
                    return -1;
                }
                Logger.Log("TestTcpPort完成");

                //内部socket的服务端
                socket_agent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket_agent.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                //IP地址，端口号
                IPEndPoint localEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Convert.ToInt32(gdb_port));
                //关联侦听指定端口
                socket_agent.Bind(localEP);
                //socket排队数为1
                socket_agent.Listen(1);
                //实例化和启动线程
                Logger.Log("socket_agent完成");

                // Must be set after Terminate, which cleared it, and before the threads start, or
                // their loops would exit at once.
                flag = true;
                //启动gdb连接的线程
                gdb_thread = new Thread(new ThreadStart(gdb_fork));
                gdb_thread.IsBackground = true;
                gdb_thread.Start();


                //连接server
                gdb_server_comm = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                gdb_server_comm.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Convert.ToInt32(jlink_port));
                gdb_server_comm.Connect(remoteEP);


                //开启服务端线程
                gdb_server_comm.Send(new byte[] { 43 });
                gdb_server_thread = new Thread(new ThreadStart(gdb_server_fork));
                gdb_server_thread.IsBackground = true;
                gdb_server_thread.Start();
                Logger.Log("gdb_server_comm完成");
            }
            catch (Exception)
            {
                Terminate();
                return -1;
            }

            return 0;
        }

        internal void SetFirstInstFlag()
        {
            // Turns on local handling of gdb's first step request in gdb_server_send; that code
            // clears it once a request matches.
            is_first_inst = true;
        }
        internal int Terminate()
        {
            // Clearing flag and then closing the sockets makes any blocking Accept or Receive in
            // the reader threads throw, which ends them. Close errors are ignored, and 0 is always
            // returned.
            flag = false;
            try
            {
                if (gdb_comm != null)
                    gdb_comm.Close();
                if (gdb_server_comm != null)
                    gdb_server_comm.Close();
                if (socket_agent != null)
                    socket_agent.Close();
                gdb_thread = null;
            }
            catch
            {

            }

            return 0;
        }
    }
}
