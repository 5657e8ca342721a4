/*
 * Static part procedures sharing one signature. Each takes a part's settings and frame data, may
 * read or write entries in user_paras, and returns 0 on success or a nonzero status. The
 * procedures 1, 3, 4, 5 and checksum build out_buf from the part's settings. Procedures 6 to 12
 * check or extract bytes of DataField starting at Start and pass results on through user_paras
 * keys beginning with #. option_proc_9 and option_proc_12 throw unless #data_length was stored
 * earlier, which option_proc_7 does.
 */
using System;
using System.Collections.Generic;

namespace CommunicationDLL {
    class SysProc {
        public SysProc() { }
        internal static uint option_proc_1(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = Utils.fill(sys_paras.Value, sys_paras.Length, sys_paras.Fill);
            return 0;
        }
        /// <summary>
        /// Sums every byte of every FrameData section into a uint, wrapping past 2^32. It then
        /// keeps the first Length bytes, 1 to 4, of the sum in BitConverter's machine byte order.
        /// For example, bytes 01 02 FF sum to 0x102, and with Length 2 a little-endian machine
        /// gives 02 01.
        /// </summary>
        internal static uint option_proc_checksum(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            if (sys_paras.Length > 4 || sys_paras.Length <= 0) {
                throw new System.Exception(@"option_proc_checksum出错：校验和长度非法");
            }

            uint checksum = 0;

            foreach (byte[] section in sys_paras.FrameData) {
                foreach (byte data in section) {
                    checksum += data;
                }
            }

            byte[] checksum_buf = BitConverter.GetBytes(checksum);

            out_buf = new byte[sys_paras.Length];

            for (int i = 0; i < sys_paras.Length; i++) out_buf[i] = checksum_buf[i];

            return 0;
        }
        internal static uint option_proc_3(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            // Encodes the data field length plus Value[0]; for example, 10 data bytes with a
            // Value[0] of 6 give 16. option_proc_7 subtracts Value[0] again when decoding. Value
            // must hold at least one byte.
            out_buf = Utils.fill(BitConverter.GetBytes(sys_paras.DataField.Length + sys_paras.Value[0]),
                                 sys_paras.Length, sys_paras.Fill);
            return 0;
        }
        internal static uint option_proc_4(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = Utils.fill(BitConverter.GetBytes(sys_paras.FuncCode), sys_paras.Length, sys_paras.Fill);
            return 0;
        }
        internal static uint option_proc_5(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = Utils.fill(sys_paras.DataField, sys_paras.Length, sys_paras.Fill);
            return 0;
        }
        /// <summary>
        /// Returns 0 only when the Length bytes at Start equal Value, with Fill expected wherever
        /// Value is shorter. For example, Value AA with Length 3 and Fill 00 accepts only AA 00 00.
        /// A bad range returns 1.
        /// </summary>
        internal static uint option_proc_6(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;
            if (sys_paras.Length <= 0 || (sys_paras.Start + sys_paras.Length) > sys_paras.DataField.Length)
                return 1;

            for (int i = 0; i < sys_paras.Length; i++) {
                if (i < sys_paras.Value.Length) {
                    if (sys_paras.Value[i] != sys_paras.DataField[i + sys_paras.Start])
                        return 1;
                }
                else if (sys_paras.Fill != sys_paras.DataField[i + sys_paras.Start])
                    return 1;
            }

            // 符合认证信息
            return 0;
        }
        /// <summary>
        /// Reads a 1 to 4 byte field at Start, applies the part's endian setting, and stores the
        /// value minus Value[0] as #data_length. For example, a field of 16 with a Value[0] of 6
        /// stores 10. The range check runs first, so a field past the data returns 1 before the
        /// size check can return 3.
        /// </summary>
        internal static uint option_proc_7(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;
            if (sys_paras.Start + sys_paras.Length > sys_paras.DataField.Length)
                return 1;
            else if (sys_paras.Length <= 0 || sys_paras.Length > 4) {
                return 3;
            }
            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            uint data_length = Utils.to_uint32(ref out_buf, sys_paras.Length);
            user_paras[@"#data_length"] = Comm.ParaVal.GetParaVal(Comm.ParaVal.GetParaVal(data_length).ToUInt() - sys_paras.Value[0]);
            sys_paras.RealLength = sys_paras.Length;
            return 0;
        }
        /// <summary>
        /// Decodes the same way as option_proc_7, without the 4-byte limit, and stores the value
        /// unchanged as #func_code.
        /// </summary>
        internal static uint option_proc_8(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;
            if (sys_paras.Length <= 0 || (sys_paras.Start + sys_paras.Length) > sys_paras.DataField.Length)
                return 1;
            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            uint func_code = Utils.to_uint32(ref out_buf, sys_paras.Length);

            user_paras[@"#func_code"] = Comm.ParaVal.GetParaVal(func_code);

            sys_paras.RealLength = sys_paras.Length;

            return 0;
        }
        /// <summary>
        /// Copies #data_length bytes from Start into #data. RealLength becomes that count instead
        /// of the configured Length.
        /// </summary>
        internal static uint option_proc_9(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;

            if (!user_paras.ContainsKey(@"#data_length"))
                throw new System.Exception(@"不定长度数据域处理异常，帧头部分未包括数据域长度信息");

            int data_length = user_paras[@"#data_length"].ToInt();

            if (data_length < 0 || (sys_paras.Start + data_length) > sys_paras.DataField.Length)
                return 1;

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, data_length);

