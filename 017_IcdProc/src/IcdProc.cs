/*
 * Provides step functions that a caller invokes repeatedly with a parameter dictionary, to
 * download HEX, timing or EEPROM data frame by frame and to read the chip back for comparison.
 * Loaded files are cached in hex_dict by file name between calls. The '继续' entry written into
 * user_paras tells the next call to continue with the cached object, and proc_download_hex_end
 * reads the checksum and drops the cache entry. Read-back uses one shared ReadRom, set up by
 * proc_read_check and fed by proc_read_check_recive until it reports completion.
 */
using System;
using System.Collections.Generic;

namespace IcdProc
{
    using static CommunicationDLL.Comm;

    public class IcdProc
    {
        /// <summary>
        /// This cache is static and keyed by file name, so every call naming the same path shares
        /// one object until proc_download_hex_end removes it.
        /// </summary>
        private static Dictionary<string, HexFile> hex_dict = new Dictionary<string, HexFile>();

        //外部导出处理
        public static UInt32 proc_download_hex_end(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            UInt32 ret = 0;
            string filename = "";

            // 取得HEX文件校验和
            if (user_paras.ContainsKey("时序文件名"))
            {
                // A timing file name, when present, replaces the program file name, so the lookup
                // below finds the entry stored under that name.
                user_paras["程序文件名"] = user_paras["时序文件名"];
            }

            if (!user_paras.ContainsKey("程序文件名"))
                throw new Exception("缺少参数 '程序文件名' 或 '时序文件名'");
            filename = "";
            filename = user_paras["程序文件名"].ToStr();
            if (hex_dict.ContainsKey(filename))
            {
                // The checksum was computed by check_sum during load_hex. Removing the entry makes
                // the next download of this file load it afresh.
                user_paras["$HEX文件校验和"] = ParaVal.GetParaVal(hex_dict[filename].get_check_sum());
                hex_dict.Remove(filename);
            }
            else
                throw new Exception("未找到程序文件：" + filename + "相关信息");

            return ret;
        }

        public static UInt32 proc_download_hex(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            string file_name = "";
            UInt32 rom_size = 0;
            byte fill = 0;
            UInt32 start = 0;
            UInt32 end = 0;
            HexFile hex_file = null;
            UInt32 start_addr = 0;
            byte percent = 0;
            bool is_continue = true;

            // The timing key also decides, further down, that a TimingFile is created instead of a
            // plain HexFile.
            if (user_paras.ContainsKey("时序文件名"))
            {
                user_paras["程序文件名"] = user_paras["时序文件名"];
            }

            if (!user_paras.ContainsKey("程序文件名")
                || !user_paras.ContainsKey("ROM SIZE")
                || !user_paras.ContainsKey("填充数据"))
                throw new Exception("缺少参数 '程序文件名' 或 'ROM SIZE' 或 '填充数据'");

            file_name = user_paras["程序文件名"].ToStr();
            rom_size = user_paras["ROM SIZE"].ToUInt();
            fill = (byte)(user_paras["填充数据"].ToUInt());
            //起始地址
            start = 0;
            if (user_paras.ContainsKey("区间开始地址"))
                start = user_paras["区间开始地址"].ToUInt();
            //结束地址
            end = rom_size;
            if (user_paras.ContainsKey("区间结束地址"))
            {
                // The given end address is inclusive, so one is added to make it exclusive like
                // the rom_size default; for example, 0x7FFF becomes 0x8000.
                end = user_paras["区间结束地址"].ToUInt();
                end++;
            }

            hex_file = null;
            // A fresh object is loaded when there is no '继续' entry or nothing is cached for this
            // name. Otherwise the cached object carries on from its saved m_position.
            if (!user_paras.ContainsKey("继续") || !hex_dict.ContainsKey(file_name))
            {
                if (user_paras.ContainsKey("时序文件名"))
                {
                    hex_file = new TimingFile();
                }
                else
                {
                    hex_file = new HexFile();
                }
                if (!hex_file.load_hex(file_name, rom_size, fill, start, end, sys_paras.FrameSize))
                {
                    throw new Exception("HEX文件打开失败：　" + file_name);
                }

                hex_dict[file_name] = hex_file;
            }
            else
            {
                hex_file = hex_dict[file_name];
            }

            // Each call returns one frame. On the last frame '继续' is removed; otherwise it is set
            // to the progress percentage so the caller calls again.
            byte[] buf = hex_file.get_frame_data(ref start_addr, ref percent, ref is_continue);
            if (!is_continue)
            {
                user_paras["$程序代码长度"] = ParaVal.GetParaVal(buf.Length);
                user_paras["$下载数据起始地址"] = ParaVal.GetParaVal(start_addr);
                user_paras["$程序代码"] = ParaVal.GetParaVal(buf);
                user_paras.Remove("继续");
            }
            else
            {
                user_paras["$程序代码长度"] = ParaVal.GetParaVal(buf.Length);
                user_paras["$下载数据起始地址"] = ParaVal.GetParaVal(start_addr);
                user_paras["$程序代码"] = ParaVal.GetParaVal(buf);
                user_paras["继续"] = ParaVal.GetParaVal(percent);
            }
            return 0;
        }

