/*
 * Serves the target side of the GDB remote serial protocol through two byte queues. RecieveProc
 * drains RecieveBuffer, joining a '$' frame split across chunks, and hands each complete chunk to
 * ValidateRecieve, which checks the checksum, queues the '+' ack on SendBuffer and returns the
 * packet text. RecieveProc then picks a Handle method by the packet's first character; each calls
 * the proxy's DeviceController and replies through HandleSend, which frames the text as "$text#cs"
 * onto SendBuffer. Queue changes made here happen under a lock on safe_visitor, and XBuffer,
 * ExeStep and vb_flag carry state from one packet to a later one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;

namespace LinkServer
{
	public class ServerMachine
	{
		public Queue<byte[]> RecieveBuffer{get {return recieve_buffer;}}
		public Queue<byte[]> SendBuffer{get {return send_buffer;}}
		private object safe_visitor=new object();
		private MachineProperty iProperty;
		/// <summary>
		/// Pregex accepts only lowercase hex, so "Pd=00100020" gives reg 0xd and value "00100020".
		/// </summary>
		private Regex Pregex=new Regex(@"P(?<reg>[0-9a-f]+)=(?<value>[0-9a-f]+)");
		private Regex mRegex=new Regex(@"m(?<address>([0-9a-fA-F]+)),(?<length>[0-9a-fA-F]+)");
		private Regex Xregex=new Regex(@"X(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+)");
		private bool ExeStep=false;
		private readonly Proxy iProxy;
		/// <summary>
		/// A named system mutex, so it can be shared with other processes. HandleInterrupt treats
		/// acquiring it as a real stop and failing to acquire it as a virtual break, and vb_flag
		/// records a virtual break for HandleRun.
		/// </summary>
		private Mutex vb_mutex=new Mutex(false,"GDBVirtualBreak");
		private bool vb_flag=false;
		private Regex Zregex=new Regex(@"Z(?<type>[0-9]+),(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+)");
		private Regex zRegex=new Regex(@"z(?<type>[0-9]+),(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+)");
		/// <summary>
		/// Advertised in the qSupported reply as "3fff". HandleReadMemory caps reads at
		/// MaxPacketSize/2 = 8191 bytes, since each byte takes two hex characters in the reply.
		/// </summary>
		private const int MaxPacketSize=0x3fff;

		public ServerMachine(Proxy iProxy)
		{
			iProperty=new MachineProperty();
			send_buffer=new Queue<byte[]>();
			recieve_buffer=new Queue<byte[]>();
			this.iProxy=iProxy;
		}

		private Queue<byte[]> recieve_buffer;
		private Queue<byte[]> send_buffer;
		private byte[] XBuffer;
		private byte[] recieve_cache;

		/// <summary>
		/// Maps each byte to its value for Enumerable.Sum; both checksums are that sum masked to
		/// 0xff.
		/// </summary>
		public Func<byte,int> intSum= delegate(byte element){return element;};
		public string ValidateRecieve(byte[] recieve)
		{
			// Bytes after a leading '+' ack are queued again as a new chunk, so "+$g#67" returns
			// "+" now and "$g#67" is handled on a later turn of RecieveProc's loop.
			if(recieve.First()=='+')
			{
				if(recieve.Count()>1)
				{
					lock(safe_visitor)
					{
						byte[] recieve_tmp=new byte[recieve.Count()-1];
						Buffer.BlockCopy(recieve,1,recieve_tmp,0,recieve_tmp.Length);
						recieve_buffer.Enqueue(recieve_tmp);
					}
				}
				return "+";
			}
			else if(recieve.First()=='$')
			{
				int sum=0;
				int index=1;
				while(index<recieve.Length&&recieve[index]!='#')
					index++;
				// The first '#' must sit exactly three bytes from the end, leaving two checksum
				// digits and nothing after; any other layout returns null with no ack. For
				// "$g#67", index is 2, data is "g", and 0x67 matches the value of 'g'.
				if(index<recieve.Length&&index==recieve.Count()-3)
				{
					byte[] data=new byte[recieve.Count()-4];
					Buffer.BlockCopy(recieve,1,data,0,index-1);

					sum=data.Sum(intSum);
					sum&=0xff;

					byte[] recieve_sum=new byte[2];
					Buffer.BlockCopy(recieve,index+1,recieve_sum,0,2);
					int remote_sum=Convert.ToInt32(Encoding.Default.GetString(recieve_sum),16);
					// On a mismatch nothing is queued and null is returned, so the packet is
					// dropped.
					if(remote_sum==sum)
					{
						lock(safe_visitor)
						{
							// 43 is '+'; the ack is queued before any reply the handler adds.
							send_buffer.Enqueue(new byte[1]{43});
						}
						// For X only the header before ':' is returned as text, and the binary
						// payload goes to XBuffer for HandleWriteMemory. A missing ':' drops the
						// packet.
						if(data.Length>0&&data[0]=='X')
						{
							int i_index=1;
							while (i_index<data.Length&&data[i_index]!=58) 
							{
								i_index++;
							}
							if(i_index>=data.Length)
							{
								return null;
							}
							// Bytes after the ':' are the write data, with each escape undone: 0x7d
							// (}) then the byte xor 0x20, so "X10,1:}\x03" writes '#' (0x23).
							List<byte> binary=new List<byte>();
							for(int j=i_index+1;j<data.Length;j++)
								binary.Add(data[j]==0x7d&&j+1<data.Length?(byte)(data[++j]^0x20):data[j]);
							XBuffer=binary.ToArray();
							return Encoding.Default.GetString(data,0,i_index);
						}
						return Encoding.Default.GetString(data);
					}
				}
			}
			else if(recieve.First()==0x03)
			{
				// A lone 0x03 byte is the protocol's break request; it is mapped to "E" so the
				// switch reaches HandleInterrupt.
				return "E";
			}

			return null;
		}

		public void RecieveProc()
		{
			try
			{
				while(recieve_buffer.Count > 0)
				{
					string cmd=null;
					lock(safe_visitor)
					{
						// A '$' frame whose '#' and two checksum digits have not all come waits in
						// recieve_cache, and the next chunk is joined to it.
						byte[] recieve=recieve_cache==null?recieve_buffer.Dequeue():recieve_cache.Concat(recieve_buffer.Dequeue()).ToArray();
						// A chunk is held back when it has a '$' and either no '#' or a '#' in its
						// last two bytes. Example: "$m0,4#" is cached, and the next chunk "fd" is
						// appended. "$m0,4#fd" then has its '#' three from the end and is
						// validated.
						recieve_cache=recieve.Contains((byte)'$')&&(!recieve.Contains((byte)'#')||Array.IndexOf(recieve,(byte)'#')>recieve.Length-3)?recieve:null;
						if(recieve_cache==null)
							cmd=ValidateRecieve(recieve);
					}
					if(cmd!=null)
					{		    
						char head=cmd.First();
						switch (head) {
						case '+':
							lock(safe_visitor)
							{
								if(send_buffer.Count>0)
								{
									// An ack from the client discards everything still waiting in
									// the send queue.
									send_buffer.Clear();
								}
							}
							break;
						case 'q':
							HandleQuery(cmd);
							break;
						case 'g':
							HandleReadRegisters();
							break;
						case 'm':
							HandleReadMemory(cmd);
							break;
						case 'p':
							HandleReadRegister(cmd);
							break;
						case 'v':
							HandleVrequest(cmd);
							break;
						case 's':
							HandleStep();
							break;
						case 'c':
							HandleRun();
							break;
						case 'z':
							HandleRemovePoint(cmd);
							break;
						case 'Q':
							HandleGeneralSet(cmd);
							break;
						case 'H':
							HandleThreadOp(cmd);
							break;
						case 'X':
							HandleWriteMemory(cmd);
							break;
						case 'Z':
							HandleInsertPoint(cmd);
							break;
						case 'D':
							HandleDetach();
							break;
						case 'E':
							HandleInterrupt();
							break;
						case 'P':
							HandleWriteRegister(cmd);
							break;
						case '?':
							HandleStatus();
							break;
						}
					}
				}
			}
			catch(Exception error)
			{
				Log.Ins.LogException(error);
			}
		}

		// Command Proc
		public void HandleQuery(string recieve)
		{
			int index=0;
			string send="";

			// The length must exceed 10, so a bare "qSupported" with nothing after it takes the
			// else branch below and gets the empty reply.
			if(recieve.Length>10&&recieve.Substring(index,10)=="qSupported")
			{
				index=10;

				if(recieve[index]==':')
				{
					// Get parameters
					index++;
					string[] paras=recieve.Substring(index).Split(';');
					foreach (string para in paras) {
						if(para=="multiprocess+")
						{
							iProperty.MultiProcess=true;
						}
						if(para=="qRelocInsn+")
						{
							iProperty.GDBSupportsqRelocInsn=true;
						}
					}
				}
				send+=string.Format("PacketSize={0}",Convert.ToString(MaxPacketSize,16));
				send+=";qXfer:memory-map:read-";
				send+=";qXfer:features:read+";
				send+=";QStartNoAckMode+";

				HandleSend(send);
				return;
			}

			// For a read of target.xml the reply is 'l' followed by the whole TargetDescription in
			// one packet, whatever offset and length ask for.
			Regex r=new Regex(@"qXfer:features:(?<rw>(\w+)):(?<annex>(\w+.\w+)):(?<offset>([0-9ABCDEFabcdef]+)),(?<length>([0-9ABCDEFabcdef]+))");	
			if(recieve.Length>5&&recieve.Substring(index,5)=="qXfer")
			{
				Match mathch=r.Match(recieve);
				if(mathch.Success)
				{
					string rw=mathch.Result("${rw}");
					string annex=mathch.Result("${annex}");
					uint offset=Convert.ToUInt32(mathch.Result("${offset}"),16);
					uint length=Convert.ToUInt32(mathch.Result("${length}"),16);

					if(rw=="read")
					{
						if(annex=="target.xml")
						{
							send+="l";
							send+=new string(iProperty.TargetDescription);
							HandleSend(send);
							return;
						}
					}
				}
			}
			else
			{
				//deal with normal "q" command
				HandleSend("");
			}
		}
		/// <summary>
		/// Every Q packet, QStartNoAckMode included, is answered OK.
		/// </summary>
		public void HandleGeneralSet(string recieve)
		{
			string send="";
			send+="OK";
			HandleSend(send);
		}
		public void HandleThreadOp(string recieve)
		{
			if(recieve[1]=='g')
			{
				HandleSend("OK");
			}
			if(recieve[1]=='c')
			{
				if(recieve[2]=='-'&&recieve[3]=='1')
				{
					HandleSend("OK");
				}
				if(recieve[2]=='0')
				{
					HandleSend("OK");
				}
			}
		}
		/// <summary>
		/// BitConverter gives "0A-1B"; lowercasing and removing each '-' gives "0a1b", with the
		/// bytes in array order.
		/// </summary>
		private string ByteArray2String(byte[] buffer)
		{
			string result=BitConverter.ToString(buffer).ToLower();
			int i=result.IndexOf('-');
			while(i>0)
			{
				result=result.Remove(i,1);
				i=result.IndexOf('-');
			}
			return result;
		}
		public void HandleReadRegisters()
		{
			int absence=0;
			byte[] buffer;
			int i=iProxy.DeviceController.ReadRegisters(out buffer,out absence);
			if(iConstants.Succeed(i))
			{
				HandleSend(ByteArray2String(buffer));
			}
			else
				HandleSend("E 04");
		}
		public void HandleReadRegister(string recieve)
		{
			// The register number is hex. Numbers 0 to 15 map to offset number*4, while any other
			// subtracts 9 first, so 0x19 (25) reads offset 64. An offset outside the returned
			// buffer is answered with E 04.
			int index=Convert.ToInt32(recieve.Substring(1),16);
			int absence=0;
			byte[] buffer;
			int i=iProxy.DeviceController.ReadRegisters(out buffer,out absence);
			if(iConstants.Succeed(i))
			{
				byte[] buf=new byte[4];
				long offset;
				if(index>=0&&index<=15)//根据寄存器得到数据
				{
					offset=(long)index*4;
				}
				else
				{
					offset=((long)index-9)*4;
				}
				if(buffer==null||offset<0||offset+4>buffer.Length)
				{
					HandleSend("E 04");
					return;
				}
				Buffer.BlockCopy(buffer,(int)offset,buf,0,4);
				HandleSend(ByteArray2String(buf));
			}
			else
				HandleSend("E 04");
		}
		public void HandleWriteRegister(string recieve)
		{
			Match match=Pregex.Match(recieve);
			if(match.Success)
			{
				uint reg=Convert.ToUInt32(match.Result("${reg}"),16);
				string value=match.Result("${value}");
				// Register 0x10 and any register above 0x12 are acknowledged with OK without a
				// device write.
				if(reg==0x10||reg>0x12)
				{
					HandleSend("OK");
				}
				else
				{
					if(reg==0x0d)
					{
						//通过特殊功能寄存器CONTORL[1]，判断当前是thread mode还是handler mode
						//从而写入msp还是psp寄存器，铁电芯片实际没有msp和psp，对外表现为msp=psp
						//load时候根据load文件自动将正确的sp值写入MSP和PSP寄存器中
						if((iProxy.DeviceController.CONTROL&0x02)==0x02)
						{
							reg=0x12;
						}
						else
						{
							reg=0x11;
						}
					}
					byte[] data=iProxy.DeviceController.StringConvert2Byte(value);
					int i=iProxy.DeviceController.WriteRegister(iProxy.DeviceController.R[reg],data);
					if(iConstants.Succeed(i))
						HandleSend("OK");
					else
						HandleSend("E 05");
				}
			}
		}
		public void HandleReadMemory(string recieve)
		{
			Match matcher=mRegex.Match(recieve);
			if(matcher.Success)
			{	
				uint address=Convert.ToUInt32(matcher.Result("${address}"),16);
				int len=Convert.ToInt32(matcher.Result("${length}"),16);
				// Address and length are hex, so "m20000000,100" asks for 256 bytes. ReadMemory
				// may change len, and only that many bytes of its buffer are sent.
				if(len<0||len>MaxPacketSize/2)
				{
					HandleSend("E02");
					return;
				}
				byte[] buffer;
				int i=iProxy.DeviceController.ReadMemory(address,ref len,out buffer);
				if(iConstants.Succeed(i)&&buffer!=null&&len>=0&&len<=buffer.Length)
				{
					byte[] buf=new byte[len];
					Buffer.BlockCopy(buffer,0,buf,0,len);
					// Send Data To Client
					HandleSend(ByteArray2String(buf));
					return;
				}
			}
			HandleSend("E02");
		}
		public void HandleWriteMemory(string recieve)
		{
			Match match=Xregex.Match(recieve);
			if(match.Success&&XBuffer!=null)
			{
				uint address=Convert.ToUInt32(match.Result("${address}"),16);
				int len=Convert.ToInt32(match.Result("${length}"),16);

				// The X length must not exceed the decoded payload, and XBuffer is cleared only
				// after a successful write.
				if(len>=0&&len<=XBuffer.Length)
				{
					int i=iProxy.DeviceController.WriteMemory(address,XBuffer,len);
					if(iConstants.Succeed(i))
					{
						XBuffer=null;
						HandleSend("OK");
						return;
					}
				}
			}
			HandleSend("E 03");
		}
		/// <summary>
		/// '?' always reports stop signal 5 (SIGTRAP) without asking the device.
		/// </summary>
		public void HandleStatus()
		{
			string send="";
			send+="T05";
			HandleSend(send);
		}
		public void HandleVrequest(string recieve)
		{
			HandleSend("");
		}
		public void HandleStep()
		{
			// The first s only reports a stop, without stepping. Later ones step the device and
			// reply only on failure.
			if(!ExeStep)
			{
				//首次调用s，向GDB报告信号
				HandleSend("T05");
				ExeStep=true;
			}
			else
			{
				int i=iProxy.DeviceController.Step();
				if(!iConstants.Succeed(i))
				{
					HandleSend("E 00");
				}
			}
		}

		public void HandleRun()
		{
			int i;
			// After a virtual break the device was never stopped, so Run is skipped and counted as
			// success. The send queue is cleared afterwards either way.
			if(vb_flag)
			{
				vb_flag=false;
				i=0;
			}
			else
			{
				i=iProxy.DeviceController.Run();
			}

			lock(safe_visitor)
			{
				send_buffer.Clear();
			}
			if(!iConstants.Succeed(i))
			{
				HandleSend("E 01");
			}
		}
		public void HandleDetach()
		{
			HandleSend("OK");
			iProxy.HasDetach=true;
		}
		public void HandleInterrupt()
		{
			int i;
			// Waits at most one millisecond. If the mutex is acquired, it is released at once and
			// the device is stopped. Otherwise the memory cache is cleared and T05 is reported
			// through the ServerMachine held by the proxy's SocketFork, without stopping the
			// device.
			bool has_vb=vb_mutex.WaitOne(1,false);
			if(has_vb)
			{
				vb_flag=false;
				vb_mutex.ReleaseMutex();
				i=iProxy.DeviceController.Stop();
			}
			else
			{
				vb_flag=true;
				iProxy.DeviceController.ClearMemoryCache();
				i=0;
				iProxy.SocketFork.ServerMachine.HandleSend("T05");
			}

			if(!iConstants.Succeed(i))
			{
				HandleSend("E 08");
			}
		}
		public void HandleInsertPoint(string recieve)
		{
			Match match=Zregex.Match(recieve);
			if(match.Success)
			{
				uint type=Convert.ToUInt32(match.Result("${type}"),16);
				long address=Convert.ToInt64(match.Result("${address}"),16);
				int length=Convert.ToInt32(match.Result("${length}"),16);

				int i=iProxy.DeviceController.InsertBreakpoint(type,address,length);
				if(iConstants.Succeed(i))
				{
					HandleSend("OK");
					return;
				}
			}
			HandleSend("E 06");
		}
		public void HandleRemovePoint(string recieve)
		{
			Match match=zRegex.Match(recieve);
			if(match.Success)
			{
				uint type=Convert.ToUInt32(match.Result("${type}"),16);
				long address=Convert.ToInt64(match.Result("${address}"),16);
				int length=Convert.ToInt32(match.Result("${length}"),16);

				int i=iProxy.DeviceController.RemoveBreakpoint(type,address,length);
				if(iConstants.Succeed(i))
				{
					HandleSend("OK");
					return;
				}
			}
			HandleSend("E 07");
		}
		/// <summary>
		/// A null send queues nothing, and "" is framed as "$#00". Example: "OK" sums 79+75 = 154 =
		/// 0x9a, giving "$OK#9a".
		/// </summary>
		public void HandleSend(string send)
		{
			try
			{
				if(send==null)
				{return;}
				byte[] result=Encoding.Default.GetBytes(send);
				int sum=result.Sum(intSum);
				sum&=0xff;
				string send_to_client=string.Format("${0}#{1}",send,Convert.ToString(sum,16).PadLeft(2,'0'));
				lock(safe_visitor)
				{
					send_buffer.Enqueue(Encoding.Default.GetBytes(send_to_client));
				}
			}
			catch(Exception error) 
			{
				Log.Ins.LogException(error);
			}			
		}
	}
}
