/*
 * Reads an Intel HEX text file, turns each ':' line into raw record bytes, checks each record's
 * length and checksum, and gathers the data records into blocks sorted by address. load_hex must
 * run first: it fills m_src_buf, calls parse_hex, then computes a byte-sum checksum over the
 * image. get_frame_data then walks the sorted blocks from m_position, merging address-contiguous
 * blocks into frames of at most m_frame_size bytes and reporting progress. fill_data lays the
 * blocks into a flat image of m_rom_size bytes padded with m_fill and based at the lowest block
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LinkServer
{
    public class HexFile
    {
        /// <summary>
        /// Each entry is one decoded record line without its leading colon: count, address, type,
        /// data and checksum bytes.
        /// </summary>
        protected List<byte[]> m_src_buf = null;
        protected byte m_fill;
        /// <summary>
        /// Index of the next block for get_frame_data, counted in m_program_data keys rather than
        /// addresses.
        /// </summary>
        protected uint m_position;
        /// <summary>
        /// Keys run 0..n-1 in ascending address order, as set by parse_hex, so they act as
        /// positions in the sorted block list.
        /// </summary>
        protected Dictionary<uint, Part> m_program_data = null;
        protected Dictionary<uint, Part> m_eeprom_data = null;
        /// <summary>
        /// Accumulated by check_sum with +=, starting from the constructor's zero.
        /// </summary>
        protected uint m_check_sum;
        protected uint m_rom_size;
        protected byte[] m_full_data;
        /// <summary>
        /// End address (start plus length) of the last block after sorting by start address.
        /// </summary>
        protected uint m_max_valid_addr;

        protected uint m_start_addr;
        protected uint m_end_addr;

        protected uint m_frame_size;

        public string m_filename;

        public HexFile()
        {
            m_filename = "";
            m_src_buf = new List<byte[]>();
            m_program_data = new Dictionary<uint, Part>();
            m_eeprom_data = new Dictionary<uint, Part>();
            m_position = 0;
            m_fill = 0;
            m_check_sum = 0;
            m_start_addr = 0;
            m_end_addr = 0;

            m_full_data = null;
            m_max_valid_addr = 0;

            m_frame_size = 0; 
        }

        void save_to_file(string filename)
        {
            string str = "";

            foreach (byte[] arr in m_src_buf)
            {
                str += ":";
                foreach (byte b in arr)
                {
                    // Pads to two uppercase hex digits, e.g. 0x0A gives "A", then "00A", then
                    // "0A".
                    string s = Convert.ToString(b, 16).ToUpper();
                    s = "00" + s;
                    s = s.Substring(s.Length - 2);
                    str += s;
                }

                str += "\n";
            }

            StreamWriter sw = new StreamWriter(filename);
            sw.Write(str);
            sw.Close();
        }

        /// <summary>
        /// Returns false if the file is missing, any record fails parse_hex, or no data blocks were
        /// found; the checksum is computed only on success.
        /// </summary>
        public bool load_hex(string filename, uint rom_size, byte fill, uint start, uint end, uint frame_size)
        {
            m_start_addr = start;
            m_end_addr = end;
            m_filename = filename;
            m_frame_size = frame_size;
            if (File.Exists(filename))
            {
                TextReader tr = new StreamReader(m_filename);
                while (true)
                {
                    string str = tr.ReadLine();
                    if (str == null)
                    {
                        break;
                    }

                    str = str.Trim();

                    // Blank lines and lines not starting with ':' are skipped, not treated as
                    // errors.
                    if ((str.Length == 0) || (str[0] != ':'))
                    {
                        continue;
                    }

                    m_src_buf.Add(get_data(str.Substring(1)));
                }

                m_position = 0;
                m_rom_size = rom_size;
                m_fill = fill;
                tr.Close();
                if (parse_hex() && ((m_program_data.Count != 0) || (m_eeprom_data.Count != 0)))
                {
                    check_sum();

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        protected void fill_data()
        {
            try
            {
                m_full_data = new byte[m_rom_size];
                
                int i = 0;
                for (i = 0; i < m_rom_size; i++)
                {
                    m_full_data[i] = (byte)m_fill;
                }

                // The image is based at the lowest block's address; with no blocks this lookup
                // throws and the empty catch leaves m_full_data filled with m_fill only.
                uint start_addr = m_program_data[(uint)0].address;
                foreach (Part p in m_program_data.Values)
                {
                    for (i = 0; i < p.buf.Length; i++)
                    {
                        // Bytes at or past start_addr + m_rom_size are dropped, e.g. base
                        // 0x08000000 with size 0x10000 drops a byte at 0x08010000.
                        if (i + p.address < m_rom_size + start_addr)
                        {
                            m_full_data[p.address - start_addr + i] = p.buf[i];
                        }
                    }
                }

                m_position = m_start_addr;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Packs two hex characters per byte, high nibble first, so "1A" gives 0x1A; a non-hex
        /// character counts as 0 and an odd trailing character is dropped.
        /// </summary>
        byte[] get_data(string str)
        {
            List<byte> l = new List<byte>();
            bool has_ms4b = true;
            byte data = 0x00;

            foreach (char c in str)
            {
                byte b = (byte)c;
                byte d = 0x00;
                if ((b >= '0') && (b <= '9'))
                {
                    d = (byte)(b - '0');
                }
                else if ((b >= 'A') && (b <= 'F'))
                {
                    d = (byte)(b - 'A' + 10);
                }
                else if ((b >= 'a') && (b <= 'f'))
                {
                    d = (byte)(b - 'a' + 10);
                }

                if (has_ms4b)
                {
                    data = (byte)((d << 4) & 0xF0);
                }
                else
                {
                    data = (byte)(data | (d & 0x0F));
                    l.Add(data);
                    data = 0x00;
                }

                has_ms4b = !has_ms4b;
            }

            return l.ToArray();

        }

        /// <summary>
        /// Copies len bytes starting at offset; reading past the end of buf throws.
        /// </summary>
        byte[] add_data(byte[] buf, uint offset, uint len)
        {
            byte[] new_arr = new byte[len];
            for (int i = 0; i < len; i++)
            {
                new_arr[i] = buf[offset + i];
            }

            return new_arr;
        }

        public uint get_check_sum()
        {
            return m_check_sum;
        }

        /// <summary>
        /// Example: blocks of 16 bytes at 0x08000000 and 0x08000010 with frame size 32 merge into
        /// one 32-byte frame and start_addr becomes 0x08000000; a gap or an overflowing sum ends
        /// the frame.
        /// </summary>
        public virtual byte[] get_frame_data(ref uint start_addr, ref byte percent, ref bool is_continue)
        {
            uint length = 0; 
            uint i = m_position;

            uint end_pos;

            is_continue = true;

            // m_position must name an existing block, so the caller stops once is_continue comes
            // back false.
            end_pos = m_program_data[m_position].address;
            start_addr = end_pos;
            length = m_program_data[m_position].length;
            i = m_position + 1;
            for (; i < m_program_data.Count; i++)
            {
                if (((end_pos + length) == m_program_data[i].address) && ((length + m_program_data[i].length) <= m_frame_size))
                {
                    length += m_program_data[i].length;
                }
                else
                {
                    break;
                }
            }

            byte[] buf = new byte[length];

            length = 0;
            for (uint j = m_position; j < i; j++)
            {
                m_program_data[j].buf.CopyTo(buf, length);
                length += (uint)m_program_data[j].buf.Length;
            }

            m_position = i;
            // Sending stops when blocks run out or the next block starts at or above 0x20000000.
            if (m_position >= m_program_data.Count || m_program_data[m_position].address >= 0x20000000)
            {
                is_continue = false;
            }

            // Progress is blocks consumed over total blocks, e.g. 3 of 12 gives 25.
            percent = (byte)((float)m_position / m_program_data.Count * 100.0);
            return buf;
        }

        protected virtual void check_sum()
        {
            uint total_program_len = 0;
            foreach (uint pos in m_program_data.Keys)
            {
                foreach (byte b in m_program_data[pos].buf)
                {
                    m_check_sum += b;
                    total_program_len++;
                }
            }

            // Adds m_fill once for each byte of the start..end range not covered by data, e.g. a
            // 0x100-byte range with 0xF0 data bytes and fill 0xFF adds 16 * 0xFF.
            m_check_sum += (m_end_addr - m_start_addr - total_program_len) * m_fill;
        }

        /// <summary>
        /// One data record: address is absolute (base plus record offset) and length equals
        /// buf.Length.
        /// </summary>
        public class Part
        {
            public uint address;
            public byte[] buf;
            public uint length;

            public Part()
            {
                address = 0;
                buf = null;
                length = 0;
            }

            /// <summary>
            /// Orders by address alone, for List.Sort in parse_hex.
            /// </summary>
            public static int Compare(Part a, Part b)
            {
                if (a.address < b.address) return -1;
                else if (a.address == b.address) return 0;
                else return 1;
            }
        }

        public bool parse_hex()
        {
            uint base_addr = 0;
            List<Part> program_data = new List<Part>();
            List<Part> eeprom_data = new List<Part>();

            Part p = new Part();

            foreach (byte[] buf in m_src_buf)
            {
                if (buf.Length < 4)
                    return false;

                uint size = buf[0];
                // The 16-bit record offset is stored big-endian in bytes 1 and 2.
                uint offset = (UInt16)(buf[2] + (UInt16)(buf[1] << 8));
                uint type = buf[3];
                // A record is count, two address bytes, type, count data bytes and one checksum
                // byte, hence size + 5.
                if ((size + 5) != buf.Length)
                {
                    return false;
                }

                uint check = 0;
                for (int i = 0; i < buf.Length - 1; i++)
                {
                    check += buf[i];
                }

                // The checksum byte is the two's complement of the low byte of the sum of all
                // other bytes, e.g. a sum of 0x1F3 needs 0x0D.
                check = ~check + 1;
                check = check & 0xFF;

                if (check != buf[buf.Length - 1])
                {
                    return false;
                }


                if (type == (int)0)
                {
                    p = new Part();
                    p.address = base_addr + offset;
                    p.length = size;
                    p.buf = add_data(buf, 4, p.length);
                    program_data.Add(p);

                }
                else if (type == (int)4)
                {
                    // Type 4 sets the upper 16 address bits from the two data bytes, e.g. 08 00
                    // gives base 0x08000000.
                    base_addr = (uint)(buf[5] << 16) + (uint)(buf[4] << 24);
                }
                else if (type == (int)0x01)
                {
                    // An end-of-file record must carry no data; parsing continues past it.
                    if (size != 0)
                    {
                        return false;
                    }
                }
                else if (type == (int)0x02)
                {
                    // Type 2 gives a segment base times 16, e.g. data 12 34 gives base 0x12340.
                    base_addr = (uint)(buf[5] << 4) + (uint)(buf[4] << 12);                  
                }

            }

            //sort blocks by address

            program_data.Sort(Part.Compare);
            eeprom_data.Sort(Part.Compare);

            uint index = 0;
            foreach (Part v in program_data)
            {
                // Blocks are renumbered by sorted position, so a lower key always means a lower or
                // equal start address.
                m_program_data[index] = v;
                ++index;

                m_max_valid_addr = v.address + v.length;
            }

            index = 0;
            foreach (Part v in eeprom_data)
            {
                m_eeprom_data[index] = v;
                ++index;
            }

            return true;
            
        }
    }
}
