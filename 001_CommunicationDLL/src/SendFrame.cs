/*
 * Builds outgoing byte frames. encode_data turns the named parameter values for one function into
 * the data field. encode_frame then wraps that data field in the device's send-frame parts, each
 * produced by its bound proc. The parameter dictionary is shared between them: encode_data may
 * replace the function-code entry with its numeric form, and encode_frame reads that entry as a
 * uint. Call encode_data first and pass its result to encode_frame as data.
 */
namespace CommunicationDLL
{
    using System;
    using System.Collections.Generic;

    internal class SendFrame
    {
        /// <summary>
        /// Concatenates the output of every send-frame part in list order. Each proc sees the parts
        /// emitted before it through FrameData, so a checksum part placed last covers all the bytes
        /// ahead of it.
        /// </summary>
        static internal byte[] encode_frame(ref Dictionary<string, Comm.ParaVal> in_paras, ref Protocol protocol, ref byte[] data)
        {
            List<byte[]> all_send_frame = new List<byte[]>();
            int length = 0;

            Dictionary<string, Comm.ParaVal> user_paras = new Dictionary<string, Comm.ParaVal>();

            // A single PartInfo is reused for every part, and its fields are overwritten on each
            // iteration.
            Comm.PartInfo sys_paras = new Comm.PartInfo();
            foreach (Protocol.Device.Frame.Part part in protocol.device.send_frame.parts)
            {
                // A part named "-" or with a negative length contributes no bytes.
                if (part.name == "-" || part.length < 0)
                {
                    continue;
                }

                byte[] buf = null;

                if (part.proc != null)
                {
                    sys_paras.Length = part.length;
                    sys_paras.Fill = part.fill;
                    sys_paras.Value = part.value;
                    sys_paras.DataField = data;
                    sys_paras.FrameData = all_send_frame;

                    // in_paras must already hold the function code as an unsigned value;
                    // encode_data converts a function name into its code before this runs.
                    sys_paras.FuncCode = in_paras["功能码"].ToUInt();
                    part.proc.Invoke(ref sys_paras, ref user_paras, out buf);
                    Utils.endian_proc(part.endian, ref buf);

                    if (buf == null)
                    {
                        throw new Exception("发送帧编码出错，part : " + part.name);
                    }
                }
                else
                {
                    throw new Exception("发送帧编码出错，part : " + part.name + "缺少处理方法");
                }

                all_send_frame.Add(buf);
                length += buf.Length;
            }

            // Device type 0x51 frames are padded with zero bytes up to 100 bytes, or up to 1024
            // when the first byte of the third part is one of the listed commands. For example, a
            // 40-byte frame whose third part starts with 0x11 gets 984 zero bytes. Frames already
            // at or above the target are left as they are. The index into all_send_frame assumes
            // at least three parts were emitted.
            if (protocol.device.type_id == 0x51)	//终端
            {
                int surplus = 100 - length; //数据区不足100字节的话补足帧长
                if (all_send_frame[2][0] == 0x11 || all_send_frame[2][0] == 0x12 ||            //现场采集，获取采集模块数据
                    all_send_frame[2][0] == 0x1F || all_send_frame[2][0] == 0x19 ||            //拷贝单次数据到PC
                    all_send_frame[2][0] == 0xD9 || all_send_frame[2][0] == 0x18 ||             //拷贝波形到PC
                    all_send_frame[2][0] == 0x2A)   //校正
                {
                    surplus = 1024 - length;
                }
                if (surplus > 0)
                {
                    byte[] append = new byte[surplus];
                    all_send_frame.Add(append);
                    length += append.Length;
                }
            }

            // A second pass copies the collected pieces into one contiguous array.
            byte[] result = new byte[length];
            length = 0;
            foreach (byte[] buf in all_send_frame)
            {
                buf.CopyTo(result, length);
                length += buf.Length;
            }

            return result;
        }

        /// <summary>
        /// Resolves the function, then runs its send Decl: pre_event first, then each para's proc,
        /// then post_event. Output bytes come from data_map, which is filled before post_event, so
        /// changes post_event makes to paras do not reach the result.
        /// </summary>
        static internal byte[] encode_data(ref Dictionary<string, Comm.ParaVal> paras, ref Protocol protocol)
        {
            if (!paras.ContainsKey("功能码"))
            {
                throw new Exception("发送帧编码出错：功能码参数未知");
            }
            Comm.ParaVal func_para = paras["功能码"];
            // A function given by name is looked up and written back to paras as its numeric code,
            // so the later check and encode_frame both see a uint.
            if (func_para.Kind == Comm.ParaVal.ParaKind.K_ParaString)
            {
                func_para = Comm.ParaVal.GetParaVal((uint)(protocol.get_function(func_para.ToStr())).func_code);
                paras["功能码"] = func_para;
            }
            if (func_para.Kind != Comm.ParaVal.ParaKind.K_ParaUInt)
            {
                throw new Exception("发送帧编码出错：功能码参数必须是integer数据");
            }

            Protocol.Function func = protocol.get_function(func_para.ToUInt());

            Comm.PartInfo part_info = new Comm.PartInfo();
            part_info.FrameSize = protocol.device.send_frame.max_size;

            if (func.send_para.pre_event != null)
            {
                func.send_para.pre_event(ref part_info, ref paras);
            }

            Dictionary<string, byte[]> data_map = new Dictionary<string, byte[]>();
            foreach (Protocol.Function.Decl.FuncPara para in func.send_para.paras)
            {
                // The proc runs before the "-" and negative-length check, so even a skipped para
                // can compute or change other parameters.
                if (para.proc != null)
                {
                    para.proc(ref part_info, ref paras);

                }
                if (para.name == "-" || para.length < 0)
                {
                    continue;
                }

                if (paras.ContainsKey(para.name))
                {
                    Comm.ParaVal pv = paras[para.name];

                    byte[] bytes = null;
                    bytes = pv.ToBytes();
                    // Each value is sized to the para's declared length using its fill byte, and
                    // then put into the para's byte order.
                    bytes = Utils.fill(bytes, para.length, para.fill);
                    Utils.endian_proc(para.endian, ref bytes);

                    data_map[para.name] = bytes;
                }
                else
                {
                    throw new Exception("发送帧编码出错：参数 [" + para.name + "] 未找到");
                }
            }

            if (func.send_para.post_event != null)
            {
                func.send_para.post_event(ref part_info, ref paras);
            }

            List<byte[]> bufs = new List<byte[]>();
            foreach (Protocol.Function.Decl.FuncPara para in func.send_para.paras)
            {

                // The second pass walks the declarations again so the output follows declaration
                // order, not data_map order.
                if (para.length < 0)
                {
                    continue;
                }

                // A "-" para emits para.length fill bytes as a placeholder and needs no value.
                if (para.name == "-")
                {
                    bufs.Add(Utils.fill(para.length, para.fill));

                }
                else if (data_map.ContainsKey(para.name))
                {
                    bufs.Add(data_map[para.name]);
                }
                else
                {
                    throw new Exception("发送帧编码出错：参数 [" + para.name + "] 未找到");
                }
            }
            return Utils.to_bytes(ref bufs);
        }

    }
}
