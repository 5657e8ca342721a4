/*
 * Serves the GDB remote serial protocol for a J-Link probe. Raw socket chunks enter RecieveBuffer,
 * RecieveProc joins them into whole packets, and ValidateRecieve checks each frame and strips its
 * framing. A Handle method chosen by the packet's first character then acts on the core through
 * JLINKARM. Every reply goes through HandleSend, which frames it and queues it on SendBuffer, and
 * InquiryHalt drains that queue to the socket once the core stops. The queues and the virtual
 * break flag are static, so each new ServerMachine replaces the queues the others see; XBuffer and
 * the cached CONTROL value carry state from one packet to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using LinkServer;

namespace JLinkServer
{
    public partial class ServerMachine
    {
        /// <summary>
        /// Set through VBreakFlag and cleared by the constructor. While it is true, an interrupt
        /// byte does not halt the core; it only makes InquiryHalt report a stop.
        /// </summary>
        static bool virtual_break_flag=false;
        /// <summary>
        /// Raised by HandleInterrupt in virtual break mode and lowered by InquiryHalt once its wait
        /// has ended.
        /// </summary>
        bool virtual_cause_break=false;

        /// <summary>
        /// Records the features GDB announced in qSupported and supplies the target.xml text for
        /// qXfer.
        /// </summary>
        MachineProperty iProperty;
        readonly SocketFork iSocket;
        /// <summary>
        /// Both queues are re-created by every constructor. Raw chunks from the socket wait here
        /// under Constants.Signal_RecieveBuffer, and framed replies wait in send_buffer under
        /// Constants.Signal_SendBuffer.
        /// </summary>
        static Queue<byte[]> recieve_buffer;
        static Queue<byte[]> send_buffer;

        /// <summary>
        /// Unescaped data bytes of the last X packet that passed its checksum; HandleWriteMemory
        /// writes them and sets this back to null on success.
        /// </summary>
        byte[] XBuffer;
        /// <summary>
        /// Start of a frame whose '#' and two checksum digits have not arrived yet; RecieveProc
        /// puts it in front of the next chunk.
        /// </summary>
        byte[] UnVilidateBufferCache = null;

        public Queue<byte[]> RecieveBuffer { get { return recieve_buffer; } }
        public Queue<byte[]> SendBuffer { get { return send_buffer; } }

        public static bool VBreakFlag { get { return virtual_break_flag; } set { virtual_break_flag = value; } }
        /// <summary>
        /// Starts with empty queues and both break flags cleared; because the queues are static,
        /// packets still queued by an earlier instance are dropped.
        /// </summary>
        public ServerMachine(SocketFork iSocket)
        {
            iProperty = new MachineProperty();
            send_buffer = new Queue<byte[]>();
            recieve_buffer = new Queue<byte[]>();
            this.iSocket = iSocket;
            virtual_break_flag = false;
            virtual_cause_break = false;
        }

        /// <summary>
        /// Returns the packet text for RecieveProc's dispatch: "+" for an acknowledgement, "E" for
        /// a 0x03 interrupt byte, or null for anything else. A frame whose checksum does not match
        /// also returns null and gets no '+'.
        /// </summary>
        public string ValidateRecieve(byte[] recieve)
        {
            //Single Byte
            if (recieve.First() == '+')
            {
                // Bytes after a leading '+' are the start of another packet; they go back on the
                // receive queue and are read by the same drain loop.
                if (recieve.Count() > 1)
                {
                    byte[] left = new byte[recieve.Count() - 1];
                    System.Buffer.BlockCopy(recieve, 1, left, 0, left.Length);
                    recieve_buffer.Enqueue(left);
                }

                return "+";
            }

            //Frame Syntax
            else if (recieve.First() == '$')
            {
                int sum = 0;
                int i_hash = 1;
                while (recieve[i_hash] != '#') i_hash++;
                // The '#' must be followed by exactly two checksum digits, optionally followed by
                // one '+'. For example, "$g#67" has length 5 and its '#' is at index 2, which is 5
                // - 3.
                if (i_hash == recieve.Count() - 3 || i_hash == recieve.Count() - 4 && recieve[recieve.Count() - 1] == '+')
                {
                    byte[] payload = new byte[recieve.Count() - 4];
                    System.Buffer.BlockCopy(recieve, 1, payload, 0, i_hash - 1);
                    Func<byte, int> foo = delegate(byte element)
                    {
                        return element;
                    };
                    // The checksum is the byte sum of the payload modulo 256, compared with the
                    // two hex digits. For "$g#67", 'g' is 0x67, so the frame is accepted.
                    sum = payload.Sum(foo);
                    sum &= 0xff;
                    byte[] check = new byte[2];
                    System.Buffer.BlockCopy(recieve, i_hash + 1, check, 0, check.Length);
                    int check_sum = Convert.ToInt32(Encoding.Default.GetString(check), 16);
                    if (check_sum == sum)
                    {
                        // A valid frame is acknowledged with '+' (0x2b) on the send queue before
                        // it is handled.
                        lock (Constants.Signal_SendBuffer)
                        {
                            send_buffer.Enqueue(new byte[] { 0x2b });
                        }
                        // For X, only the text before ':' (address and length) is returned, and
                        // the binary rest is kept in XBuffer. For example, the bytes 0x7D 0x5D
                        // after ':' become a single 0x7D.
                        if (payload[0] == 'X')
                        {
                            int index = 1;
                            while (payload[index] != ':') index++;
                            // Binary data: 0x7D escapes the next byte, which is sent XORed with 0x20.
                            List<byte> data = new List<byte>();
                            for (int j = index + 1; j < payload.Count(); j++)
                                data.Add(payload[j] == 0x7D && j + 1 < payload.Count() ? (byte)(payload[++j] ^ 0x20) : payload[j]);
                            XBuffer = data.ToArray();
                            return Encoding.Default.GetString(payload, 0, index);
                        }
                        return Encoding.Default.GetString(payload);
                    }
                }
            }

            // The interrupt byte 0x03 is turned into "E", which the dispatch routes to
            // HandleInterrupt.
            if (recieve.First() == 0x03)
                return "E";

            return null;
        }

        /// <summary>
        /// Drains the receive queue under its lock and runs one handler per complete packet, all on
        /// this thread except the halt poll that HandleRun starts. An exception from any handler is
        /// logged and ends this call, leaving the remaining chunks queued for the next call.
        /// </summary>
        public void RecieveProc()
        {
            try
            {
                lock (Constants.Signal_RecieveBuffer)
                {
                    while (recieve_buffer.Count > 0)
                    {
                        byte[] recieve = null;
                        // A held partial frame is put in front of the next chunk.
                        if (UnVilidateBufferCache == null)
                        {
                            recieve = recieve_buffer.Dequeue();
                        }
                        else
                        {
                            recieve = UnVilidateBufferCache.Concat(recieve_buffer.Dequeue()).ToArray();
                        }
                        // While a chunk has a '$' but no '#' followed by two bytes, the following
                        // chunks are appended; for example, "$m0,4#" then "2a" becomes "$m0,4#2a".
                        // If the queue runs dry, the partial frame is held and the call ends.
                        while (recieve.Contains(Convert.ToByte('$')) && (!recieve.Contains(Convert.ToByte('#')) || Array.IndexOf(recieve, Convert.ToByte('#')) > recieve.Length - 3))
                        {
                            if (recieve_buffer.Count == 0)
                            {
                                UnVilidateBufferCache = recieve;
                                return;
                            }

                            recieve = recieve.Concat(recieve_buffer.Dequeue()).ToArray();
                        }
                        string special = ValidateRecieve(recieve);
                        // The cache is cleared after each packet, so a frame rejected by
                        // ValidateRecieve is dropped rather than retried.
                        UnVilidateBufferCache = null;
                        if (special == null) continue;

                        switch (special.First())
                        {
                            case '+':
                                // An acknowledgement from GDB discards everything still waiting on
                                // the send queue.
                                if (send_buffer.Count > 0)
                                {
                                    send_buffer.Clear();
                                }
                                break;
                            case 'g':
                                HandleReadRegisters();
                                break;
                            case 'm':
                                HandleReadMemory(special);
                                break;
                            case 'p':
                                HandleReadRegister(special);
                                break;
                            case 'q':
                                HandleQuery(special);
                                break;
                            case 'v':
                                HandleVrequest(special);
                                break;
                            case 's':
                                HandleStep();
                                break;
                            case 'c':
                                HandleRun();
                                break;
                            case 'z':
                                HandleRemovePoint(special);
                                break;
                            case 'Q':
                                HandleGeneralSet(special);
                                break;
                            case 'H':
                                HandleThreadOp(special);
                                break;
                            case 'X':
                                HandleWriteMemory(special);
                                break;
                            case 'M':
                                HandleWriteMemoryHex(special);
                                break;
                            case 'G':
                                HandleWriteRegisters(special);
                                break;
                            case 'k':
                                HandleKill();
                                break;
                            case 'Z':
                                HandleInsertPoint(special);
                                break;
                            case 'D':
                                HandleDetach();
                                break;
                            case 'E':
                                HandleInterrupt();
                                break;
                            case 'P':
                                HandleWriteRegister(special);
                                break;
                            case '?':
                                HandleStatus();
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Answers the q packets a GDB session starts with. A q packet other than qSupported and
        /// qXfer gets the empty reply, which GDB reads as unsupported. A qXfer that is not a read
        /// of target.xml gets no reply at all.
        /// </summary>
        public void HandleQuery(string recieve)
        {
            int i = 0;
            string s = "";

            if (recieve.Length > 10 && recieve.Substring(i, 10) == "qSupported")
            {
                i = 10;
                if (recieve[i] == ':')
                {
                    i++;
                    string[] client_support_features = recieve.Substring(i).Split(';');
                    foreach (var feature in client_support_features)
                    {
                        if (feature == "multiprocess+")
                        {
                            iProperty.MultiProcess = true;
                        }
                        if (feature == "qRelocInsn+")
                        {
                            iProperty.GDBSupportsqRelocInsn = true;
                        }
                    }
                }
                // Advertises a packet size of 16384 bytes (sent as hex 4000), no memory map,
                // no-ack mode and target description reads.
                s += String.Format("PacketSize={0}", Convert.ToString(16384L, 16));
                s += ";qXfer:memory-map:read-";
                s += ";QStartNoAckMode+";
                s += ";qXfer:features:read+";
                s += ";qXfer:features:read+";
                HandleSend(s);
            }
            else if (recieve.Length > 5 && recieve.Substring(i, 5) == "qXfer")
            {
                Regex x_regex = new Regex(@"qXfer:features:(?<rw>(\w+)):(?<annex>(\w+.\w+)):(?<offset>([0-9ABCDEFabcdef]+)),(?<length>([0-9ABCDEFabcdef]+))");
                var m1 = x_regex.Match(recieve);
                if (m1.Success)
                {
                    string type = m1.Result("${rw}");
                    string annex = m1.Result("${annex}");
                    uint offset = Convert.ToUInt32(m1.Result("${offset}"), 16);
                    uint length = Convert.ToUInt32(m1.Result("${length}"), 16);
                    if (type == "read")
                    {
                        if (annex == "target.xml")
                        {
                            // The offset and length are parsed, but the whole description goes out
                            // in one 'l' (last) reply whatever they hold.
                            s += "l";
                            s += new string(iProperty.TargetDescription);
                            HandleSend(s);
                        }
                    }
                }
            }
            else
            {
                // qRcmd carries a monitor command as hex text after the comma. Both recognised
                // commands call JLINKARM.Reset and reply OK or E 09; anything else falls through
                // to the empty reply.
                if (recieve.Length > 5 && recieve.Substring(i, 5) == "qRcmd")
                {
                    if (recieve.Contains(','))
                    {
                        string cmd = recieve.Substring(recieve.IndexOf(',') + 1);

                        if (cmd == "7265736574")
                        {
                            int _result = 0;
                            _result = JLINKARM.Reset();
                            if (Constants.Succeed(_result))
                            {
                                HandleSend("OK");
                            }
                            else
                            {
                                HandleSend("E 09");
                            }
                            return;
                        }
                        if (cmd == "72657365742068616c74")
                        {
                            int _result = 0;
                            _result = JLINKARM.Reset();
                            if (Constants.Succeed(_result))
                            {
                                HandleSend("OK");
                            }
                            else
                            {
                                HandleSend("E 09");
                            }
                            return;
                        }
                    }
                }
                HandleSend("");
            }
        }

        /// <summary>
        /// Every Q packet, whatever it sets, is answered OK.
        /// </summary>
        public void HandleGeneralSet(string recieve)
        {
            string s = "";
            s += "OK";
            HandleSend(s);
        }

        /// <summary>
        /// Hg, Hc-1 and Hc0 are answered OK; any other H packet gets no reply.
        /// </summary>
        public void HandleThreadOp(string recieve)
        {
            if (recieve[1] == 'g')
            {
                HandleSend("OK");
            }
            if (recieve[1] == 'c')
            {
                if (recieve[2] == '-' && recieve[3] == '1')
                    HandleSend("OK");
                if (recieve[2] == '0')
                {
                    HandleSend("OK");
                }
            }
        }

        /// <summary>
        /// Produces lowercase hex without separators: BitConverter gives "0A-1B", which becomes
        /// "0a1b".
        /// </summary>
        string ByteArray2String(byte[] buffer)
        {
            string s = BitConverter.ToString(buffer).ToLower();
            int index = s.IndexOf('-');
            while (index > 0)
            {
                s = s.Remove(index, 1);
                index = s.IndexOf('-');
            }
            return s;
        }

        /// <summary>
        /// Sends the 23 words of the layout documented on HandleWriteRegisters as 184 hex digits.
        /// Each word is little-endian, as the target stores it.
        /// </summary>
        public void HandleReadRegisters()
        {
            try
            {
                byte[] b = null;
                uint r = 0;

                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R0);
                b = BitConverter.GetBytes(r);
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R1);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R2);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R3);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R4);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R5);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R6);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R7);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R8);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R9);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R10);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R11);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R12);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R13);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R14);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.R15);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.XPSR);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.MSP);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.PSP);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                r = JLINKARM.ReadReg(JLINKARM.ARM_REG.PRIMASK);
                b = b.Concat(BitConverter.GetBytes(r)).ToArray();
                // The BASEPRI and FAULTMASK slots are sent as zero.
                b = b.Concat(new byte[8]).ToArray();
                // CONTROL is kept in the field for HandleWriteRegister, and only its top byte is
                // sent; HandleWriteRegisters packs it back the same way.
                CONTROL = JLINKARM.ReadReg(JLINKARM.ARM_REG.CONTROL);
                b = b.Concat(BitConverter.GetBytes((CONTROL >> 24) & 0xff)).ToArray();

                // Twenty registers, two zero words and the CONTROL word make 92 bytes.
                if (b.Count() == 92)
                {
                    HandleSend(ByteArray2String(b));
                }
                else
                {
                    HandleSend("E 04");
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// GDB register numbers above 15 are moved down by 9 to reach the J-Link index. For
        /// example, p19 (25) reads index 16, the slot that HandleWriteRegisters fills with XPSR. A
        /// number that is not hex throws, and RecieveProc logs it.
        /// </summary>
        public void HandleReadRegister(string recieve)
        {
            int reg = Convert.ToInt32(recieve.Substring(1),16);
            if (reg > 15)
            {
                reg -= 9;
            }
            uint value = JLINKARM.ReadReg((JLINKARM.ARM_REG)reg);
            byte[] b = BitConverter.GetBytes(value);
            HandleSend(ByteArray2String(b));
        }

        public void HandleWriteRegister(string recieve)
        {
            Match m = Pregex.Match(recieve);
            if (m.Success)
            {
                uint pReg = Convert.ToUInt32(m.Result("${reg}"), 16);
                string x = m.Result("${value}");
                // The value arrives in target byte order, so its byte pairs are reversed before
                // parsing: "78563412" is written as 0x12345678. Fewer than eight hex digits make
                // Substring throw, and RecieveProc logs it.
                string x0 = x.Substring(0,2);
                string x1 = x.Substring(2,2);
                string x2 = x.Substring(4,2);
                string x3 = x.Substring(6,2);
                x = x3 + x2 + x1 + x0;

                // Maps GDB register numbers to J-Link indices. Numbers not listed here, 0x1D and
                // 0x1E included, are passed on unchanged.
                switch (pReg)
                {
                    case 0xD:
                        //PSP or MSP
                        if ((CONTROL & 0x2) == 2)
                            pReg = (uint)JLINKARM.ARM_REG.PSP;
                        else
                            pReg = (uint)JLINKARM.ARM_REG.MSP;
                        break;
                    case 0x19:
                        //XPSR
                        pReg = (uint)JLINKARM.ARM_REG.XPSR;
                        break;
                    case 0x1A:
                        pReg = (uint)JLINKARM.ARM_REG.MSP;
                        break;
                    case 0x1B:
                        pReg = (uint)JLINKARM.ARM_REG.PSP;
                        break;
                    case 0x1C:
                        pReg = (uint)JLINKARM.ARM_REG.PRIMASK;
                        break;
                    case 0x1F:
                        pReg = (uint)JLINKARM.ARM_REG.CONTROL;
                        break;

                    case 0x1D:
                        //Not Used
                        break;
                    case 0x1E:
                        //Not Used
                        break;
                }
                // Only a result of 0 counts as success here.
                int _result = JLINKARM.WriteReg((JLINKARM.ARM_REG)pReg, Convert.ToUInt32(x, 16));
                if (_result == 0)
                {
                    HandleSend("OK");
                }
                else
                {
                    Logger.LogError(unchecked((int)0x80000018), _result);
                    HandleSend("E 05");
                }
            }
        }

        /// <summary>
        /// Reads length bytes at address through an unmanaged buffer, which is freed on every path.
        /// The error reply E02 has no space, unlike the other handlers.
        /// </summary>
        public void HandleReadMemory(string recieve)
        {
            Match m = mRegex.Match(recieve);
            if (m.Success)
            {
                uint address = Convert.ToUInt32(m.Result("${address}"), 16);
                int length = Convert.ToInt32(m.Result("${length}"), 16);
                IntPtr x = Marshal.AllocHGlobal(length);
                int _result = JLINKARM.ReadMem(address, (uint)length, x);
                // The three address and length pairs below are answered with the buffer contents
                // even when ReadMem fails.
                if (_result == 0 ||
                    address == 0xFFFFFFFE && length == 4 ||
                    address == 0xFFFFFFFE && length == 2 ||
                    address == 0xFFFFFFF8 && length == 4)
                {
                    byte[] readb = new byte[length];
                    Marshal.Copy(x, readb, 0, length);
                    Marshal.FreeHGlobal(x);
                    HandleSend(ByteArray2String(readb));
                    return;
                }
                Marshal.FreeHGlobal(x);
            }
            HandleSend("E02");
        }

        /// <summary>
        /// Needs the binary data that ValidateRecieve left in XBuffer for this packet. A length
        /// beyond that data, or a failed write, replies E 03; only success clears the buffer.
        /// </summary>
        public void HandleWriteMemory(string recieve)
        {
            Regex x_regex = new Regex(@"X(?<address>[0-9a-fA-F]+),(?<length>[0-9a-fA-F]+)");
            Match m = x_regex.Match(recieve);
            if (m.Success && XBuffer != null)
            {
                uint address = Convert.ToUInt32(m.Result("${address}"), 16);
                int length = Convert.ToInt32(m.Result("${length}"), 16);
                if (length < 0 || length > XBuffer.Length)
                {
                    HandleSend("E 03");
                    return;
                }
                int _result = JLINKARM.WriteMem(address, (uint)length, XBuffer);
               
                if (Constants.Succeed(_result))
                {
                    XBuffer = null;
                    HandleSend("OK");
                    return;
                }
            }
            HandleSend("E 03");
        }

        /// <summary>
        /// M carries the data as hex text: length 2 with data "abcd" writes the bytes 0xAB then
        /// 0xCD at the address. A length of 0 replies OK without touching the target.
        /// </summary>
        public void HandleWriteMemoryHex(string recieve)
        {
            Match m = MRegex.Match(recieve);
            if (m.Success)
            {
                uint address = Convert.ToUInt32(m.Result("${address}"), 16);
                int length = Convert.ToInt32(m.Result("${length}"), 16);
                string hex = m.Result("${data}");
                // The hex text must hold exactly two digits per byte; otherwise the reply is E 03.
                if (hex.Length == length * 2)
                {
                    byte[] data = new byte[length];
                    for (int i = 0; i < length; i++)
                        data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    if (length == 0 || Constants.Succeed(JLINKARM.WriteMem(address, (uint)length, data)))
                    {
                        HandleSend("OK");
                        return;
                    }
                }
            }
            HandleSend("E 03");
        }

        /// <summary>
        /// The 'g' layout: R0-R15, XPSR, MSP, PSP, PRIMASK, BASEPRI, FAULTMASK, CONTROL.
        /// </summary>
        public void HandleWriteRegisters(string recieve)
        {
            // Expects 184 hex digits, which is 23 words; any other length replies E 05 without
            // writing anything.
            string hex = recieve.Substring(1);
            if (hex.Length == 92 * 2)
            {
                uint[] value = new uint[23];
                // Each word is sent little-endian: "78563412" parses as 0x78563412, and reversing
                // its bytes gives 0x12345678.
                for (int i = 0; i < value.Length; i++)
                    value[i] = BitConverter.ToUInt32(BitConverter.GetBytes(Convert.ToUInt32(hex.Substring(i * 8, 8), 16)).Reverse().ToArray(), 0);
                int _result = 0;
                // Writes indices 0 to PRIMASK in order, so value[i] goes to J-Link index i. The
                // results are ORed together, so one failing write makes the reply E 05 even though
                // the others stay written.
                for (int i = 0; i <= (int)JLINKARM.ARM_REG.PRIMASK; i++)
                    _result |= JLINKARM.WriteReg((JLINKARM.ARM_REG)i, value[i]);
                // CONTROL is written packed with FAULTMASK, BASEPRI and PRIMASK, as it is read.
                _result |= JLINKARM.WriteReg(JLINKARM.ARM_REG.CONTROL, (value[22] & 0xff) << 24 | (value[21] & 0xff) << 16 | (value[20] & 0xff) << 8 | (value[19] & 0xff));
                // The packing gives, for example, 0x02000001 for CONTROL 2, FAULTMASK 0, BASEPRI 0
                // and PRIMASK 1. Only a combined result of 0 replies OK.
                if (_result == 0)
                {
                    HandleSend("OK");
                    return;
                }
                Logger.LogError(unchecked((int)0x80000018), _result);
            }
            HandleSend("E 05");
        }

        /// <summary>
        /// Kill resets the core and answers OK or E 09.
        /// </summary>
        public void HandleKill()
        {
            HandleSend(Constants.Succeed(JLINKARM.Reset()) ? "OK" : "E 09");
        }

        /// <summary>
        /// The ? packet is always answered with a stop on signal 5 (SIGTRAP).
        /// </summary>
        public void HandleStatus()
        {
            string s = "";
            s += "S05";
            HandleSend(s);
        }

        /// <summary>
        /// Every v packet gets the empty reply, which GDB reads as unsupported.
        /// </summary>
        public void HandleVrequest(string recieve)
        {
            HandleSend("");
        }

        /// <summary>
        /// Waits until the core halts, or until HandleInterrupt raises virtual_cause_break. It then
        /// queues T05 and sends the whole send queue straight to the socket. If IsHalted reports an
        /// error, the error is logged and the wait ends with no stop reply.
        /// </summary>
        public void InquiryHalt()
        {
            int i = 0;
            do
            {
                // A virtual break ends the wait without asking the probe; a 10 ms sleep comes
                // before the stop reply.
                if (virtual_cause_break)
                {
                    Thread.Sleep(10);
                    virtual_cause_break = false;
                    break;
                }
                // Polls without a pause; a result of 0 means the core is still running.
                i = JLINKARM.IsHalted();
                if (!Constants.Succeed(i))
                {
                    Logger.LogError(unchecked((int)0x80000011), i);
                    return;
                }
                if (i != 0)
                {
                    virtual_cause_break = false;
                }
            } while (i == 0);

            HandleSend("T05");

            // The queue holds the '+' acknowledgements and any other replies still waiting, and
            // all of them leave in order.
            lock (Constants.Signal_SendBuffer)
            {
                while (SendBuffer.Count > 0)
                {
                    iSocket.Send(SendBuffer.Dequeue());
                }
            }
        }

        /// <summary>
        /// A failed step queues E 00 but still waits for the halt, so a T05 follows it.
        /// </summary>
        public void HandleStep()
        {
            int i = JLINKARM.Step();
            if (i!=0)
            {
                HandleSend("E 00");
            }
            InquiryHalt();
        }

        /// <summary>
        /// Starts the core and polls on a new thread, so RecieveProc stays free to take the 0x03
        /// interrupt that ends the run.
        /// </summary>
        public void HandleRun()
        {
            JLINKARM.GoEx(0xffffffff,0);
            new Thread(InquiryHalt) { Name = "StepInquiry" }.Start();
        }

        public void HandleDetach()
        {
            HandleSend("OK");
        }

        /// <summary>
        /// Sends no reply itself; the T05 comes from the InquiryHalt that is already waiting.
        /// </summary>
        public void HandleInterrupt()
        {
            if (!virtual_break_flag)
            {
                int i = JLINKARM.Halt();
                if (i != 0)
                {
                    Logger.LogError(unchecked((int)0x80000012), i);
                }
            }
            else
            {
                virtual_cause_break = true;
            }
        }

        /// <summary>
        /// The type selects an entry of BP_TYPE, and SetBPEx returns a handle above 0 on success.
        /// The handle is stored under type &lt;&lt; 32 | address: type 1 at 0x08000100 gives key
        /// 0x108000100. Inserting the same type and address twice makes Dictionary.Add throw, and
        /// RecieveProc only logs it.
        /// </summary>
        public void HandleInsertPoint(string recieve)
        {
            Match m = Zregex.Match(recieve);
            if (m.Success)
            {
                uint type = Convert.ToUInt32(m.Result("${type}"), 16);
                uint address = Convert.ToUInt32(m.Result("${address}"), 16);
                int length = Convert.ToInt32(m.Result("${length}"), 16);
                if (type < BP_TYPE.Length)
                {
                    //Thumb Mode
                    int result =JLINKARM.SetBPEx(address, BP_TYPE[type]);
                    if (result>0)
                    {
                        PointsHandle.Add((ulong)type << 32 | address, result);
                        HandleSend("OK");
                        return;
                    }
                }
            }
            HandleSend("E 06");
        }

        /// <summary>
        /// Finds the handle by the same type and address key that HandleInsertPoint uses. An
        /// unknown key or a failed clear replies E 07 and keeps the entry.
        /// </summary>
        public void HandleRemovePoint(string recieve)
        {
            Match m = zRegex.Match(recieve);
            if (m.Success)
            {
                uint type = Convert.ToUInt32(m.Result("${type}"), 16);
                uint address = Convert.ToUInt32(m.Result("${address}"), 16);
                int length = Convert.ToInt32(m.Result("${length}"), 16);
                ulong key = (ulong)type << 32 | address;
                if (PointsHandle.ContainsKey(key))
                {
                    int _result = JLINKARM.ClrBPEx(PointsHandle[key]);
                    if (_result == 0)
                    {
                        PointsHandle.Remove(key);
                        HandleSend("OK");
                        return;
                    }
                }
            }
            HandleSend("E 07");
        }

        /// <summary>
        /// Frames a reply as $text#xx, with the byte sum modulo 256 in two lowercase hex digits.
        /// "OK" is 0x4F + 0x4B = 0x9A, giving "$OK#9a", and "" gives "$#00". Null sends nothing.
        /// The method only queues; the bytes reach the socket when InquiryHalt drains the queue.
        /// </summary>
        public void HandleSend(string send)
        {
            try
            {
                if (send == null)
                {
                    return;
                }

                //check
                byte[] recieve = Encoding.Default.GetBytes(send);
                Func<byte, int> foo = delegate(byte element)
                {
                    return element;
                };
                int sum = recieve.Sum(foo);
                sum &= 0xff;

                //Get Send String
                string str = String.Format("${0}#{1}", send, Convert.ToString(sum, 16).PadLeft(2, '0'));
                lock (Constants.Signal_SendBuffer)
                {
                    send_buffer.Enqueue(Encoding.Default.GetBytes(str));
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

    }
}
