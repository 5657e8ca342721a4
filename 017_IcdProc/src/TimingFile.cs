/*
 * Treats a timing file as the full padded image of the [start, end) range, which is checksummed
 * and sent in fixed-size slices.
 */
using System;

namespace IcdProc
{
	class TimingFile : HexFile
	{
		protected override void check_sum()
		{
			if (null == m_full_data)
				fill_data();

			// Every byte of the padded image in [start, end) is summed, fill bytes included.
			// fill_data runs here first, which also sets m_position to start.
			m_check_sum = 0;
			//由于从正式区全部写入处理，校验和包括数据区、填充区
			for (UInt32 i = m_start_addr; i < m_end_addr; i++)
			{
				m_check_sum += m_full_data[i];
			}
		}

		public override byte[] get_frame_data(ref UInt32 start_addr, ref byte percent, ref bool is_continue)
		{
			UInt32 next_position = m_position + m_frame_size;
			is_continue = true;

			if (next_position >= m_end_addr)
				next_position = m_end_addr;
			
			byte[] buf = new byte[next_position - m_position];

			for (UInt32 i = m_position; i < next_position; i++)
			{
				buf[i - m_position] = m_full_data[i];
			}
			start_addr = m_position;
			m_position = next_position;
			// Stops after the frame that reaches the last data byte, rom_size or end. For example,
			// frame size 256 with data ending at 0x180 stops after the frame ending at 0x200.
			if (m_position >= m_max_valid_addr || m_position >= m_rom_size || m_position >= m_end_addr)
				is_continue = false;

			percent = (byte)(((float)m_position / m_end_addr) * 100d);
			return buf;
		}
	}
}