        public static UInt32 proc_lib_funcs(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            // Entries come in pairs, and each is packed into its own 4-byte slot and passed to
            // endian_proc with mode 1. For example, four entries give two functions and a 16-byte
            // buffer, with entry k at offset k * 4. Only the first entry of each pair is asserted
            // to be 4 bytes long.
            List<byte[]> buf_list = user_paras["库函数地址列表"].ToList();
            System.Diagnostics.Trace.Assert(buf_list.Count % 2 == 0);

            int func_count = buf_list.Count / 2;
            byte[] buf = new byte[func_count * 2 * 4];
            for (int i = 0; i < func_count; i++)
            {
                int idx = i * 2;
                System.Diagnostics.Trace.Assert(buf_list[idx].Length == 4);
                buf_list[idx].CopyTo(buf, idx * 4);
                CommunicationDLL.Utils.endian_proc(1, ref buf, idx * 4, 4);

                buf_list[idx + 1].CopyTo(buf, (idx + 1) * 4);
                CommunicationDLL.Utils.endian_proc(1, ref buf, (idx + 1) * 4, 4);
            }
            user_paras["$库函数列表"] = ParaVal.GetParaVal(buf);
            user_paras["$库函数个数"] = ParaVal.GetParaVal(func_count);
            return 0;
        }

        public static UInt32 proc_download_eeprom(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            string file_name = "";
            byte fill = 0;
            UInt32 start = 0;
            UInt32 end = 0;
            HexFile hex_file = null;
            UInt32 start_addr = 0;
            byte percent = 0;
            bool is_continue = true;

            if (!user_paras.ContainsKey("程序文件名")
                || !user_paras.ContainsKey("EEPROM起始地址")
                || !user_paras.ContainsKey("EEPROM结束地址")
                || !user_paras.ContainsKey("填充数据"))
                throw new Exception("缺少参数 '程序文件名' 或 'EEPROM起始地址' 或 'EEPROM结束地址' 或 '填充数据'");

            file_name = user_paras["程序文件名"].ToStr();
            fill = (byte)(user_paras["填充数据"].ToUInt());
            //起始地址
            start = user_paras["EEPROM起始地址"].ToUInt();
            //结束地址
            end = user_paras["EEPROM结束地址"].ToUInt();

            hex_file = null;
            if (!user_paras.ContainsKey("继续") || !hex_dict.ContainsKey(file_name))
            {
                hex_file = new EEPRom();
                // The EEPROM end address is passed both as rom_size and as end, and EEPRom's
                // parse_hex keeps records from the start address upward.
                if (!hex_file.load_hex(file_name, end, fill, start, end, sys_paras.FrameSize))
                {
                    throw new Exception("HEX文件打开失败：　" + file_name);
                }

                hex_dict[file_name] = hex_file;
            }
            else
            {
                hex_file = hex_dict[file_name];
            }

            start_addr = start;
            // get_frame_data overwrites start_addr with the address of the frame's first record.
            byte[] buf = hex_file.get_frame_data(ref start_addr, ref percent, ref is_continue);
            if (!is_continue)
            {
                user_paras["$程序代码长度"] = ParaVal.GetParaVal(buf.Length);
                user_paras["$下载数据起始地址"] = ParaVal.GetParaVal(start_addr);
                user_paras["$程序代码"] = ParaVal.GetParaVal(buf);
                user_paras.Remove("继续");
            }
            else
            {
                user_paras["$程序代码长度"] = ParaVal.GetParaVal(buf.Length);
                user_paras["$下载数据起始地址"] = ParaVal.GetParaVal(start_addr);
                user_paras["$程序代码"] = ParaVal.GetParaVal(buf);
                user_paras["继续"] = ParaVal.GetParaVal(percent);
            }

            return 0;
        }

