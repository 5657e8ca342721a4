/*
 * Parses Intel HEX text into a caller's byte buffer and computes the sums used for its record
 * checks and for whole-buffer checksums. HexStringToByteArray reports success as 0 and any failure
 * as -1 instead of throwing. InitByteArray prefills a buffer so gaps the HEX text leaves keep a
 * known value, and the byte-array GetChecksum sums the result.
 */
using System;

namespace Configuration
{
    class Utils
    {
        /// <summary>
        /// Optional window for HexStringToByteArray: bytes at addresses from StartAddress for Size
        /// bytes go to data at address minus StartAddress, and Ignore marks addresses that may fall
        /// outside without error. The parser does not read Type, Default or Bit.
        /// </summary>
        public class HexInfo
        {
            public enum HexType
            {
                Rom,
                EEPRom
            }
            public HexType Type;
            public Int32 StartAddress;
            public Int32 Size;
            public Int32 Default;
            public Int32 Bit;
            public Tuple<Int32, Int32> Ignore;  //地址段忽略[start, end)
        }

        /// <summary>
        /// Treats every ':' as a record start and skips text before the first one. Returns -1 if
        /// there is no record, on any bad length, checksum or out-of-range address, and on any
        /// exception, otherwise 0; bytes already written stay in data when it fails.
        /// </summary>
        public static int HexStringToByteArray(string hex_string, ref byte[] data, HexInfo info = null)
        {
            try
            {
                bool isError = false;
                string[] hexs = hex_string.Split(':');
                Int32 size = hexs.Length;
                if (size <= 1)
                {
                    return -1;
                }

                Int32 extend_address = 0;
                for (int i = 1; i < size; i++)
                {
                    string hex = hexs[i];
                    // Trailing line breaks are stripped so the length check sees only hex digits.
                    while (hex.EndsWith("\r\n"))
                    {
                        hex = hex.Substring(0, hex.Length - "\r\n".Length);
                    }
                    while (hex.EndsWith("\n"))
                    {
                        hex = hex.Substring(0, hex.Length - "\n".Length);
                    }
                    int dataLenth = int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber); //数据长度
                    // A record holds length, two address bytes, type, data and checksum, 2 hex
                    // digits per byte: 16 data bytes need (4 + 16 + 1) * 2 = 42 digits.
                    if (hex.Length != (4 + dataLenth + 1) * 2)
                    {
                        return -1;
                    }
                    // The byte sum of all fields before the checksum, plus the checksum, must be 0
                    // mod 256; e.g. a sum of 0xF0 needs checksum 0x10.
                    byte checksum_origin = GetChecksum(hex.Substring(0, hex.Length - 2));
                    byte checkdum = Convert.ToByte(hex.Substring((int)(dataLenth + 4) * 2, 2), 16);
                    if (((byte)(checksum_origin + checkdum)) != 0)     // checksum检查
                    {
                        return -1;
                    }
                    switch (hex.Substring(6, 2))
                    {
                        case "00":  //数据
                            // Each byte's address is the current extended base plus this 16-bit
                            // offset plus the byte index.
                            Int32 offset = Convert.ToInt32(hex.Substring(2, 4), 16);
                            for (int j = 0; j < dataLenth; ++j)
                            {
                                Int32 address = extend_address + offset + j;  // 计算数据地址
                                if (info != null)   // 根据info填充数据
                                {
                                    // With info, only the window is written. An address in the
                                    // Ignore range silently stops the rest of this record; any
                                    // other outside address ends the record and marks the whole
                                    // parse failed.
                                    if (info.StartAddress <= address && address < info.StartAddress + info.Size)
                                    {
                                        data[address - info.StartAddress] = Convert.ToByte(hex.Substring((int)(4 + j) * 2, 2), 16);
                                    }
                                    else if (info.Ignore != null && info.Ignore.Item1 <= address && address <= info.Ignore.Item2)
                                    {
                                        // 忽略指定地址的数据段，不报错
                                        break;
                                    }
                                    else
                                    {
                                        isError = true;
                                        break;
                                    }
                                }
                                else    // 根据hex文件自行确定数据大小
                                {
                                    // Without info, addresses map straight to indices and must fit
                                    // within data's length.
                                    if (address >= data.Length)
                                    {
                                        isError = true;
                                        break;
                                    }
                                    else
                                    {
                                        data[address] = Convert.ToByte(hex.Substring((int)(4 + j) * 2, 2), 16);
                                    }
                                }
                            }
                            break;
                        // Type 04 sets the upper 16 address bits: "0800" gives base 0x08000000.
                        case "04":  //扩展线性地址
                            extend_address = Convert.ToInt32(hex.Substring(8, 4), 16) << 16;
                            break;
                        // Type 02 gives a segment base times 16: "1000" gives 0x10000.
                        case "02":  //扩展段地址
                            extend_address = Convert.ToInt32(hex.Substring(8, 4), 16) << 4;
                            break;
                        // Other record types, end-of-file 01 included, are skipped, and records
                        // after them are still read.
                        default:
                            break;
                    }
                }
                if (isError)
                {
                    return -1;
                }
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns size zero bytes unless def_value is 1. Then it alternates the low and high bytes
        /// of 2^bit - 1, low first: bit 14 gives 0xFF, 0x3F, 0xFF, 0x3F and so on, and bit 16 gives
        /// all 0xFF. An odd size ends on a low byte.
        /// </summary>
        public static byte[] InitByteArray(int size, int def_value, int bit)
        {
            byte[] bytes = new byte[size];
            if (def_value == 1)     // 初始化位全1
            {
                int mask = (int)Math.Pow(2, bit) - 1;
                byte high = (byte)(mask >> 8);
                byte low = (byte)mask;
                int i = 0;
                while (i < size)
                {
                    bytes[i++] = low;
                    if (i < size)
                    {
                        bytes[i++] = high;
                    }
                }
            }
            return bytes;
        }

        /// <summary>
        /// Adds every byte to the starting checksum and keeps the bits in mask, by default the low
        /// 16: three 0xFF bytes give 0x2FD.
        /// </summary>
        public static int GetChecksum(byte[] data, int checksum = 0, int mask = 65535)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                checksum += data[i];
            }
            checksum = checksum & mask;
            return checksum;
        }

        /// <summary>
        /// Sums each pair of hex digits as a byte, wrapping modulo 256, and ignores an odd trailing
        /// digit: "FF02" gives 0x01.
        /// </summary>
        public static byte GetChecksum(string data)
        {
            byte checksum = 0;
            for (int i = 0; i < data.Length / 2; ++i)
            {
                checksum += Convert.ToByte(data.Substring(i * 2, 2), 16);
            }
            return checksum;
        }
    }
}