            user_paras[@"#data"] = Comm.ParaVal.GetParaVal(out_buf);

            sys_paras.RealLength = data_length;
            return 0;
        }
        internal static uint option_proc_11(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;
            if (sys_paras.Length <= 0 || (sys_paras.Start + sys_paras.Length) > sys_paras.DataField.Length)
                return 1;
            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);
            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);
            uint uc_state = Utils.to_uint32(ref out_buf, sys_paras.Length);

            user_paras[@"#state"] = Comm.ParaVal.GetParaVal(uc_state);

            sys_paras.RealLength = sys_paras.Length;

            return 0;
        }
        /// <summary>
        /// Compares the stored 1 to 4 byte checksum with the uint sum of all DataField bytes before
        /// Start, over the first Length bytes of each BitConverter form. Returns 3 for a bad
        /// Length, 1 for an overrun and 4 for a mismatch, and stores #check only on success.
        /// </summary>
        internal static uint option_proc_10(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;

            if (sys_paras.Length <= 0 || sys_paras.Length > 4)
                return 3;
            else if ((sys_paras.Start + sys_paras.Length) > sys_paras.DataField.Length)
                return 1;

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, sys_paras.Length);

            Utils.endian_proc(sys_paras.Endian, ref out_buf, 0, sys_paras.Length);

            uint uc_checksum = Utils.to_uint32(ref out_buf, sys_paras.Length);
            uint uc_sum = 0;
            for (int i = 0; i < sys_paras.Start; i++)
                uc_sum += sys_paras.DataField[i];

            byte[] input_buf = BitConverter.GetBytes(uc_checksum);
            byte[] cs_buf = BitConverter.GetBytes(uc_sum);

            for (int i = 0; i < sys_paras.Length; i++) {
                if (input_buf[i] != cs_buf[i])
                    return 4;
            }
            user_paras[@"#check"] = Comm.ParaVal.GetParaVal(uc_checksum);
            return 0;
        }
        /// <summary>
        /// Accepts only a #data_length of exactly 1536, then copies a fixed 1525 bytes from Start
        /// into #data. Returns 1 otherwise, or when those bytes run past DataField.
        /// </summary>
        internal static uint option_proc_12(ref Comm.PartInfo sys_paras, ref Dictionary<string, Comm.ParaVal> user_paras, out byte[] out_buf) {
            out_buf = null;

            if (!user_paras.ContainsKey(@"#data_length"))
                throw new System.Exception(@"数据域处理异常，帧头部分未包括数据域长度信息");

            int full_length = user_paras[@"#data_length"].ToInt();

            // 强制定死1536大小
            if (full_length != 1536)
                return 1;
            int data_length = 1525;
            if ((sys_paras.Start + data_length) > sys_paras.DataField.Length)
                return 1;

            out_buf = Utils.fill_data(ref sys_paras.DataField, sys_paras.Start, data_length);

            user_paras[@"#data"] = Comm.ParaVal.GetParaVal(out_buf);

            sys_paras.RealLength = data_length;
            return 0;
        }
    }
}