        /// <summary>
        /// This object is shared by proc_read_check and proc_read_check_recive, so only one
        /// read-back can be in progress at a time.
        /// </summary>
        static ReadRom read_rom_target = null;

        public static UInt32 proc_read_check(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            string file_name = "";
            byte fill = (byte)user_paras["填充数据"].ToUInt();
            UInt32 rom_size = user_paras["ROM SIZE"].ToUInt();

            if (user_paras.ContainsKey("程序文件名"))
            {
                file_name = user_paras["程序文件名"].ToStr();
            }

            // Without '继续' a new read-back starts: the file is loaded over the range 0..rom_size
            // and Init builds the expected image.
            if (!user_paras.ContainsKey("继续"))
            {
                read_rom_target = new ReadRom();
                if (!read_rom_target.load_hex(file_name, rom_size, fill, 0, rom_size, sys_paras.FrameSize))
                {
                    throw new Exception("HEX文件打开失败：　" + file_name);
                }
                read_rom_target.Init();
            }
            else
            {
                if (read_rom_target == null)
                    throw new Exception("读出校验对象异常");
            }

            UInt32 length = 0;
            UInt32 read_address = 0;
            // Reports the next block to request, at most 1024 bytes from the current read address.
            read_rom_target.GetReadInfo(ref length, ref read_address);
            user_paras["$程序代码长度"] = ParaVal.GetParaVal(length);
            user_paras["$读出数据起始地址"] = ParaVal.GetParaVal(read_address);

            return 0;
        }

        public static UInt32 proc_read_check_recive(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            sys_paras.Value = new byte[] { };

            if (read_rom_target == null)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30400);
                return 0;
            }

            if (sys_paras.DataField == null)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30401);
                return 0;
            }

            if (sys_paras.DataField.Length < 9)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30401);
                return 0;
            }

            // Bytes 0 and 1 hold a big-endian length. Swapping them lets BitConverter read it on a
            // little-endian host, so 01 00 gives 256.
            byte[] tmp_length = new byte[4];
            tmp_length[0] = sys_paras.DataField[1];
            tmp_length[1] = sys_paras.DataField[0];
            UInt32 length = BitConverter.ToUInt32(tmp_length, 0);

            // Data starts at offset 9, so the field must hold 9 + length bytes; the sum is done in
            // long.
            if (sys_paras.DataField.Length < 9 + (long)length)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30401);
                return 0;
            }

            byte[] tmp_addr = new Byte[4];
            for (int i = 0; i < 4; i++)
            {
                // Bytes 2 to 5 hold a big-endian address, reversed here for BitConverter; bytes 6
                // to 8 are not read.
                tmp_addr[i] = sys_paras.DataField[5 - i];
            }

            UInt32 address = BitConverter.ToUInt32(tmp_addr, 0);

            byte[] buf_data = new byte[length];
            Array.Copy(sys_paras.DataField, 9, buf_data, 0, length);

            // SetBuffer returns -1 for an address other than the expected one, -2 for a range past
            // rom_size or a short buffer, and -3 when the stored data differs from the HEX image.
            // Each of these maps to its own status value.
            int ret = read_rom_target.SetBuffer(buf_data, address, length);
            if (ret == -1)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30402);
                return 0;
            }
            else if (ret == -2)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30403);
                return 0;
            }
            else if (ret == -3)
            {
                user_paras["读出状态"] = ParaVal.GetParaVal(0x30404);
                return 0;
            }
            
            // While blocks remain, '继续' gets the progress percentage; after the last block it is
            // left unchanged.
            int state = read_rom_target.GetNextState();
            if (state != -1)
                user_paras["继续"] = ParaVal.GetParaVal(state);
            return 0;
        }
    }
}
