/*
 * Serves a hex or timing image one frame per call. Each call of proc_download_hex reads the file
 * name, ROM size, fill byte and frame length from user_paras. It takes a HexFile or TimingFile
 * from a static cache keyed by file name, loading the file when needed. It then writes the next
 * frame's length, start address and bytes back into user_paras. The "继续" key carries state between
 * calls and decides whether the cached object is reused or the file is loaded again.
 */
using System;
using System.Collections.Generic;
using static CommunicationDLL.Comm;


namespace LinkServer
{
    public class LinkProc
    {
        /// <summary>
        /// Shared by all calls and never cleared; an entry is replaced whenever the same file name
        /// is loaded again.
        /// </summary>
        private static Dictionary<string, HexFile> hex_dict = new Dictionary<string, HexFile>();

        public static UInt32 proc_download_hex(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            if (user_paras.ContainsKey("固件文件名"))
            {
                user_paras["文件名"] = user_paras["固件文件名"];
            }

            // Checked after the "固件文件名" copy, so when both keys are present the "时序文件名" value
            // wins.
            if (user_paras.ContainsKey("时序文件名"))
            {
                user_paras["文件名"] = user_paras["时序文件名"];
            }

            // This check runs after the copies above, so either alternative key satisfies the
            // "文件名" requirement.
            if (!user_paras.ContainsKey("文件名") || !user_paras.ContainsKey("ROM SIZE") || !user_paras.ContainsKey("填充数据") || !user_paras.ContainsKey("$帧内有效数据长度"))
            {
                throw new Exception("缺少参数 '文件名' 或 'ROM SIZE' 或 '填充数据' 或 '帧内有效数据长度'");
            }

            string hex_file_name = user_paras["文件名"].ToStr();
            UInt32 ram_size = user_paras["ROM SIZE"].ToUInt();
            // Only the low byte is kept: a value of 0x1FF becomes 0xFF.
            byte fill_data = (byte)(user_paras["填充数据"].ToUInt());//填充数据
            UInt32 proc_addr = 0;
            UInt32 char_count = ram_size;
            HexFile hex_file;

            //load hex, throw if failed.
            if (!user_paras.ContainsKey("继续") || !hex_dict.ContainsKey(hex_file_name))
            {
                if (user_paras.ContainsKey("时序文件名"))
                {
                    hex_file = new TimingFile();
                }
                else
                {
                    hex_file = new HexFile();
                }
                if (!hex_file.load_hex(hex_file_name, ram_size, fill_data, proc_addr, char_count, user_paras["$帧内有效数据长度"].ToUInt()))
                {
                    throw new Exception("HEX文件打开失败：\u3000" + hex_file_name);
                }
                hex_dict[hex_file_name] = hex_file;
            }
            else
            {
                hex_file = hex_dict[hex_file_name];
            }

            UInt32 start_addr = 0;
            byte is_last_frame = 0;
            bool over = true;
            // over is preset to true and is changed only by get_frame_data; it picks which branch
            // below updates "继续".
            byte[] frame_data = hex_file.get_frame_data(ref start_addr, ref is_last_frame, ref over);

            //return code array
            if (!over)
            {
                user_paras["$程序代码长度"] = ParaVal.GetParaVal(frame_data.Length);
                user_paras["$下载数据起始地址"] = ParaVal.GetParaVal(start_addr);
                user_paras["$程序代码"] = ParaVal.GetParaVal(frame_data);
                user_paras.Remove("继续");
                if (user_paras.ContainsKey("时序文件名"))
                {
                    user_paras["TimingCheckSum"] = ParaVal.GetParaVal(hex_file.get_check_sum());
                }
            }
            else
            {
                user_paras["$程序代码长度"] = ParaVal.GetParaVal(frame_data.Length);
                user_paras["$下载数据起始地址"] = ParaVal.GetParaVal(start_addr);
                user_paras["$程序代码"] = ParaVal.GetParaVal(frame_data);
                // Leaving "继续" set makes the next call reuse the cached object and fetch the
                // following frame.
                user_paras["继续"] = ParaVal.GetParaVal(is_last_frame);
            }

            return 0;
        }
        /// <summary>
        /// Returns 0 without reading or changing either argument.
        /// </summary>
        public static UInt32 proc_download_hex_end(ref PartInfo sys_paras, ref Dictionary<string, ParaVal> user_paras)
        {
            return 0;
        }
    }
}
