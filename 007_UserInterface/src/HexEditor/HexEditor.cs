/*
 * Converts between Intel HEX text, an in-memory byte image and the formatted dump text the editor
 * shows. HexStringToByteArray parses records into an array that InitByteArray has pre-filled with
 * the default value. ByteArrayToHexString writes non-default instructions back out as data
 * records, preceded by extended linear address records. ByteArrayToText lays out each row as an
 * address, grouped hex digits and a character column. HexData owns the image (Hex), its rendered
 * Text, the DisplayMode and a HexInfo with start address, size, default fill, instruction width
 * and an ignored range; ParseData has to run again after Hex or EditorMode changes so that Text
 * matches. ConstantDefine supplies the return codes shared by these methods.
 */
using System;

namespace HexEditor
{
    /// <summary>
    /// Hex文件辅助类
    /// </summary>
    public class HexHelper
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public HexHelper()
        {

        }

        /// <summary>
        /// 将byte数组转化为string
        /// </summary>
        /// <param name="HexLineBase">每行的字节数</param>
        /// <param name="data">byte数组</param>
        /// <param name="builder">存储数据的字符串</param>
        /// <param name="mode">展示模式</param>
        /// <param name="info">Hex信息，用于解析导入的Hex文件</param>
        /// <returns>返回ConstantDefine.S_OK</returns>
        public static int ByteArrayToText(int HexLineBase, byte[] data,
            System.Text.StringBuilder builder, DisplayMode mode = DisplayMode.OneByte, HexInfo info = null)
        {
            // The builder is cleared so that it holds only this dump, not text from an earlier
            // call.
            builder.Clear();
            // Row addresses start at info.StartAddress, so Hex[0] is labelled with that address;
            // without info they start at 0.
            int start_addr = 0;
            if (info != null)
            {
                start_addr = info.StartAddress;
            }

            // Only whole rows are rendered, so a trailing partial row is dropped; for example, 40
            // bytes with 16 per row give 2 rows.
            int hex_line_count = data.Length / HexLineBase;
            // (int)mode is used as the byte count of one group, so 16 bytes in 2-byte groups give
            // 8 groups per row.
            int nLinesByte = HexLineBase / (int)mode;

            //先填写ASCII码形式。
            for (int line = 0; line < hex_line_count; line++)
            {
                // The address is printed as 8 uppercase hex digits; for example, start 0x1000 on
                // row 2 with 16 bytes per row gives "00001020".
                string line_addr = Convert.ToString(start_addr + line * HexLineBase, 16).PadLeft(8, '0').ToUpper();
                builder.Append(line_addr);
                builder.Append("  ");
                for (int index = 0; index < nLinesByte; index++)
                {
                    int curByte = line * HexLineBase + index * (int)mode;
                    // Bytes within a group are written from the highest index down, so the stored
                    // pair 0x34, 0x12 is shown as "1234".
                    for (int byte_index = (int)mode - 1; byte_index >= 0; byte_index--)
                    {
                        builder.Append(Convert.ToString(data[curByte + byte_index], 16).PadLeft(2, '0').ToUpper());
                    }

                    // Groups are separated by one space and the last group is followed by two
                    // spaces. The row then totals 10 + 2*HexLineBase + (groups - 1) + 2 +
                    // HexLineBase + 2 characters, which is the figure GetLineLength returns.
                    if (index == nLinesByte / 2 - 1)
                    {
                        builder.Append(" ");
                    }
                    else if (index == nLinesByte - 1)
                    {
                        builder.Append("  ");
                    }
                    else
                    {
                        builder.Append(" ");
                    }
                }

                // The character column shows every byte of the row in address order, with GetASCII
                // turning each byte into exactly one character so that column widths stay fixed.
                for (int index = 0; index < HexLineBase; index++)
                {
                    builder.Append(GetASCII(data[line * HexLineBase + index]));
                }

                // The CRLF is part of the fixed row length that the editor uses to map text
                // positions back to bytes.
                builder.Append("\r\n");
            }

            return ConstantDefine.S_OK;
        }

