/*
 * Extracts core register values from a reply whose out-of-band lines each begin with a register
 * name followed by values. Parsing runs in the constructor and only for a done reply. Each
 * recognised line adds a 5-byte entry to reg_values: the register index byte, then the 4 value
 * bytes from BitConverter in machine byte order. Indices 14, 13 and 0 are also kept in
 * lr_reset_value, sp_value and r0_value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    internal class MIInfoReg : MIInfo
    {
        /// <summary>
        /// Stays null when the reply was not done; otherwise its length is a multiple of 5.
        /// </summary>
        private byte[] reg_values = null;
        private uint lr_reset_value = 0;
        private uint r0_value = 0;
        private uint sp_value = 0;
        
        public MIInfoReg(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public byte[] GetRegValues()
        {
            return reg_values;
        }

        public uint GetLrResetValue()
        {
            return lr_reset_value;
        }
        public uint GetR0Value()
        {
            return r0_value;
        }
        public uint GetSpValue()
        {
            return sp_value;
        }
        /// <summary>
        /// 赋值
        /// </summary>
        private void Parse()
        {
            /// 判断获取成功
            if (IsDone())
            {
                /// 获取输出结果，
                MIOutput output = GetMIOutput();
                var out_band = output.GetMIOOBRecords();
                List<byte> reglist = new List<byte>();
                if (out_band != null)
                {
                    foreach (MIOOBRecord item in out_band)
                    {
                        String read_content = item.toString();
                        /// 出去读取到内容前面，后面多余的字符
                        if (read_content.StartsWith("~\""))
                            read_content = read_content.Substring(2);
                        if (read_content.EndsWith("\"\n"))
                            read_content = read_content.Substring(0, read_content.Length - 2);
                        if (read_content.EndsWith("\""))
                            read_content = read_content.Substring(0, read_content.Length - 1);

                        /// 判断是否包含寄存器名字，如果包含就在里面寻找16进制值（十进制值？）
                        int iReg = CoreRegInfo.IsStartWithReg(read_content);
                        uint value = 0;
                        // -1 is treated as no register name, so such lines add nothing.
                        if (iReg != -1)
                        {
                            // The escaped \n, which TranslateCString leaves as two characters, is
                            // cut off so it does not stick to the last value.
                            read_content = read_content.Trim();
                            /// 把后面的空格，回车等移除掉
                            if (read_content.EndsWith("\\n"))
                                read_content = read_content.Substring(0, read_content.Length - 2);
                            if (read_content.EndsWith("\n"))
                                read_content = read_content.Substring(0, read_content.Length - 1);

                            var slices = read_content.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            // Tokens are tried from the last back to the second, so the first one
                            // from the right that parses wins and the name at slot 0 is never
                            // tried. For xxx 0x20001000 536875008, the decimal column gives
                            // 536875008; a trailing <main+4> simply fails and is skipped.
                            for (int i = slices.Length - 1; i >= 1; i--)
                            {
                                try
                                {
                                    // For tokens longer than ten characters, only the first ten
                                    // are read as hex, which fits 0x plus eight digits.
                                    if (slices[i].Length > 10)
                                    {
                                        value = Convert.ToUInt32(slices[i].Substring(0, 10), 16);
                                    }
                                    else
                                    {
                                        // Short tokens are read as hex only with a 0x or 0X
                                        // prefix, otherwise as decimal.
                                        int BuildType = 10;
                                        if (slices[i].Contains("0x") || slices[i].Contains("0X"))
                                        {
                                            BuildType = 16;
                                        }
                                        value = Convert.ToUInt32(slices[i], BuildType);
                                    }
                                    /// 添加寄存器类型,和值
                                    reglist.Add((byte)iReg);
                                    reglist.AddRange(BitConverter.GetBytes(value));
                                    /// 这里只有三个。
                                    if (iReg == 14)
                                        lr_reset_value = value;
                                    else if (iReg == 13)
                                        sp_value = value;
                                    else if (iReg == 0)
                                        r0_value = value;
                                    /// 获取到了，就退出
                                    break;
                                }
                                catch (Exception)
                                {
                                    continue;
                                }/// 可能会出错
                            }
                        }
                    }
                }

                reg_values = reglist.ToArray();
            }
        }
    }
}
