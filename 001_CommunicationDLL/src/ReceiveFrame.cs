/*
 * Turns a received byte buffer into named parameters in two passes driven by the loaded Protocol.
 * decode_frame walks the receive frame layout, lets each part's procedure read from the whole
 * buffer at a running offset, and publishes the '#'-prefixed results. decode_data then takes #data
 * and #func_code, looks up the function's receive layout and splits the data field into named
 * values. Both throw on a missing or failing procedure rather than returning a code.
 */
using System;
using System.Collections.Generic;

namespace CommunicationDLL
{
    class ReceiveFrame
    {
        internal static void decode_frame(ref byte[] buf, ref Dictionary<string, Comm.ParaVal> out_paras, ref Protocol protocol)
        {
            // Parts are read in layout order, and each procedure sees the whole buffer with Start
            // set. A procedure may change RealLength from its configured Length to report the
            // bytes it consumed, and the offset advances by that amount. part_info is reused, so
            // fields not refreshed per part, such as FuncCode or FrameSize, carry over from
            // earlier procedures.
            int start = 0;
            Dictionary<string, Comm.ParaVal> in_paras = new Dictionary<string,Comm.ParaVal>();
            Comm.PartInfo part_info = new Comm.PartInfo();

            part_info.RealLength = 0;

            foreach (var part in protocol.device.receive_frame.parts)
            {
                if (null != part.proc)
                {
                    byte[] temp;

                    part_info.Start = start;
                    part_info.Length = part.length;
                    part_info.Fill = part.fill;
                    part_info.Endian = part.endian;
                    part_info.Value = part.value;

                    part_info.DataField = buf;
                    part_info.RealLength = part_info.Length;

                    // The procedure's out buffer is discarded; only what it writes into in_paras
                    // survives.
                    if (0 != part.proc(ref part_info, ref in_paras, out temp))
                    {
                        throw new Exception("接收帧解码出错，part :" + part.name);
                    }

                    start += part_info.RealLength;
                }
                else
                {
                    throw new Exception("接收帧编码出错，part : " + part.name + "缺少处理方法");
                }
            }

            foreach (string key in in_paras.Keys)
            {
                // Only '#' keys reach out_paras, so plain names set by part procedures are
                // dropped. The length check keeps an empty key from being indexed.
                if (key.Length != 0 && key[0] == '#')
                {
                    out_paras[key] = in_paras[key];
                }
            }
        }

        internal static void decode_data(ref Dictionary<string, Comm.ParaVal> in_paras, ref Dictionary<string, Comm.ParaVal> out_paras, ref Protocol protocol)
        {
            // pre_event runs before Start is reset to 0, so it can replace DataField or adjust
            // out_paras but cannot set the starting offset. Parameters named "-" are still
            // processed and advance the offset but are never stored, acting as spacers.
            Comm.PartInfo part_info = new Comm.PartInfo();

            part_info.DataField = out_paras["#data"].ToBytes();
            part_info.FuncCode = out_paras["#func_code"].ToUInt();
            
            Protocol.Function function = protocol.get_function(part_info.FuncCode);

            if (null != function.receive_para.pre_event)
            {
                function.receive_para.pre_event(ref part_info, ref out_paras);
            }

            part_info.Start = 0;

            foreach (var para in function.receive_para.paras)
            {
                byte [] temp = null;
                part_info.Length    = para.length;
                part_info.RealLength= para.length;
                part_info.Fill      = para.fill;
                part_info.Endian    = para.endian;
                if (null != para.proc)
                {
                    // A procedure must return its bytes through Value, which is cleared afterwards
                    // so the next parameter cannot pick up stale bytes. These bytes advance Start
                    // by the configured length, not by their own size.
                    para.proc(ref part_info, ref out_paras);
                    temp = part_info.Value;

                    if (null == temp)
                    {
                        throw new Exception("接收帧编码出错：" + para.name + "处理函数异常，未正确返回数据");
                    }
                    part_info.Value = null;
                }

                //special for func
                if (para.name != "-")
                {
                    if (part_info.Length > 0)
                    {
                        if (null == temp)
                        {
                            // A parameter that does not fit is skipped with continue, which also
                            // skips the Start advance. The parameter is then missing from
                            // out_paras, and the next one reads from the same offset.
                            if (part_info.Start + part_info.Length > part_info.DataField.Length)
                            {
                                continue;
                            }

                            temp = Utils.fill_data(ref part_info.DataField, part_info.Start, part_info.Length);
                            
                            Utils.endian_proc(part_info.Endian, ref temp);
                        }

                        // Width picks the kind: 4 bytes become K_ParaUInt, 2 K_ParaShort, 1
                        // K_ParaByte, and any other length a byte array, so a 3-byte field stays
                        // an array.
                        if (temp.Length == 4)
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(Utils.to_uint32(ref temp, temp.Length));
                        }else if (temp.Length == 2)
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(Utils.to_uint16(ref temp, temp.Length));
                        }else if (temp.Length == 1)
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(Utils.to_uint8(ref temp, temp.Length));
                        }
                        else
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(temp);
                        }
                       
                    }
                    else if (part_info.Length < 0)
                    {
                        // -40000 takes the rest of the data field: with 10 bytes and Start 6,
                        // Length becomes 4 and the value is stored as a uint.
                        if (part_info.Length == -40000)
                        {
                            part_info.Length = part_info.DataField.Length - part_info.Start;
                        }

                        temp = Utils.fill_data(ref part_info.DataField, part_info.Start, part_info.Length);

                        Utils.endian_proc(part_info.Endian, ref temp);

                        if (temp.Length == 4)
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(Utils.to_uint32(ref temp, temp.Length));
                        }
                        else if (temp.Length == 2)
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(Utils.to_uint16(ref temp, temp.Length));
                        }
                        else if (temp.Length == 1)
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(Utils.to_uint8(ref temp, temp.Length));
                        }
                        else
                        {
                            out_paras[para.name] = Comm.ParaVal.GetParaVal(temp);
                        }

                        // Advances by the bytes actually taken rather than by the configured
                        // negative length.
                        part_info.RealLength = temp.Length;
                    }
                    else
                    {
                        // Length 0 copies the value from the request parameters and consumes no
                        // bytes; a missing name throws.
                        if (in_paras.ContainsKey(para.name))
                        {
                            out_paras[para.name] = in_paras[para.name];
                        }
                        else
                        {
                            throw new Exception("接收帧编码出错：" + para.name + "处理函数异常，未正确返回数据");
                        }
                    }
                }

                part_info.Start += part_info.RealLength;
            }

            if (null != function.receive_para.post_event)
            {
                // post_event sees the final offset in part_info.Start after all parameters have
                // been read.
                function.receive_para.post_event(ref part_info, ref out_paras);
            }
        }
    }
}