        /// <summary>
        /// 导入Hex文件
        /// </summary>
        /// <param name="hex_string">Hex文件内容存储在字符串中</param>
        /// <param name="data">用于存储byte数组</param>
        /// <param name="info">Hex元信息，用于解析导入的Hex文件</param>
        /// <returns>返回-1或者-2或者0。
        /// -1 解析hex文件出错或Hex文件内容与元信息不匹配。
        /// -2 Hex文件中某些内容的地址超过了初始化数组的大小。
        /// </returns>
        //以:打头。
        public static int HexStringToByteArray(string hex_string, ref byte[] data, HexInfo info = null)
        {
            // Out-of-range data bytes set this flag without stopping the parse, so every record is
            // still validated and in-range bytes are still stored.
            bool overflow = false;
            try
            {
                // Each piece after the first is one record. Text before the first colon is
                // ignored, and input with no colon fails.
                string[] lines = hex_string.Split(':');
                if (lines.Length <= 1)
                {
                    return ConstantDefine.S_Fail;
                }
                
                // Holds the upper address bits from the most recent type 04 or 02 record, which
                // are added to each later data record's 16-bit offset.
                int startaddress = 0;
                for (int index = 1; index < lines.Length; index++)
                {
                    string temp = lines[index];
                    // Trailing line breaks are stripped so that the length check below sees only
                    // hex digits; any other trailing character makes that check fail.
                    while (temp.EndsWith("\r\n"))
                    {
                        temp = temp.Substring(0, temp.Length - 2);
                    }
                    while (temp.EndsWith("\n"))
                    {
                        temp = temp.Substring(0, temp.Length - 1);
                    }

                    // The first two digits are the data byte count.
                    int byte_length = System.Int32.Parse(temp.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    // A record is count (1 byte), offset (2), type (1), data (n) and checksum (1),
                    // each byte written as two digits; for example, a count of 0x10 needs
                    // (4+16+1)*2 = 42 characters.
                    if (temp.Length != (4 + byte_length + 1) * 2)
                    {
                        return ConstantDefine.S_Fail;
                    }

                    // The sum of all bytes including the checksum must wrap to zero; for example,
                    // bytes summing to 0xF0 need a checksum of 0x10.
                    byte actual_checksum = GetChecksum(temp.Substring(0, temp.Length - 2));
                    byte file_checksum = System.Convert.ToByte(temp.Substring((byte_length + 4) * 2, 2),16);
                    if ((byte)(actual_checksum + file_checksum) != 0)
                    {
                        return ConstantDefine.S_Fail;
                    }

                    // The record type is at characters 6-7. Any type other than 00, 04 and 02,
                    // such as 01, is skipped and parsing carries on with the next record.
                    switch (temp.Substring(6, 2))
                    {
                        case "00":
                            {
                                // This is the 16-bit load offset from characters 2-5.
                                int index_in_data_array = System.Convert.ToInt32(temp.Substring(2, 4), 16);
                                for (int bytes_index = 0; bytes_index < byte_length; bytes_index++)
                                {
                                    int addr = startaddress + index_in_data_array + bytes_index;
                                    if (info != null)
                                    {
                                        // The address is stored only inside [StartAddress,
                                        // StartAddress+Size), at index addr - StartAddress; for
                                        // example, with start 0x8000 and size 0x100, address
                                        // 0x8010 goes to index 0x10.
                                        if (info.StartAddress <= addr && addr < info.StartAddress + info.Size)
                                        {
                                            data[addr - info.StartAddress] = System.Convert.ToByte(temp.Substring((4 + bytes_index) * 2, 2), 16);
                                        }
                                        else
                                        {
                                            // Addresses outside the image but inside the inclusive
                                            // Ignore range are dropped without counting as
                                            // overflow.
                                            if (info.Ignore != null && info.Ignore.Item1 <= addr
                                                && addr <= info.Ignore.Item2)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                overflow = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without info, the absolute address is used directly as
                                        // the array index, bounded by the array length.
                                        if (addr < data.Length)
                                        {
                                            data[addr] = System.Convert.ToByte(temp.Substring((4 + bytes_index) * 2, 2), 16);
                                        }
                                        else
                                        {
                                            overflow = true;
                                        }
                                    }
                                }
                                break;
                            }
                        case "04":
                            {
                                // A type 04 record gives the upper 16 bits of the address; for
                                // example, "0001" makes the base 0x10000.
                                startaddress = System.Convert.ToInt32(temp.Substring(8, 4), 16) << 16;
                                break;
                            }
                        case "02":
                            {
                                // A type 02 record gives a segment shifted left by 4; for example,
                                // "1000" also makes the base 0x10000.
                                startaddress = System.Convert.ToInt32(temp.Substring(8, 4), 16) << 4;
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
                // When S_Overflow is returned, in-range bytes have already been written into data.
                if (overflow)
                {
                    return ConstantDefine.S_Overflow;
                }
                else
                {
                    return ConstantDefine.S_OK;
                }
            }
            catch
            {
                // Exceptions from malformed digits or short records end the parse with S_Fail;
                // bytes stored before the failing record remain in data.
                return ConstantDefine.S_Fail;
            }
        }

        /// <summary>
        /// byte数组转Intel HEX字符串
        /// </summary>
        /// <param name="data">byte数组</param>
        /// <param name="base_address">绝对地址</param>
        /// <param name="inst_width">指令位宽</param>
        /// <param name="default_bit">ROM默认值置1或者置0</param>
        /// <param name="hex_str">Intel HEX字符串</param>
        /// <returns>0</returns>
        public static int ByteArrayToHexString(byte[] data, int base_address, int inst_width,
           int default_bit, out string hex_str)
        {
            // builder collects the whole output, and temp_builder assembles one data record at a
            // time.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            System.Text.StringBuilder temp_builder = new System.Text.StringBuilder();

            // 指令字节数
            int inst_width_in_byte = (inst_width - 1) / 8 + 1;
            //处于默认值的指令
            int default_inst = 0;
            // The mask is computed in long so that a 32-bit width does not overflow the shift; for
            // example, 14 bits gives 0x3FFF and 32 bits gives -1.
            int mask = (int)((1L << inst_width) - 1L);
            // An instruction equal to default_inst under the mask (all ones when default_bit is 1,
            // otherwise 0) is left out of the output.
            if (default_bit == 1)
            {
                default_inst = mask;
            }

            // buffer holds consecutive non-default bytes for one record. buffer_start_address is
            // the absolute address of its first byte, and last_base_address starts at -1 so that
            // the first record is preceded by an address record.
            System.Collections.Generic.List<byte> buffer = new System.Collections.Generic.List<byte>();
            bool ready_to_next = false;
            int buffer_start_address = 0;
            int last_base_address = -1;
            // Only whole instructions are read, so trailing bytes that do not fill one are not
            // written.
            for (int index = 0, count = data.Length / inst_width_in_byte; index < count; index++)
            {
                int inst = 0;
                if (inst_width_in_byte == 2)
                {
                    // 2- and 4-byte widths are read through BitConverter in the machine's byte
                    // order. Other widths are assembled from the highest byte down, which treats
                    // the bytes as little-endian.
                    inst = System.BitConverter.ToInt16(data, index * inst_width_in_byte);
                }
                else if (inst_width_in_byte == 4)
                {
                    inst = System.BitConverter.ToInt32(data, index * inst_width_in_byte);
                }
                else
                {
                    for (int byte_index = inst_width_in_byte - 1; byte_index >= 0; byte_index--)
                    {
                        inst = (inst << 8) | data[index * inst_width_in_byte + byte_index];
                    }
                }

                // A default instruction ends the current run, so the next non-default byte starts
                // a new record at its own address.
                if ((inst & mask) == default_inst)
                {
                    ready_to_next = true;
                }
                else
                {
                    // The first byte added to an empty buffer fixes the record's address.
                    if (buffer.Count == 0)
                    {
                        buffer_start_address = base_address + index * inst_width_in_byte;
                    }
                    for (int byte_index = 0; byte_index < inst_width_in_byte; byte_index++)
                    {
                        buffer.Add(data[index * inst_width_in_byte + byte_index]);
                    }

                    // A record is flushed once it holds 16 or more bytes; with 3-byte instructions
                    // that happens at 18 bytes.
                    if (buffer.Count >= 16)
                    {
                        ready_to_next = true;
                    }

                    // The last instruction flushes whatever run is still open.
                    if (index == count - 1 && buffer.Count > 0)
                    {
                        ready_to_next = true;
                    }

                }

                if (ready_to_next)
                {
                    if (buffer.Count > 0)
                    {
                        temp_builder.Clear();
                        temp_builder.Append(System.Convert.ToString(buffer.Count, 16).PadLeft(2, '0'));

                        // This is the upper 16 bits of the run's first address. A type 04 record
                        // is written only when it differs from the previous record's upper bits.
                        int current_base_address = buffer_start_address / 65536;
                        if (last_base_address != current_base_address)
                        {
                            // This is count 02, offset 0000, type 04 and the base. The checksum is
                            // the two's complement of the byte sum; for example, base 1 sums to 7
                            // and gives F9.
                            string addr_line = @"02000004" + System.Convert.ToString(current_base_address, 16).PadLeft(4, '0');
                            builder.Append(":");
                            builder.Append(addr_line);
                            builder.Append(System.Convert.ToString((byte)(256 - GetChecksum(addr_line)), 16).PadLeft(2, '0'));
                            builder.Append("\r\n");
                            last_base_address = current_base_address;
                        }

                        // The record carries the low 16 bits of the address and type 00.
                        temp_builder.Append(System.Convert.ToString(buffer_start_address % 65536, 16).PadLeft(4, '0'));
                        temp_builder.Append(@"00");
                        foreach (var b in buffer)
                        {
                            temp_builder.Append(System.Convert.ToString(b, 16).PadLeft(2, '0'));
                        }

                        // The checksum covers everything in temp_builder so far: count, offset,
                        // type and data.
                        temp_builder.Append(System.Convert.ToString((byte)(256 - GetChecksum(temp_builder.ToString())), 16).PadLeft(2, '0'));
                        temp_builder.Append("\r\n");
                        builder.Append(":");
                        builder.Append(temp_builder.ToString());
                        buffer.Clear();
                    }

                    ready_to_next = false;
                }
            }

            // The whole output is uppercased here, since Convert.ToString writes lowercase hex.
            hex_str = builder.ToString().ToUpper();

            return ConstantDefine.S_OK;
        }

        /// <summary>
        /// 计算校验和
        /// </summary>
        /// <param name="data">字符串形式的内容</param>
        /// <returns>校验和</returns>
        public static byte GetChecksum(string data)
        {
            byte check = 0;
            // Each two-digit pair is added into a byte, which wraps modulo 256; a trailing odd
            // character is not read. For example, "0102FF" sums to 0x02.
            for (int index = 0; index < data.Length / 2; index++)
            {
                check += System.Convert.ToByte(data.Substring(index * 2, 2), 16);
            }
            return check;
        }

        /// <summary>
        /// 初始化byte数组
        /// </summary>
        /// <param name="size">数组大小</param>
        /// <param name="def_value">数值是否被置1或者置0</param>
        /// <param name="bit">指令位宽</param>
        /// <returns>初始化完成后的数组</returns>
        public static byte[] InitByteArray(int size, int def_value, int bit)
        {
            byte[] data = new byte[size];
            // With def_value 1, each pair of bytes is filled with 2^bit - 1 in low-high order; for
            // example, bit 14 gives 0x3FFF stored as FF 3F. Otherwise the array stays zero.
            if (def_value == 1)
            {
                int def = (int)Math.Pow(2, bit) - 1;
                byte high = (byte)(def >> 8);
                byte low = (byte)(def);
                int i = 0;
                while (i < size)
                {
                    data[i++] = low;
                    data[i++] = high;
                }
            }
            return data;
        }

        /// <summary>
        /// 将byte转化为ASCII码
        /// </summary>
        /// <param name="data">byte数据</param>
        /// <returns>char对应的ASCII码</returns>
        public static char GetASCII(byte data)
        {
            // Only bytes 33 to 125 are shown as themselves; space, 126 and above, and control
            // bytes all become '.' (46).
            if (data < 33 || data > 125)
            {
                data = 46;
            }

            return (char)data;
        }
    }

    /// <summary>
    /// 常量定义的类
    /// </summary>
    public class ConstantDefine
    {
        /// <summary>
        /// 操作失败时的返回值
        /// </summary>
        public const int S_Fail = -1;
        /// <summary>
        /// 操作成功时的返回值
        /// </summary>
        public const int S_OK = 0;
        /// <summary>
        /// 某些地址超出了预设的地址范围
        /// </summary>
        public const int S_Overflow = -2;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ConstantDefine()
        {

        }
    }


    /// <summary>
    /// Hex文件数据类
    /// 包括Hex信息，展示模式，两种形式的Hex文件
    /// 以及存储数据和将数据转化成文本的函数
    /// </summary>
    public class HexData
    {
        /// <summary>
        /// 默认的HexLine的字节数
        /// </summary>
        public int HexLineBase = 16;
        /// <summary>
        /// 文件名
        /// </summary>
        public string filename = "";
        private DisplayMode mode;
        private int linelength;

        /// <summary>
        /// 创建Hex文件元信息，包括其类型（EEPRom与Rom），起始地址，大小，默认值，
        /// 和默认宽度，以及一个忽略区域（该区域地址内的数据都不行导入）
        /// </summary>
        public HexInfo Info { get; set; }

        /// <summary>
        /// 展示模式，即每组显示的字节数
        /// </summary>
        public DisplayMode EditorMode
        {
            get
            {
                return mode;
            }

            set
            {
                mode = value;
            }
        }

        /// <summary>
        /// 指令位宽与展示的Hex文件所占的行长度，
        /// 行长度=地址长度（10）+ 指令位宽的两倍数值 + 指令分隔
        /// </summary>
        public int LineLength
        {
            get
            {
                // LineLength is recomputed on every read, so a change to mode or HexLineBase takes
                // effect immediately.
                return this.GetLineLength();
            }

            set
            {
                this.linelength = value;
            }
        }

        /// <summary>
        /// byte数组形式的Hex文件数据
        /// </summary>
        public byte[] Hex { get; set; }

        /// <summary>
        /// 文本形式的Hex文件数据
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// 通过指令位宽得到行长度，
        /// 行长度=地址长度（10）+ 指令位宽的两倍数值 + 指令分隔
        /// </summary>
        /// <returns></returns>
        public int GetLineLength()
        {
            // For example, 16 bytes per row in 1-byte groups gives 10+32+15+2+16+2 = 77, and in
            // 2-byte groups gives 69.
            return 10 + this.HexLineBase * 2 + this.HexLineBase/(int)mode - 1 + 2 + this.HexLineBase + 2;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="info">Hex文件元信息</param>
        public HexData(HexInfo info)
        {
            // The HexInfo is kept by reference, so changes made through the caller's object are
            // seen here.
            this.Info = info;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        /// <returns>目标的拷贝</returns>
        public HexData GetDeepCopy()
        {
            // Each HexInfo field is copied into a new object, and the Ignore tuple and the Hex
            // array are duplicated, so edits to the copy do not reach the original. Text is a
            // string and is shared as is.
            HexInfo info = new HexInfo();
            info.Size = this.Info.Size;
            info.Type = this.Info.Type;
            info.StartAddress = this.Info.StartAddress;
            info.Default = this.Info.Default;
            info.Bit = this.Info.Bit;
            if (this.Info == null || this.Info.Ignore == null)
            {
                info.Ignore = null;
            }
            else
            {
                info.Ignore = new Tuple<int, int>(this.Info.Ignore.Item1, this.Info.Ignore.Item2);
            }
            HexData hd = new HexData(info);
            hd.filename = this.filename;
            hd.EditorMode = this.EditorMode;
            if (this.Hex == null)
            {
                hd.Hex = null;
            }
            else
            {
                hd.Hex = new byte[this.Hex.Length];
                for (int i = 0; i < this.Hex.Length; i++)
                {
                    hd.Hex[i] = this.Hex[i];
                }
            }
            hd.Text = this.Text;
            
            return hd;
        }

        /// <summary>
        /// 产生随机数
        /// </summary>
        public void InitRandom()
        {
            // The generator is seeded from the current tick count, and NextBytes overwrites the
            // existing Hex array in place. ParseData then re-renders Text.
            System.Random r = new Random((int)(DateTime.Now.Ticks));
            r.NextBytes(this.Hex);
            this.ParseData();
        }

        /// <summary>
        /// 将Hex文件导入并解析
        /// </summary>
        /// <param name="file">Hex文件</param>
        /// <returns>成功的话返回ConstantDefine.S_OK，否则返回ConstantDefine.S_Fail或者ConstantDefine.S_Overflow</returns>
        public int SetHexFile(string file)
        {
            int ret;
            // An empty name skips reading and keeps the current Hex, but still records the name
            // and re-renders. On a read failure, both the name and Hex are left unchanged.
            if (file != "")
            {
                ret = this.ReadHexFile(file);
                if (ret != ConstantDefine.S_OK)
                {
                    return ret;
                }
            }
            this.filename = file;
            ret = this.ParseData();
            return ret;
        }

        /// <summary>
        /// 将Hex文件导入
        /// </summary>
        /// <param name="file">Hex文件</param>
        /// <returns>成功的话返回ConstantDefine.S_OK，否则返回ConstantDefine.S_Fail或者ConstantDefine.S_Overflow</returns>
        private int ReadHexFile(string file)
        {
            using (System.IO.StreamReader reader = System.IO.File.OpenText(file))
            {
                // A fresh array of Info.Size bytes is pre-filled with the default, so addresses
                // missing from the file keep the default value.
                byte[] data = HexHelper.InitByteArray(this.Info.Size, this.Info.Default, this.Info.Bit);
                string lines = reader.ReadToEnd();
                reader.Close();

                // Hex is replaced only on S_OK; on S_Fail or S_Overflow the parsed array is
                // discarded and the previous image stays.
                int succ = HexHelper.HexStringToByteArray(lines, ref data, this.Info);
                if (succ != ConstantDefine.S_OK)
                {
                    return succ;
                }
                else
                {
                    Hex = data;
                }
            }

            return ConstantDefine.S_OK;
        }

        /// <summary>
        /// 解析HexFile文件，并将byte数组转化为文本数据
        /// </summary>
        /// <returns>成功的话返回ConstantDefine.S_OK</returns>
        public int ParseData()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // ByteArrayToText returns S_OK in every path shown, so Text is updated on each call,
            // with addresses offset by Info.StartAddress.
            int succ = HexHelper.ByteArrayToText(HexLineBase, this.Hex, builder, this.EditorMode, this.Info);
            if (succ != ConstantDefine.S_OK)
            {
                return succ;
            }
            else
            {
                this.Text = builder.ToString();
            }
            return ConstantDefine.S_OK;
        }
    }

    /// <summary>
    /// Hex文件元信息类
    /// 包括Hex的类型，起始地址，大小，默认值以及指令宽度，以及一个忽略区（该区域内的地址在导入时不算作溢出）
    /// </summary>
    public class HexInfo
    {
        /// <summary>
        /// Hex文件类型枚举
        /// </summary>
        public enum HexType
        {
            /// <summary>
            /// ROM
            /// </summary>
            Rom,
            /// <summary>
            /// EEPRom
            /// </summary>
            EEPRom
        };

        /// <summary>
        /// Hex文件类型
        /// </summary>
        public HexType Type;

        /// <summary>
        /// 起始地址
        /// </summary>
        public int StartAddress;

        /// <summary>
        /// Hex文件大小
        /// </summary>
        public int Size;

        /// <summary>
        /// Hex文件的默认值
        /// </summary>
        public int Default;

        /// <summary>
        /// 指令宽度
        /// </summary>
        public int Bit;

        /// <summary>
        /// 忽略部分的域
        /// </summary>
        public Tuple<int, int> Ignore;

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public HexInfo()
        {
            
        }
    }
}
