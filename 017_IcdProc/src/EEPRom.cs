/*
 * Loads an Intel HEX file, keeps only the data records at or above the configured start address,
 * and hands them out as frames. load_hex reads each ':' line into bytes through the inherited
 * get_data. parse_hex then checks and sorts the records into m_eeprom_data under keys 0..n-1, and
 * check_sum runs last. get_frame_data walks m_position through those keys, one call per frame, so
 * it works only after load_hex has succeeded.
 */
using System;
using System.Collections.Generic;

namespace IcdProc
{
	class EEPRom : HexFile
	{
		/// <summary>
		/// Unlike the base version, this throws when no EEPROM data is found and returns false only
		/// when the file is missing. parse_hex here fills only m_eeprom_data, so the inherited
		/// check_sum finds no program bytes and yields (end - start) * fill; for example, start
		/// 0x100, end 0x200 and fill 0xFF give 0xFF00.
		/// </summary>
		public override bool load_hex(string filename, UInt32 rom_size, byte fill, UInt32 start, UInt32 end, UInt32 frame_size)
		{
			m_start_addr = start;
			m_end_addr = end;
			m_filename = filename;
			m_frame_size = frame_size;

			if (System.IO.File.Exists(filename))
			{
				System.IO.TextReader tr = new System.IO.StreamReader(m_filename);
				string str;
				while (true)
				{
					str = tr.ReadLine();
					if (str == null)
						break;
					str = str.Trim();
					// 注释
					if (str.Length <= 0 || str[0] != ':')
						;
					else
						// 提取数据段
						m_src_buf.Add(get_data(str.Substring(1)));
				}
				m_position = 0;
				m_rom_size = rom_size;
				m_fill = fill;
				tr.Close();

				if (false == parse_hex())
					return false;

				if (m_eeprom_data.Count == 0)
				{
					throw new Exception("无EEPROM数据");
				}

				check_sum();
				return true;
			}
			return false;
		}

		//----------------------------
		//	获取下一帧数据（是连续的数据）
		//	start_addr:获得的数据在flash上的起始地址
		//	返回帧数据
		public override byte[] get_frame_data(ref UInt32 start_addr, ref byte percent, ref bool is_continue)
		{
			UInt32 frame_length = 0;
			UInt32 next_position = m_position;
			UInt32 start_position = 0;

			is_continue = true;

			//开始地址
			start_position = m_eeprom_data[m_position].address;
			start_addr = start_position;

			//起始
			frame_length = m_eeprom_data[m_position].length;
			next_position = m_position + 1;

			for (; next_position < m_eeprom_data.Count; next_position++)
			{
				// The next record is merged only if it starts exactly where the frame so far ends
				// and the total stays within m_frame_size. The first record is always taken, even
				// if it is longer. For example, records at 0x10 (16 bytes), 0x20 (16) and 0x40
				// (16) with frame size 64 give one 32-byte frame at 0x10, and the next call starts
				// at 0x40.
				if (start_position + frame_length == m_eeprom_data[next_position].address
					&& (frame_length + m_eeprom_data[next_position].length) <= m_frame_size)
					frame_length += m_eeprom_data[next_position].length;
				else
					break;
			}

			byte[] buf = new byte[frame_length];

			//数据复制
			frame_length = 0;
			for (UInt32 i = m_position; i < next_position; i++)
			{
				m_eeprom_data[i].buf.CopyTo(buf, frame_length);
				frame_length += (UInt32)m_eeprom_data[i].buf.Length;
			}

			m_position = next_position;
			if (m_position >= m_eeprom_data.Count)
				is_continue = false;

			percent = (byte)(((float)m_position / m_eeprom_data.Count) * 100d);
			return buf;
		}

		//----------------------
		//	解析hex文件
		public override bool parse_hex()
		{
			UInt32 org_addr = 0;
			List<Part> progream_parts = new List<Part>();
			List<Part> eeprom_parts = new List<Part>();
			Part part = new Part();

			foreach (byte[] buf in m_src_buf)
			{
				//至少4个字节
				if (buf.Length < 4)
					return false;

				//帧数据长度字段
				UInt32 length = buf[0];

				//数据起始地址
				UInt32 address = (UInt16)(buf[2] + (UInt16)(buf[1] << 8));

				//帧类型
				UInt32 type = buf[3];

				//帧数据长度检查
				if ((length + 5) != buf.Length)
					return false;

				//校验和检查
				UInt32 sum = 0;
				for (int i = 0; i < (buf.Length - 1); i++)
					sum += buf[i];
				sum = (~sum) + 1;
				if ((byte)sum != buf[buf.Length - 1])
					return false;

				// 数据
				if (type == 0)
				{
					// Only data records at or above m_start_addr are kept here; m_end_addr is not
					// consulted.
					part = new Part();
					part.address = org_addr + address;
					part.length = length;
					part.buf = add_data(buf, 4, part.length);

					// 分数据区和EEPROM区
					// 只获取EEPROM区数据
					if (part.address >= m_start_addr)
						eeprom_parts.Add(part);
				}
				// 扩展地址
				else if (type == 4)
				{
					org_addr = (UInt32)((buf[4] << 24) + (buf[5] << 16));
				}
				//--------------
				//未考虑
				else if (type == 1)
				{
					//文件结束
					if (length != 0)
					{
						return false;
					}
				}
				else if (type == 2)
				{
					org_addr = (UInt32)((buf[4] << 12) + (buf[5] << 4));
				}
			}

			progream_parts.Sort(Part.Compare);
			eeprom_parts.Sort(Part.Compare);

			UInt32 i_eeprom = 0;
			foreach (Part p in eeprom_parts)
			{
				// The keys 0..n-1, in address order, are what get_frame_data looks up through
				// m_position.
				m_eeprom_data[i_eeprom] = p;
				i_eeprom++;
			}
			return true;
		}
	}
}
