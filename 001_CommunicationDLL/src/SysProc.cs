/*
 * Static part procedures that the protocol binds to frame parts, for both sending and receiving.
 * The encoders (1, 3, 4, 5 and checksum) build a part's bytes from PartInfo: a fixed value, the
 * data length, the function code, the data field itself, or a byte sum of earlier parts. The
 * decoders (6 to 12) read a slice of DataField at Start, then check or convert it. They store
 * results in user_paras under keys beginning with '#', set RealLength, and return 0, or a nonzero
 * code rather than throwing. Procs 9 and 12 need #data_length from proc 7, so that part must come
 * earlier.
 */
namespace CommunicationDLL
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 系统提供的一些常用封包/解包处理方法
    /// </summary>
    internal class SysProc
    {
        #region 通用
        /// <summary>
        /// Emits the configured Value sized to Length with Fill, independent of any user parameter.
        /// </summary>
        internal static uint option_proc_1(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            //固定长度字段
            out_buf = Utils.fill(sys_paras.Value, sys_paras.Length, sys_paras.Fill);
            return (uint)0;
        }

        /// <summary>
        /// Sums every byte of the parts emitted so far, wrapping modulo 2^32, and keeps the first
        /// Length bytes of the sum in BitConverter order. On a little-endian machine, bytes 01 FF
        /// 10 sum to 0x110, and with Length 2 the output is 10 01.
        /// </summary>
        internal static uint option_proc_checksum(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            if (sys_paras.Length > 4 || sys_paras.Length <= 0)
            {
                throw new Exception("option_proc_checksum出错：校验和长度非法");
            }

            uint add = 0;
            foreach (byte[] buf in sys_paras.FrameData)
            {
                foreach (byte b in buf)
                {
                    add += b;
                }
            }

            byte[] all_buf = BitConverter.GetBytes(add);
            out_buf = new byte[sys_paras.Length];
            for (int i = 0; i < sys_paras.Length; ++i)
            {
                out_buf[i] = all_buf[i];
            }
            return (uint)0;
        }

        /// <summary>
        /// Data field length plus Value[0]; for example, 20 data bytes with Value[0] = 2 give 22,
        /// which is then sized to Length.
        /// </summary>
        internal static uint option_proc_3(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = Utils.fill(BitConverter.GetBytes(sys_paras.DataField.Length + sys_paras.Value[0]),
                sys_paras.Length, sys_paras.Fill);
            return (uint)0;
        }

        /// <summary>
        /// The function code arrives through FuncCode, which encode_frame sets from the parameters.
        /// </summary>
        internal static uint option_proc_4(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = Utils.fill(BitConverter.GetBytes(sys_paras.FuncCode),
                sys_paras.Length, sys_paras.Fill);
            return (uint)0;
        }
        #endregion

        /// <summary>
        /// Copies the data field built by encode_data into the frame, sized to Length.
        /// </summary>
        internal static uint option_proc_5(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = Utils.fill(sys_paras.DataField,
                sys_paras.Length, sys_paras.Fill);
            return (uint)0;
        }

        /// <summary>
        /// Checks that the slice equals Value, with positions past Value's end required to equal
        /// Fill. For example, Value {AB}, Length 2 and Fill 0 expect AB 00. It returns 1 on
        /// mismatch or when the slice runs past the data.
        /// </summary>
        internal static uint option_proc_6(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;
            if (sys_paras.Length <= 0 || sys_paras.Start + sys_paras.Length > sys_paras.DataField.Length)
            {
                return 1;
            }

            for (int i = 0; i < sys_paras.Length; ++i)
            {
                if (i < sys_paras.Value.Length)
                {
                    if (sys_paras.Value[i] != sys_paras.DataField[i + sys_paras.Start])
                    {
                        return 1;
                    }
                }
                else
                {
                    if (sys_paras.Fill != sys_paras.DataField[i + sys_paras.Start])
                    {
                        return 1;
                    }
                }
            }

            return (uint)0;
        }

        /// <summary>
        /// Reads a length field of 1 to 4 bytes and stores it minus Value[0] as #data_length. For
        /// example, a field value of 34 with Value[0] = 2 stores 32. The range check comes first,
        /// so an overrun returns 1 before a bad Length can return 3.
        /// </summary>
        internal static uint option_proc_7(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;
            if (sys_paras.Start + sys_paras.Length > sys_paras.DataField.Length)
            {
                return 1;
            }

            if (sys_paras.Length <= 0 || sys_paras.Length > 4)
            {
                return 3;
            }

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            uint data_length = Utils.to_uint32(ref out_buf, sys_paras.Length);
            user_paras["#data_length"] = Comm.ParaVal.GetParaVal(Comm.ParaVal.GetParaVal(data_length).ToUInt() - sys_paras.Value[0]);

            sys_paras.RealLength = sys_paras.Length;
            return (uint)0;
        }

        /// <summary>
        /// Decodes the function-code field into #func_code.
        /// </summary>
        internal static uint option_proc_8(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;
            if (sys_paras.Length <= 0 || sys_paras.Start + sys_paras.Length > sys_paras.DataField.Length)
            {
                return 1;
            }

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            UInt32 func_code = Utils.to_uint32(ref out_buf, sys_paras.Length);
            user_paras["#func_code"] = Comm.ParaVal.GetParaVal(func_code);

            sys_paras.RealLength = sys_paras.Length;
            return (uint)0;
        }

        /// <summary>
        /// Takes #data_length bytes at Start into #data. It throws when the key is absent, and
        /// returns 1 when the length is negative or runs past the received data.
        /// </summary>
        internal static uint option_proc_9(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;
            int data_length = 0;

            if (!user_paras.ContainsKey("#data_length"))
            {
                throw new Exception("不定长度数据域处理异常，帧头部分未包括数据域长度信息");
            }
            data_length = user_paras["#data_length"].ToInt();
            if (data_length < 0 || sys_paras.Start + data_length > sys_paras.DataField.Length)
            {
                return 1;
            }

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, data_length);
            user_paras["#data"] = Comm.ParaVal.GetParaVal(out_buf);

            sys_paras.RealLength = data_length;
            return (uint)0;
        }

        /// <summary>
        /// Decodes a status field into #state.
        /// </summary>
        internal static uint option_proc_11(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;
            if (sys_paras.Length <= 0 || sys_paras.Start + sys_paras.Length > sys_paras.DataField.Length)
            {
                return 1;
            }
            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            uint state = Utils.to_uint32(ref out_buf, sys_paras.Length);
            user_paras["#state"] = Comm.ParaVal.GetParaVal(state);

            sys_paras.RealLength = sys_paras.Length;
            return (uint)0;
        }

        /// <summary>
        /// Checks a received checksum against the sum of every byte before Start, returning 4 on
        /// mismatch. On success the value is stored as #check.
        /// </summary>
        internal static uint option_proc_10(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;

            //校验长度大于0且不大于4
            if (sys_paras.Length <= 0 || sys_paras.Length > 4)
            {
                return 3;
            }

            if (sys_paras.Start + sys_paras.Length > sys_paras.DataField.Length)
            {
                return 1;
            }

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            uint check_value = Utils.to_uint32(ref out_buf, sys_paras.Length);


            uint add = 0;
            for (int i = 0; i < sys_paras.Start; ++i)
            {
                add += sys_paras.DataField[i];
            }
            byte[] add_buf = BitConverter.GetBytes(check_value);
            byte[] sum_buf = BitConverter.GetBytes(add);

            // Only the first Length bytes are compared, so with Length 1 just the lowest byte of
            // the sum has to match.
            for (int i = 0; i < sys_paras.Length; ++i)
            {
                if (add_buf[i] != sum_buf[i])
                {
                    return 4; //校验和错误
                }
            }

            user_paras["#check"] = Comm.ParaVal.GetParaVal(check_value);

            return (uint)0;
        }


        /// <summary>
        /// Accepts only a #data_length of exactly 1536, then takes a fixed 1525 bytes at Start into
        /// #data. Any other length, or a slice that runs past the data, returns 1.
        /// </summary>
        internal static uint option_proc_12(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf)
        {
            out_buf = null;

            if (!user_paras.ContainsKey("#data_length"))
            {
                throw new Exception("数据域处理异常，帧头部分未包括数据域长度信息");
            }

            if (user_paras["#data_length"].ToInt() != 1536)
            {
                return 1;
            }
            int data_length = 1525;
            if (sys_paras.Start + data_length > sys_paras.DataField.Length)
            {
                return 1;
            }

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, data_length);
            user_paras["#data"] = Comm.ParaVal.GetParaVal(out_buf);

            sys_paras.RealLength = data_length;
            return (uint)0;
        }

    }
}
