/*
 * Helpers for firmware images: parsing Intel HEX text into a byte buffer, filling a buffer with a
 * default word value, computing additive checksums, and appending messages to a log file under the
 * user's documents folder. HexStringToByteArray uses the string GetChecksum overload to verify
 * each record. HexInfo can describe the address window that the buffer represents.
 */
using System;
using System.IO;

namespace Configuration
{
    class Utils
    {
        /// <summary>
        /// Describes the target buffer for HexStringToByteArray: StartAddress and Size set the
        /// address window that maps to index 0, and Ignore gives an inclusive address range whose
        /// bytes are skipped.
        /// </summary>
        public class HexInfo
        {
            public Utils.HexInfo.HexType Type;
            public int StartAddress;
            public int Size;
            public int Default;
            public int Bit;
            public Tuple<int, int> Ignore;

            public HexInfo()
            {
            }

            public enum HexType : int
            {
                Rom = 0,
                EEPRom = 1
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 on any failure: no records, a bad length or checksum, data
        /// outside the buffer or window, or any exception caught below. Records are split on the
        /// colon, so text before the first colon is ignored, and trailing line breaks are trimmed
        /// from each record.
        /// </summary>
        public static int HexStringToByteArray(string hex_string, ref byte[] data, Utils.HexInfo info = null)
        {
            try
            {
                bool is_app = false;
                string[] lines = hex_string.Split(':');
                if (lines.Length <= 1)
                    return -1;

                int base_addr = 0;
                for (int i = 1; i < lines.Length; ++i)
                {
                    string line = lines[i];
                    while (line.EndsWith("\r\n"))
                        line = line.Substring(0, line.Length - 2);
                    while (line.EndsWith("\n"))
                        line = line.Substring(0, line.Length - 1);
                    int nData = int.Parse(line.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    // A record holds a count byte, two address bytes, a type byte, the data and a
                    // checksum byte, so nData data bytes need (nData + 5) * 2 hex characters; for
                    // nData 2 that is 14.
                    if (line.Length != (4 + nData + 1) * 2)
                        return -1;

                    // The byte sum of all fields plus the checksum must wrap to zero: for record
                    // 020000040800F2, 02+00+00+04+08+00 is 0x0E, and 0x0E + 0xF2 is 0x100, which
                    // is 0 as a byte.
                    byte sum1 = GetChecksum(line.Substring(0, line.Length - 2));
                    byte sum2 = Convert.ToByte(line.Substring((nData + 4) * 2, 2), 16);
                    if ((byte)(sum1 + sum2) != 0)
                        return -1;

                    switch (line.Substring(6, 2))
                    {
                        case "00":
                            {
                                int base_offset = Convert.ToInt32(line.Substring(2, 4), 16);
                                for (int k = 0; k < nData; ++k)
                                {
                                    int raw_addr = base_addr + base_offset + k;
                                    int dest_addr;

                                    if (info != null)
                                    {
                                        // With a window, addresses inside it are rebased to the
                                        // buffer start, so StartAddress 0x08000000 maps 0x08000010
                                        // to index 0x10. An address in Ignore stops copying the
                                        // rest of this record, and any other address marks
                                        // failure.
                                        if (info.StartAddress <= raw_addr && raw_addr < info.StartAddress + info.Size)
                                            dest_addr = raw_addr - info.StartAddress;
                                        else if (info.Ignore != null && info.Ignore.Item1 <= raw_addr && raw_addr <= info.Ignore.Item2)
                                            break;
                                        else
                                        {
                                            is_app = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // Without a window the address is the index itself, and
                                        // any address past the buffer end marks failure.
                                        if (raw_addr >= data.Length)
                                        {
                                            is_app = true;
                                            break;
                                        }
                                        dest_addr = raw_addr;
                                    }

                                    data[dest_addr] = Convert.ToByte(line.Substring((4 + k) * 2, 2), 16);
                                }
                            }
                            break;

                        case "04":
                            // Extended linear address record: its 16-bit value becomes the upper
                            // half of later addresses, so 0800 gives a base of 0x08000000.
                            base_addr = Convert.ToInt32(line.Substring(8, 4), 16) << 16;
                            break;

                        case "02":
                            // Extended segment address record: the value times 16 is the base, so
                            // 1000 gives 0x10000.
                            base_addr = Convert.ToInt32(line.Substring(8, 4), 16) << 4;
                            break;

                        // All other record types, end of file among them, pass without effect.
                        default:
                            break;
                    }
                }

                if (is_app)
                    return -1;
            }
            catch
            {
                return -1;
            }

            return 0;
        }





        /// <summary>
        /// Returns zeros unless def_value is 1; then each 16-bit little-endian word gets its low
        /// bit bits set, so bit 14 gives 0x3FFF, stored as FF then 3F. The loop writes two bytes
        /// per pass, so size must be even.
        /// </summary>
        public static byte[] InitByteArray(int size, int def_value, int bit)
        {
            byte[] data = new byte[size];
            if (def_value == 1)
            {
                int mask = (int)Math.Pow(2, bit) - 1;
                byte bit_high = (byte)(mask >> 8);
                byte bit_low = (byte)(mask);
                for (int i = 0; i < size; )
                {
                    data[i++] = bit_low;
                    data[i++] = bit_high;
                }
            }
            return data;
        }

        /// <summary>
        /// Adds each byte to the starting checksum and then masks the total. Passing a previous
        /// result back in carries a running sum across buffers; the default mask keeps 16 bits.
        /// </summary>
        public static int GetChecksum(byte[] data, int checksum = 0, int mask = 0xFFFF)       //累加校验
        {
            for (int i = 0; i < data.Length; ++i)
            {
                checksum += data[i];
            }
            checksum &= mask;
            return checksum;
        }

        /// <summary>
        /// Sums pairs of hex digits with byte arithmetic, so the result wraps modulo 256; a
        /// trailing odd digit is ignored.
        /// </summary>
        public static byte GetChecksum(string data)
        {
            byte sum = 0;
            for (int i = 0; i < data.Length / 2; ++i)
            {
                sum += Convert.ToByte(data.Substring(i * 2, 2), 16);
            }
            return sum;
        }

        /// <summary>
        /// Appends the message and a blank line to chipError.log in a fixed folder under the user's
        /// Personal folder, creating that folder first if it is missing.
        /// </summary>
        public static void LogConfigXML(string message)
        {
            // Log Path
            string strLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "QUAVONIX"); 
            if (!Directory.Exists(strLogPath))
            {
                Directory.CreateDirectory(strLogPath);
            }
            string strLogFile = Path.Combine(strLogPath, "chipError.log"); 
            // Log
            using (StreamWriter sw=new StreamWriter(strLogFile, true))
            {
                sw.WriteLine(message);
                sw.WriteLine();
                sw.Close();
            }

            File.AppendAllText(strLogFile, message); 
        }

    }
}
