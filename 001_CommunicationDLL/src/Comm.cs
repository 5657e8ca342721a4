/*
 * Wraps a configurable framing protocol around one communication device. Callers register the
 * protocol XML path, numbered encoding and decoding procedures, events, a receive callback and the
 * device, then call Initial so ImportXML fills the shared Protocol. Send encodes parameters in two
 * stages through SendFrame and writes them to the device. On a synchronous send it decodes the
 * reply with ReceiveFrame into '#'-prefixed frame fields plus named data fields. Frames the device
 * delivers through DeviceCallback take the same decode path before reaching the registered
 * callback, and all sends from every instance are serialized on one static lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CommunicationDLL
{
    public class Comm
    {
        /// <summary>
        /// Status codes returned by Send, where K_OK is the only success value. The two groups
        /// reuse the numbers 1 and 2, so callers should compare against the names rather than the
        /// raw numbers.
        /// </summary>
        public class ErrInfo
        {
            public const int K_ErrorInvalidFrame    = 1;
            public const int K_ErrorInvalidInteger  = 2;
            public const int K_ErrorInvalidFieldLength = 3;
            public const int K_ErrorDataCheckFailed = 4;
            public const int K_ErrorInvalidDevice   = 5;
            public const int K_ErrorCommFailed      = 6;
            public const int K_ErrorDeviceID        = 7;
            public const int K_ErrorNoEEPRom        = 8;
            public const int K_ErrorNotConnected    = 9;

            public const int K_OK                   = 0;
            public const int K_Failed               = 1;
            public const int K_ReadTimeout          = 2;
        }

        /// <summary>
        /// Working state handed between the frame decoders and the registered procedures for one
        /// part or parameter. DataField is the whole buffer being read, Start is the offset of the
        /// current item and Length is its configured size. RealLength is the number of bytes the
        /// item actually used, which the decoders add to Start to reach the next item.
        /// </summary>
        public class PartInfo
        {
            public int Length;
            public byte Fill;
            public byte[] Value;

            public byte[] DataField;
            public List<byte[]> FrameData;
            public uint FuncCode;
            public int Start;
            public byte Endian;

            public int RealLength;
            public uint FrameSize;

            public PartInfo()
            {
                Length = 0;
                Fill = 0;
                Value = null;
                DataField = null;
                FrameData = null;
                FuncCode = 0;
                Start = 0;
                Endian = 0;
                RealLength = 0;
                FrameSize = 0;
            }
        }

        
        /// <summary>
        /// Tagged value in which Kind says which single private field holds data. Every To*
        /// accessor checks Kind instead of converting between fields, and throws when the kind does
        /// not fit.
        /// </summary>
        public class ParaVal
        {
            public enum ParaKind
            {
                K_ParaNone      = 0,
                K_ParaByte      = 1,
                K_ParaShort     = 2,
                K_ParaUInt      = 3,
                K_ParaArray     = 4,
                K_ParaString    = 5,
                K_ParaSInt      = 6,
                K_ParaList      = 7
            }

            byte        m_ui8;
            ushort      m_ui16;
            uint        m_ui32;
            int         m_si32;
            byte[]      m_bytes;
            string      m_str;
            List<byte[]> m_list;

            public ParaKind Kind;

            /// <summary>
            /// Integers go through BitConverter and so follow the machine's byte order; on a
            /// little-endian machine a K_ParaUInt of 0x12345678 yields 78 56 34 12. Arrays return
            /// the stored array itself, so changing the result changes this value. K_ParaNone and
            /// K_ParaList yield null.
            /// </summary>
            public byte[] ToBytes()
            {
                byte[] data = null;

                switch (Kind)
                {
                    case ParaKind.K_ParaByte:
                        data = new byte[1];
                        data[0] = m_ui8;
                        break;
                    case ParaKind.K_ParaUInt:
                        data = BitConverter.GetBytes(m_ui32);
                        break;
                    case ParaKind.K_ParaShort:
                        data = BitConverter.GetBytes(m_ui16);
                        break;
                    case ParaKind.K_ParaArray:
                        data = m_bytes;
                        break;

                    case ParaKind.K_ParaSInt:
                        data = BitConverter.GetBytes(m_si32);
                        break;
                    case ParaKind.K_ParaString:
                        throw new Exception("ParaVal类型错误，string类型数据不能转换为byte[]");
                }

                return data;
            }

            public string ToStr()
            {
                if (Kind == ParaKind.K_ParaString)
                {
                    return m_str;
                }

                throw new Exception("ParaVal类型错误：无效string数据");
            }

            /// <summary>
            /// Unsigned kinds print as unpadded upper-case hex, so byte 10 gives "0xA". K_ParaSInt
            /// prints as decimal, while arrays and lists print fixed placeholders rather than their
            /// contents.
            /// </summary>
            public string ToPrintString()
            {
                switch (Kind)
                {
                    case ParaKind.K_ParaByte:
                        return "0x" + Convert.ToString(m_ui8, 16).ToUpper();
                    case ParaKind.K_ParaShort:
                        return "0x" + Convert.ToString(m_ui16, 16).ToUpper();
                    case ParaKind.K_ParaUInt:
                        return "0x" + Convert.ToString(m_ui32, 16).ToUpper();
                    case ParaKind.K_ParaSInt:
                        return Convert.ToString(m_si32);
                    case ParaKind.K_ParaString:
                        return m_str;
                    case ParaKind.K_ParaArray:
                        return "[ ]";
                    case ParaKind.K_ParaList:
                        return "< >";
                    default:
                        return "";
                }
            }

            public List<byte[]> ToList()
            {
                if (Kind == ParaKind.K_ParaList)
                {
                    return m_list;
                }

                throw new Exception("ParaVal类型错误：无效list数据");
            }

            /// <summary>
            /// K_ParaUInt is cast without a range check, so in the default unchecked context
            /// 0xFFFFFFFF comes back as -1.
            /// </summary>
            public int ToInt()
            {
                switch (Kind)
                {
                    case ParaKind.K_ParaByte:
                        return m_ui8;
                    case ParaKind.K_ParaUInt:
                        return (int)m_ui32;
                    case ParaKind.K_ParaShort:
                        return m_ui16;
                    case ParaKind.K_ParaSInt:
                        return m_si32;
                    default:
                        throw new Exception("ParaVal类型错误：无效integer数据");
                }

            }

            /// <summary>
            /// Mirror of ToInt in the other direction: a K_ParaSInt of -1 comes back as 4294967295.
            /// </summary>
            public UInt32 ToUInt()
            {
                switch (Kind)
                {
                    case ParaKind.K_ParaByte:
                        return m_ui8;
                    case ParaKind.K_ParaUInt:
                        return m_ui32;
                    case ParaKind.K_ParaShort:
                        return m_ui16;
                    case ParaKind.K_ParaSInt:
                        return (UInt32)m_si32;
                    default:
                        throw new Exception("ParaVal类型错误：无效integer数据");
                }
            }

            /// <summary>
            /// C# overload resolution picks the factory from the argument's static type. A plain
            /// literal such as 5 is an int and yields K_ParaSInt, so a cast to byte, ushort or uint
            /// is needed to get the other kinds.
            /// </summary>
            public static ParaVal GetParaVal(byte val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaByte;
                para_val.m_ui8 = val;

                return para_val;
            }

            public static ParaVal GetParaVal(ushort val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaShort;
                para_val.m_ui16 = val;

                return para_val;
            }

            public static ParaVal GetParaVal(UInt32 val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaUInt;
                para_val.m_ui32 = val;

                return para_val;
            }

            public static ParaVal GetParaVal(int val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaSInt;
                para_val.m_si32 = val;

                return para_val;
            }

            /// <summary>
            /// Stores the array reference, not a copy.
            /// </summary>
            public static ParaVal GetParaVal(byte[] val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaArray;
                para_val.m_bytes = val;

                return para_val;
            }

            public static ParaVal GetParaVal(string val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaString;
                para_val.m_str = val;

                return para_val;
            }

            public static ParaVal GetParaVal(List<byte[]> val)
            {
                ParaVal para_val = new ParaVal();
                para_val.Kind = ParaKind.K_ParaList;
                para_val.m_list = val;

                return para_val;
            }
        }

        /// <summary>
        /// Handlers return 0 for success; ReceiveFrame.decode_frame treats any other value from a
        /// part procedure as a decode error.
        /// </summary>
        public delegate uint DeviceCallBack(ref byte[] buf);
        public delegate uint CallBack(ref Dictionary<string, ParaVal> user_paras);
        public delegate uint FrameProc(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras, out byte[] out_buf);
        public delegate uint Proc(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras);
        public delegate uint ReceiveFrameProc(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras, out byte[] out_buf);

        /// <summary>
        /// The Protocol starts empty, so RegProtocol and Initial must run before sending. RegDevice
        /// must also run first, or Send stops at the device check.
        /// </summary>
        public Comm()
        {
            m_protocol = new Protocol();
            m_device = null;
            m_callback = null;
        }

        #region C# Interface in Comm.cs

        /// <summary>
        /// Log output goes to Burner.log beside the executable, but only when that file already
        /// exists, so removing the file turns logging off.
        /// </summary>
        private String LogFile = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, @"Burner.log");
        private int frame_idx = 0;
        /// <summary>
        /// Each entry is prefixed with minute-second-millisecond, with milliseconds padded to three
        /// digits, as in 5-7-042. No newline is added, so callers end their messages with one. A
        /// write failure shows a modal message box instead of throwing.
        /// </summary>
        public void Log(string message)
        {
            System.IO.StreamWriter sr = null;
            try
            {
                System.DateTime dt = System.DateTime.Now;
                if (System.IO.File.Exists(LogFile))
                {
                    System.IO.File.AppendAllText(LogFile, string.Format("{0}-{1}-{2}    {3}", dt.Minute, dt.Second, (dt.Millisecond.ToString()).PadLeft(3, '0'), message));
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("系统异常，记录Log文件失败");
            }
            finally
            {
                if (null != sr)
                {
                    sr.Close();
                }

            }
        }

        /// <summary>
        /// Only records the path; nothing is read until Initial.
        /// </summary>
        public uint RegProtocol(string filename)
        {
            m_protocol.XML_file = filename;

            return 0;
        }

        public uint RegFrameProc(uint proc_id, FrameProc proc)
        {
            m_protocol.reg_option_proc(proc_id, proc);
            return 0;
        }

        public uint RegProc(uint proc_id, Proc proc)
        {
            m_protocol.reg_proc(proc_id, proc);
            return 0;
        }

        public uint RegCallback(CallBack proc)
        {
            m_callback = proc;
            return 0;
        }

        public uint RegEvent(uint event_id, Proc evt)
        {
            m_protocol.reg_event(event_id, evt);
            return 0;
        }

        public uint RegDevice(ICommDevice device)
        {
            m_device = device;
            // Hooks DeviceCallback into the device so frames it delivers are decoded here; a null
            // device throws NullReferenceException on this call.
            m_device.RegCallback(DeviceCallback);
            return 0;
        }

        public uint Initial()
        {
            // Hands m_protocol, which holds the path from RegProtocol and the registered
            // procedures, to ImportXML to load.
            ImportXML import_xml = new ImportXML(ref m_protocol);
            import_xml.Load();
            
            return 0;
        }

        public uint AsynSend(ref Dictionary<string, ParaVal> in_paras)
        {
            Dictionary<string, ParaVal> out_paras = null;
            // Uses the device's single-timeout Write, and no reply is read or decoded.
            return Send(false, ref in_paras, ref out_paras);
        }

        public uint SynSend(ref Dictionary<string, ParaVal> in_paras, ref Dictionary<string, ParaVal> out_paras, int r_time_out = -1, int w_time_out = -1, int wait_time = 0)
        {
            // The timeouts and wait time go unchanged to the device's Write; on K_OK, out_paras
            // holds the decoded reply.
            return Send(true, ref in_paras, ref out_paras, r_time_out, w_time_out, wait_time);
        }

        /// <summary>
        /// Static, so sends from every Comm instance run one at a time, covering the encode, the
        /// write and the reply decode.
        /// </summary>
        static object g_send_signal = new object();
        internal static object print_signal = new object();

        /// <summary>
        /// The outer catch turns exceptions from encoding, writing or decoding into status codes,
        /// so callers see a code rather than an exception.
        /// </summary>
        uint Send(bool is_syn, ref Dictionary<string, ParaVal> in_paras, ref Dictionary<string, ParaVal> out_paras, int r_time_out = -1, int w_time_out = -1, int wait_time = 0)
        {
            try
            {
                Log(string.Format("Frame{0}: 开始发送\n", ++frame_idx));

                lock (g_send_signal)
                {
                    // Replaced before any check, so callers get a fresh empty dictionary even on
                    // failure, and the dictionary they passed in is never filled.
                    out_paras = new Dictionary<string, ParaVal>();

                    if (null == m_device)
                    {
                        return ErrInfo.K_ErrorInvalidDevice;
                    }
                    byte[] data = null;

                    // The data field is encoded first, then encode_frame wraps it, taking in_paras
                    // as well as the encoded data.
                    data = SendFrame.encode_data(ref in_paras, ref m_protocol);
                    Log(string.Format("Frame{0}: 编码数据域\n", frame_idx));

                    data = SendFrame.encode_frame(ref in_paras, ref m_protocol, ref data);
                    Log(string.Format("Frame{0}: 编码完成\n", frame_idx));

                    if (is_syn == true)
                    {
                        byte[] buf = null;
                        uint status_code = m_device.Write(ref data, ref buf, r_time_out, w_time_out, wait_time);
                        Log(string.Format("Frame{0}: 发送完成\n", frame_idx));

                        // Checked before the generic test below, which would otherwise report a
                        // disconnected device as K_ErrorCommFailed.
                        if (status_code == ConstantDefine.D_NotConnected)
                        {
                            Log(string.Format("设备未连接\n", 0));
                            return ErrInfo.K_ErrorNotConnected;
                        }

                        // A zero status with no reply buffer still counts as a failed exchange.
                        if (status_code != 0 || null == buf)
                        {
                            Log(string.Format("状态码错误: {0}\n", status_code));
                            return ErrInfo.K_ErrorCommFailed;
                        }

                        try
                        {
                            DecodeFrame(ref in_paras, ref buf, ref out_paras);
                            Log(string.Format("Frame{0}: 解码完成\n", frame_idx));

                        }
                        catch (Exception e)
                        {
                            // Decode errors whose message mentions device_id become K_Failed; any
                            // other decode exception is rethrown and mapped by the outer catch.
                            if (e.Message.Contains("device_id"))
                            {
                                return ErrInfo.K_Failed;
                            }

                            throw e;
                        }

                    }
                    else
                    {
                        // S_OK is 0, so any nonzero write status fails the asynchronous send.
                        if (m_device.Write(ref data, w_time_out) != ConstantDefine.S_OK)
                        {
                            Log("异步发送失败");
                            return ErrInfo.K_ErrorCommFailed;
                        }
                    }

                    return ErrInfo.K_OK;
                }
            }
            catch (Exception e)
            {
                // Matched by message text, so an encoding or decoding error raised with the
                // no-EEPROM message maps to K_ErrorNoEEPRom. Everything else, including a rethrown
                // decode error, becomes K_ErrorCommFailed after its message and stack trace are
                // logged.
                if(e.Message.Contains("无EEPROM数据"))
                {
                    Log("无EEPROM数据");
                    return ErrInfo.K_ErrorNoEEPRom;
                }
                else
                {
                    Log(e.Message);
                    Log(e.StackTrace);
                    return ErrInfo.K_ErrorCommFailed;
                }
            }
        }

        internal static void PrintFrame(bool is_send, ref byte[] frame)
        {
            lock(print_signal)
            {
                if(null != frame)
                {
                    if (is_send)
                    {
                    }
                    else
                    {
                    }

                    foreach (var b in frame)
                    {
                        var des = "00" + Convert.ToString(b, 16).ToUpper();
                    }
                }
            }
        }

        internal void PrintPara(ref Dictionary<string, ParaVal> paras)
        {
            
            lock (print_signal)
            {
                if (null != paras)
                {
                    foreach (var k in paras.Keys)
                    {
                    }
                }
            }
        }

        //逆向编码
        uint DecodeFrame(ref Dictionary<string, ParaVal> in_paras, ref byte[] buf, ref Dictionary<string, ParaVal> out_paras)
        {
            // Frame decoding places only '#'-prefixed fields in out_paras. The data field is
            // decoded only when that pass produced both #data and #func_code, and the function
            // code selects the receive layout.
            ReceiveFrame.decode_frame(ref buf, ref out_paras, ref m_protocol);

            if (out_paras.ContainsKey("#data") && out_paras.ContainsKey("#func_code"))
            {
                ReceiveFrame.decode_data(ref in_paras, ref out_paras, ref m_protocol);
            }

            return ErrInfo.K_OK;
        }

        //设备回调
        uint DeviceCallback(ref byte[] buf)
        {
            // Nothing is decoded unless RegCallback set a handler. Decoding uses an empty
            // in_paras, so a receive parameter of length 0, which copies from the request, throws
            // here. Exceptions propagate to the device that called in, and this path does not take
            // g_send_signal.
            if (m_callback != null)
            {
                Dictionary<string, ParaVal> out_paras = new Dictionary<string, ParaVal>();
                Dictionary<string, ParaVal> in_paras = new Dictionary<string, ParaVal>();

                DecodeFrame(ref in_paras, ref buf, ref out_paras);

                m_callback(ref out_paras);
            }
            return ErrInfo.K_OK;
        }
        #endregion

        /// <summary>
        /// Set by the constructor and filled by Initial; m_device and m_callback stay null until
        /// registered.
        /// </summary>
        Protocol            m_protocol;
        ICommDevice         m_device;
        CallBack            m_callback;
    }
}
