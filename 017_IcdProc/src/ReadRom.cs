/*
 * Compares data read back from the chip, block by block in address order, against the image the
 * loaded HEX file describes. The call order is load_hex, then Init, then alternating GetReadInfo
 * and SetBuffer calls, which advance m_current_address up to rom_size.
 */
using System;

namespace IcdProc
{
	class ReadRom : HexFile
	{
		private UInt32 max_length = 1024;//传送的最大数据量
		protected UInt32 m_current_address = 0;
		protected byte[] m_full_buffer;

		public ReadRom()
		{
		}

		public void Init()
		{
			m_full_buffer = new byte[m_rom_size];
			fill_data();
		}

		public void GetReadInfo(ref UInt32 length, ref UInt32 read_address)
		{
			// Asks for what is left, at most max_length, so the last block ends at rom_size.
			UInt32 left_buffer = m_rom_size - m_current_address;
			length = (left_buffer > max_length) ? max_length : left_buffer;
			read_address = m_current_address;
		}

		public int SetBuffer(byte[] buffer, UInt32 address, UInt32 length, bool compare = true)
		{
			if (address != m_current_address)
				return -1;

			if ((UInt64)address + length > m_rom_size)
				return -2;

			if (buffer == null || buffer.Length < length)
				return -2;

			// Bytes are swapped within each pair, so received 12 34 is stored as 34 12.
			// m_current_address advances by the full length before the comparison runs, so a
			// mismatch still moves on to the next block.
			for (int i = 0; i < (length / 2); i++)
			{
				m_full_buffer[address + 2 * i] = buffer[2 * i + 1];
				m_full_buffer[address + 2 * i + 1] = buffer[2 * i];
			}
			m_current_address += length;
			if (compare)
			{
				if (false == CompareData(address, length))
					return -3;
			}
			return 0;
		}

		public int GetNextState()
		{
			// Progress is a whole percentage, so 0x400 of 0x1000 gives 25; -1 is returned once
			// everything has been read.
			if (m_current_address < m_rom_size)
				return (int)(m_current_address * 100 / m_rom_size);
			else
				return -1;
		}

		public bool CompareData(UInt32 address, UInt32 length)
		{
			while (length != 0)
			{
				if (m_full_data[address] != m_full_buffer[address])
					return false;
				address++;
				length--;
			}
			return true;
		}

		//
		//根据HEX文件数据转换生成完整数据
		//
		protected void fill_data()
		{
			// This hides the base fill_data and, unlike it, leaves m_position unchanged.
			m_full_data = new byte[m_rom_size];

			for (int i = 0; i < m_rom_size; i++)
				m_full_data[i] = m_fill;

			foreach (Part part in m_program_data.Values)
			{
				for (int i = 0; i < part.buf.Length; i++)
				{
					if (i + part.address < m_rom_size)
						m_full_data[i + part.address] = part.buf[i];
				}
			}
		}
	}
}
