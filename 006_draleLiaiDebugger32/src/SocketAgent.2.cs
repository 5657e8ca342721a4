/*
 * Relays GDB remote-protocol traffic over loopback TCP between a GDB front end and a GDB server,
 * answering some packets itself. ResetSocket listens on a port found by TestTcpPort, connects to
 * the given server port and starts two background threads. gdb_fork feeds front-end data to
 * gdb_server_send, and gdb_server_fork feeds server data to gdb_send. The flag field stops both
 * loops, stopped_event ties a stop reply to its '+' acknowledgement, and two more flags make
 * gdb_server_send reply locally.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace draleLia.iDebugger32
{
	class SocketAgent
	{
		/// <summary>
		/// When true, gdb_server_send answers an interrupt byte and a $c#63 continue itself instead
		/// of passing them to the server.
		/// </summary>
		public bool VirtualBreak
		{
			get
			{
				return is_virtual_break;
			}

			set
			{
				is_virtual_break = value;
			}
		}

		#region 静态变量
		/// <summary>
		/// Static, so every SocketAgent shares one search position; each successful TestTcpPort
		/// moves it one past the port it returned.
		/// </summary>
		private static ushort curr_port = 3000; //当前尝试的TCP端口
		#endregion

		#region 内部类
		/// <summary>
		/// Polls a loopback port until a TCP connect succeeds or a time budget runs out. All three
		/// fields are static, so calls must not overlap; Test blocks with no timeout until
		/// tcp_test_connect sets stopped_event.
		/// </summary>
		public class RemoteSocketTest
		{
			/// <summary>
			/// 检测是否超时
			/// </summary>
			/// <param name="timeout">超时时间(ms)</param>
			/// <returns>是否测试成功</returns>
			public static bool Test(string port,int timeout)
			{
				rest_time = timeout;
				test_port = port;
				stopped_event.Reset();
				System.Threading.Thread test_thread = new System.Threading.Thread(tcp_test_connect);
				test_thread.Start();
				stopped_event.WaitOne(-1);//等待信号
				// Each failed connect costs 100 ms of budget. For example, timeout 250 allows
				// attempts at 250, 150 and 50, then reaches -50 and returns false; a timeout of 0
				// makes no attempt.
				return rest_time > 0;
			}

			private static int rest_time = 0;
			private static string test_port = "";
			private static void tcp_test_connect()
			{
				System.Net.Sockets.Socket remote_socket_test = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream,
				System.Net.Sockets.ProtocolType.Tcp);
				while (rest_time > 0)
				{
					//若成功做短连接就断开 
					try
					{
						remote_socket_test.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
						System.Net.IPEndPoint remote_ip_test = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), Convert.ToInt32(test_port));
						remote_socket_test.Connect(remote_ip_test);
						remote_socket_test.Disconnect(true);
						remote_socket_test.Close();
					}
					catch (System.Exception)
					{
						Thread.Sleep(100);
						rest_time -= 100;
						continue;
					}
					// Reached only after a connect succeeds, which leaves rest_time positive, so
					// Test returns true.
					break;
				}
				// Set on both the success and the timeout path, which ends the wait in Test.
				stopped_event.Set();
			}

			private static System.Threading.AutoResetEvent stopped_event = new System.Threading.AutoResetEvent(false);
		}
		#endregion

		#region 成员变量
		private System.Net.Sockets.Socket socket_agent = null;	//代理
		private System.Net.Sockets.Socket gdb_comm = null;	//gdb端
		/// <summary>
		/// Connection to the server on jlink_port; ResetSocket creates it before gdb_server_thread
		/// starts reading from it.
		/// </summary>
		private System.Net.Sockets.Socket gdb_server_comm = null;	//gdb_server端
		private System.Threading.Thread gdb_thread = null;	//消息线程
		private System.Threading.Thread gdb_server_thread = null;	//消息线程
		/// <summary>
		/// The two lock objects serialize sends toward the front end and toward the server. Because
		/// they are separate, gdb_syn_send can wait for an acknowledgement under gdb_signal while
		/// gdb_fork delivers that '+' under gdb_server_signal.
		/// </summary>
		private object gdb_signal = new object();	//信号
		private object gdb_server_signal = new object();//信号
		private System.Threading.AutoResetEvent stopped_event = new System.Threading.AutoResetEvent(false);	//运行停止事件
		/// <summary>
		/// Read by both forwarding loops and by gdb_send, which stop once it is false; ResetSocket
		/// therefore sets it back to true before starting the threads.
		/// </summary>
		private bool flag = true;//是否启用转发
		/// <summary>
		/// While true, the next matching step or continue command from the front end gets a locally
		/// built stop reply and never reaches the server.
		/// </summary>
		private bool is_first_inst = false;	//是否是调试进程的第一个指令
		private bool is_virtual_break = false;	//是否是虚拟断点(用于虚拟断点局部变量的显示)
		#endregion

		#region 成员方法

		/// <summary>
		/// 查找未被占用的TCP端口
		/// </summary>
		/// <param name="port">找到的端口</param>
		/// <returns>是否找到</returns>
		public static bool TestTcpPort(out string port)
		{
			port = "";
			System.Net.NetworkInformation.IPGlobalProperties ip_properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
			System.Net.IPEndPoint[] listeners = ip_properties.GetActiveTcpListeners();
			HashSet<int> used_ports = new HashSet<int>();
			foreach (System.Net.IPEndPoint ep in listeners)
			{
				used_ports.Add(ep.Port);
			}
			// Only ports with an active listener count as used. The counter i limits the number of
			// tries, while curr_port is the port tested: from 3000 the loop makes at most 4616
			// tries, covering 3000 to 7615.
			for (ushort i = curr_port; i < 49152; i += 10)
			{
				if (!used_ports.Contains(curr_port))
				{
					port = Convert.ToString(curr_port++);
					return true;
				}
				curr_port++;
				// Wraps the search back to 3000, so curr_port stays below 49152.
				if (curr_port >= 49152)
				{
					curr_port = 3000;
				}
			}
			return false;
		}

		/// <summary>
		/// 创造TCP监听
		/// </summary>
		/// <param name="jlink_port">jlink端口</param>
		/// <param name="gdb_port">gdb端口</param>
		/// <returns>是否创造成功</returns>
		internal int ResetSocket(string jlink_port, out string gdb_port)
		{
			gdb_port = "";
       		Logger.Log("ResetSocket");
			try
			{
				// Tears down any previous session first, so its sockets are closed and its loops
				// stopped before new objects take the fields.
				Terminate();
				if(!TestTcpPort(out gdb_port))
					return -1;
				Logger.Log("TestTcpPort完成");
				//创建socket
				socket_agent = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream,
				System.Net.Sockets.ProtocolType.Tcp);
				//激活地址重新使用
				socket_agent.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);		
				System.Net.IPEndPoint iep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), Convert.ToInt32(gdb_port));//gdb开始创造服务 (IP为127.0.0.1)
				// Bind throws if another process has taken the port since TestTcpPort checked it;
				// the catch then cleans up and the method returns -1.
				socket_agent.Bind(iep);	//绑定端口
				socket_agent.Listen(1);	//设置为一客户端

				Logger.Log("socket_agent完成");


				flag = true;
				//等待连接
				gdb_thread = new Thread(gdb_fork);	//匿名线程
				gdb_thread.IsBackground = true;	//设置为后台线程(否则关闭时这个线程会残留，下次启动又会监听端口故而启动失败)
            	gdb_thread.Start();

				
				//连接GDB
				gdb_server_comm = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream,
				System.Net.Sockets.ProtocolType.Tcp);
				gdb_server_comm.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
				System.Net.IPEndPoint cep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), Convert.ToInt32(jlink_port));//发送到服务端口jlink_port
				gdb_server_comm.Connect(cep);
				//GDB需要此话语启动服务
				byte[] start = { Convert.ToByte('+') }; //先发一个字符
				// In the GDB remote protocol '+' is the acknowledgement character; it goes to the
				// server before gdb_server_fork starts reading replies.
				gdb_server_comm.Send(start);

				gdb_server_thread = new Thread(gdb_server_fork);	//服务器线程
				gdb_server_thread.IsBackground = true;	//设置为后台线程(否则关闭时这个线程会残留，下次启动又会监听端口故而启动失败)
            	gdb_server_thread.Start();

				Logger.Log("gdb_server_comm完成");
				return 0; //create okay.
			}
			catch (System.Exception)
			{
				// Closes whatever part of the session was already opened before the method returns
				// -1.
				Terminate();
			}
			return -1;//create fail.
		}


		/// <summary>
		/// 设置是第一个调试指令的标志
		/// </summary>
		internal void SetFirstInstFlag()
		{
			is_first_inst = true;
		}

		/// <summary>
		/// 关闭转发机制
		/// </summary>
		internal void CloseForkFlag()
		{
			flag = false;
		}

		/// <summary>
		/// 终止调试
		/// </summary>
		internal int Terminate()
		{
			// Cleared first so both loops stop at their next check. Closing the sockets then makes
			// a blocked Accept or Receive throw, which each loop catches and logs.
			flag = false;
			try
			{
				if (gdb_comm != null)
				{
					gdb_comm.Close();
				}

				if (gdb_server_comm != null)
				{
					gdb_server_comm.Close();
				}

				if (socket_agent != null)
				{
					socket_agent.Close();
				}
				// Only the reference is dropped; the threads end through flag and the closed
				// sockets.
				gdb_thread = null;	//终止该线程
			}
			catch (System.Exception)
			{
			}
			// Every path returns 0, including the one where a Close throws.
			return 0;
		}
		#endregion

		#region 消息转发函数

		private string decode(byte[] buf)
		{
			return System.Text.Encoding.ASCII.GetString(buf);
		}

		/// <summary>
		/// The single byte 0x03 is the GDB remote-protocol interrupt request, which the front end
		/// sends outside any $...# packet.
		/// </summary>
		private string interrupt_cmd = Encoding.ASCII.GetString(new byte[] { 0x3 });	//中断命令

		
		/// <summary>
		/// 同步发送
		/// </summary>
		/// <param name="buf"></param>
		/// <returns></returns>
		private int gdb_syn_send(byte[] buf)
		{
			int send_num = 0;
			// Reset before the first send, so an earlier '+' cannot count as the acknowledgement
			// of this packet.
			stopped_event.Reset();
			while (true)
			{
				try
				{
					send_num = gdb_comm.Send(buf);
				}
				catch
				{
					return 0;
				}
				// A zero-byte send or an exception ends the retries with 0, which gdb_send treats
				// as failure.
				if (send_num == 0)
				{
					return 0;
				}
				// If no '+' arrives within 100 ms, the same buffer is sent again. This repeats
				// until an acknowledgement comes or a send fails, with no overall time limit.
				if (stopped_event.WaitOne(100))
				{
					//发送成功
					return send_num;
				}
			}
			

		}
		

		private void gdb_send(byte[] buf)
		{
			try
			{

				lock (gdb_signal)
				{
					// Waits, holding gdb_signal, until gdb_fork has accepted a front-end
					// connection; the data is dropped once forwarding is closed.
					while (gdb_comm == null || !gdb_comm.Connected)
					{
						if (!flag)
							throw new System.Exception();
						Thread.Sleep(10);
					}
					int send_num = 0;
					string msg = decode(buf);
					// Stop replies for signal 05 go through gdb_syn_send, so they repeat until
					// acknowledged. The two hex digits after '#' are the modulo-256 byte sum of
					// the body: T, 0 and 5 are 0x54, 0x30 and 0x35, which add up to 0xb9.
					if (msg == "$T05#b9" || msg.StartsWith("$T05thread:01"))
					{
						send_num = gdb_syn_send(buf);
					}
					else
					{
						send_num = gdb_comm.Send(buf);
					}
					
					if (send_num == 0)
					{
						throw new System.Exception(); ;
					}

					Logger.TcpMessage("->gdb:" + decode(buf));
				}
			}
			catch (System.Exception)
			{
				Logger.TcpMessage("gdb_send error");
			}
		}

		private int tcp_send(System.Net.Sockets.Socket conn, string str)
		{
			// ASCII encoding turns each non-ASCII character into '?', and an empty string sends
			// nothing.
			byte[] buf = Encoding.ASCII.GetBytes(str);
			if (buf != null && buf.Length > 0)
			{
				return conn.Send(buf);
			}
			return 0;
		}
		private void gdb_server_send(byte[] buf)
		{
			try
			{
				lock (gdb_server_signal)
				{
					// Each message is the result of one Receive in gdb_fork, so the exact
					// comparisons below match only when a read returns exactly that text.
					string msg = decode(buf);
					// A bare '+' from the front end is an acknowledgement: it releases
					// gdb_syn_send and is not forwarded to the server.
					if ("+" == msg)
					{
										
						stopped_event.Set();	//线程向下执行
						return;
					}
					else if (is_first_inst)
					{
						//单步指令
						if (msg == "$s#73" || msg == "+$s#73")
						{
							// The first step is acknowledged and answered locally, and the flag is
							// cleared so later steps reach the server; the 73 in $s#73 is the
							// checksum 0x73, which is the code of 's'.
							tcp_send(gdb_comm, "+");
							is_first_inst = false;
							tcp_send(gdb_comm, "$T05#b9");
							Logger.TcpMessage("first ->gdb server:+$T05#b9");
							return;
						}
						if (msg.StartsWith("$vCont;s:1") || msg.StartsWith("+$vCont;s:1"))
						{
							tcp_send(gdb_comm, "+");
							is_first_inst = false;
							// The reply names thread 01. Its checksum 07 comes from 0xb9 for T05
							// plus 0x34e for thread:01;, which is 0x407, taken modulo 256.
							tcp_send(gdb_comm, "$T05thread:01;#07");
							Logger.TcpMessage("first ->gdb server:+$T05thread:01;#07");
							return;
						}
						if (msg.StartsWith("$vCont;s:0") || msg.StartsWith("+$vCont;s:0"))
						{
							tcp_send(gdb_comm, "+");
							is_first_inst = false;
							// thread:00; sums to one less than thread:01;, hence the checksum 06.
							tcp_send(gdb_comm, "$T05thread:00;#06");
							Logger.TcpMessage("first ->gdb server:+$T05thread:00;#06");
							return;
						}

						//启动指令
						if (msg.StartsWith("$vCont;S11:1;c") || msg.StartsWith("+$vCont;S11:1;c"))
						{
							// A first continue of this vCont form gets the same local reply as a
							// first step on thread 1.
							tcp_send(gdb_comm, "+");
							is_first_inst = false;
							tcp_send(gdb_comm, "$T05thread:01;#07");
							Logger.TcpMessage("first ->gdb server:+$T05thread:01;#07");
							return;
						}
					}
					else if (is_virtual_break)
					{
						//是中断命令
						if (msg == interrupt_cmd)
						{
							// An interrupt gets only a stop reply and no '+', because 0x03 is not
							// a packet. These virtual-break replies apply only once is_first_inst
							// is false.
							tcp_send(gdb_comm, "$T05#b9");
							return;
						}
						//执行指令
						if (msg == "$c#63")
						{
							tcp_send(gdb_comm, "+");
							//gdb synccommand的同步方式是发送命令->接受应答$T05#b9->发查询$g->接受应答->发送下一命令;若$T05#b9由我们虚拟产生，则会遗漏$g
							return;
						}
					}
					
					// Reached by every message not answered above, including first-instruction
					// messages that match no pattern; those leave is_first_inst set.
					int send_num = gdb_server_comm.Send(buf);
					if (send_num == 0)
					{
						throw new System.Exception(); ;
					}
					Logger.TcpMessage("->gdb server:" + msg);
				}
			}
			catch (System.Exception)
			{
				Logger.TcpMessage("gdb_server_send error");
			}
		}



		private void gdb_fork()
		{
			// Each read is copied into an array of exactly r bytes, so no bytes left over from an
			// earlier read are passed on.
			byte[] buf = new byte[8192];
			try
			{
				while (flag)
				{
					System.Array.Clear(buf, 0, buf.Length);
					if (gdb_comm == null || !gdb_comm.Connected)
					{
						// Blocks until a front end connects; after a close, the next pass accepts
						// a new one on the same listener.
						gdb_comm = socket_agent.Accept(); //wait 
					}
					int r = 0;
					r = gdb_comm.Receive(buf);
					// A zero-length Receive means the front end closed: wait for the next one.
					if (r == 0)
					{
						gdb_comm.Close();
						continue;
					}
					byte[] recv = new byte[r];
					System.Array.Copy(buf, recv, r);
					// Front-end data is handled on this thread, so the local replies in
					// gdb_server_send are written from here.
					gdb_server_send(recv);
				}
			}
			catch (System.Exception)
			{
				Logger.TcpMessage("gdb_fork error");
			}
		}


		private void gdb_server_fork()
		{
			byte[] buf = new byte[8192];
			try
			{
				while (flag)
				{
					if (gdb_server_comm == null) continue;
					System.Array.Clear(buf, 0, buf.Length);

					int r = 0;
					r = gdb_server_comm.Receive(buf);
					// A zero-length Receive means the server closed.
					if (r == 0) break;
					byte[] recv = new byte[r];
					System.Array.Copy(buf, recv, r);
					// gdb_send may block here until the front end acknowledges a stop reply, and
					// no further server data is read meanwhile.
					gdb_send(recv);
				}
			}
			catch (System.Exception)
			{
				Logger.TcpMessage("gdb_server_fork error");
			}
		}
		#endregion
	}
}
