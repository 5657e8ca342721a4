using System;
using System.Collections.Generic;

namespace JLinkServer
{
    /// <summary>
    /// The ARM hex file of 021 (LinkServer.HexFile: load_hex, Part) with the J-Link download
    /// methods. fill_jlink_buf lays the records into one image; the other methods read that image.
    /// </summary>
    public class HexFile : LinkServer.HexFile
    {
        // Address of m_full_data[0]: the lowest record address, rounded down to a frame.
        protected uint m_jlink_base;
        // Which image bytes come from the file; the others hold the fill byte.
        protected bool[] m_jlink_used;
        // One past the last file byte, rounded up to a whole word.
        protected uint m_jlink_end;

        /// <summary>
        /// Lays the records into an image of rom_size bytes filled with the fill byte, starting at
        /// the lowest record address rounded down to a frame. Records past the image are dropped.
        /// The frame walk starts again at the image start.
        /// </summary>
        public void fill_jlink_buf()
        {
            m_full_data = new byte[m_rom_size];
            m_jlink_used = new bool[m_rom_size];
            for (int i = 0; i < m_full_data.Length; i++)
                m_full_data[i] = m_fill;

            m_jlink_base = m_program_data[0].address;
            if (m_frame_size > 0)
                m_jlink_base -= m_jlink_base % m_frame_size;

            m_jlink_end = 0;
            foreach (Part p in m_program_data.Values)
            {
                for (uint i = 0; i < p.buf.Length; i++)
                {
                    uint offset = p.address - m_jlink_base + i;
                    if (offset >= m_rom_size)
                        break;
                    m_full_data[offset] = p.buf[i];
                    m_jlink_used[offset] = true;
                    if (offset + 1 > m_jlink_end)
                        m_jlink_end = offset + 1;
                }
            }
            m_jlink_end = Math.Min((m_jlink_end + 3) & ~3u, m_rom_size);
            m_position = 0;
        }

        /// <summary>
        /// The next frame of the image: at most frame_size bytes, starting on a frame boundary, gaps
        /// holding the fill byte. start_addr gets its address and percent the share of the image
        /// done; is_continue turns false with the last frame. With used_only, frames that hold no
        /// byte of the file are skipped (after a sector erase only the erased sectors are written).
        /// Returns null when no frame is left.
        /// </summary>
        public byte[] get_jlink_frame_data(ref uint start_addr, ref byte percent, ref bool is_continue, bool used_only)
        {
            uint pos = next_jlink_frame(m_position, used_only);
            if (pos >= m_jlink_end)
            {
                m_position = m_jlink_end;
                is_continue = false;
                percent = 100;
                return null;
            }
            uint length = Math.Min(jlink_frame_size(), m_jlink_end - pos);
            byte[] buf = new byte[length];
            Array.Copy(m_full_data, pos, buf, 0, length);

            start_addr = m_jlink_base + pos;
            m_position = pos + length;
            is_continue = next_jlink_frame(m_position, used_only) < m_jlink_end;
            percent = (byte)((ulong)m_position * 100 / m_jlink_end);
            return buf;
        }

        private uint jlink_frame_size()
        {
            return m_frame_size > 0 ? m_frame_size : m_jlink_end;
        }

        // Start of the first frame at or after pos, skipping frames without file bytes if used_only.
        private uint next_jlink_frame(uint pos, bool used_only)
        {
            while (used_only && pos < m_jlink_end)
            {
                uint end = Math.Min(pos + jlink_frame_size(), m_jlink_end);
                for (uint i = pos; i < end; i++)
                    if (m_jlink_used[i])
                        return pos;
                pos = end;
            }
            return pos;
        }

        /// <summary>
        /// The little-endian word at address in the image; outside the image, the fill byte
        /// repeated.
        /// </summary>
        public uint get_jlink_data_u32(uint address)
        {
            if (address >= m_jlink_base && (ulong)address - m_jlink_base + 4 <= (ulong)m_full_data.Length)
                return BitConverter.ToUInt32(m_full_data, (int)(address - m_jlink_base));
            return m_fill * 0x01010101u;
        }

        /// <summary>
        /// The sectors (start, end address) that hold at least one byte of the file, in the order
        /// given.
        /// </summary>
        public List<Tuple<uint, uint>> get_jlink_data_sectors(List<Tuple<uint, uint>> sectors)
        {
            var result = new List<Tuple<uint, uint>>();
            if (sectors == null)
                return result;
            foreach (Tuple<uint, uint> sector in sectors)
            {
                ulong first = Math.Max(sector.Item1, m_jlink_base);
                ulong last = Math.Min((ulong)sector.Item2, (ulong)m_jlink_base + m_jlink_end - 1);
                for (ulong a = first; a <= last; a++)
                {
                    if (m_jlink_used[a - m_jlink_base])
                    {
                        result.Add(sector);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// What must sit in RAM besides the frames, when the image runs at load_base: the routines
        /// return to ram_start (LR = ram_start + 1, Thumb), so the bytes from ram_start up to
        /// load_base hold GDB's Thumb breakpoint instruction (BKPT, 0xBE01), which halts the core.
        /// </summary>
        public Part[] GetGDBCmd(uint load_base, uint ram_start)
        {
            var parts = new List<Part>();
            if (load_base > ram_start)
            {
                Part halt = new Part();
                halt.address = ram_start;
                halt.length = load_base - ram_start;
                halt.buf = new byte[halt.length];
                for (uint i = 0; i + 1 < halt.length; i += 2)
                {
                    halt.buf[i] = 0x01;
                    halt.buf[i + 1] = 0xBE;
                }
                parts.Add(halt);
            }
            return parts.ToArray();
        }
    }
}
