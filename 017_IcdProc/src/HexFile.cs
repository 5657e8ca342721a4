/*
 * Parses Intel HEX text into address-sorted data parts, splits them into a program area below the
 * ROM size and an area above it, and serves the program parts as download frames. load_hex stores
 * the decoded records, parse_hex validates and sorts them, and check_sum then derives a total. All
 * of these share m_position, which get_frame_data advances and fill_data resets to the range
 * start. Subclasses override parse_hex, check_sum and get_frame_data while reusing the loading and
 * decoding helpers.
 */
using System;
using System.Collections.Generic;

namespace IcdProc
{
	public class HexFile
	{
		public class Part
		{
			// 对应于hex文件的偏移地址
			public uint address;
			// 长度
			public uint length;
			// 数据缓冲区
			public byte[] buf;

			public Part()
			{
				address = 0;
				buf = null;
				length = 0;
			}

			/// <summary>
			/// Orders parts by ascending address for List.Sort. Equal addresses compare as 0, so
			/// their relative order after sorting is not fixed.
			/// </summary>
			public static int Compare(Part a, Part b)
			{
				if (a.address < b.address)
					return -1;
				if (a.address == b.address)
					return 0;
				return 1;
			}
		}

		//
		//源数据缓冲区
		//
		protected List<byte[]> m_src_buf;
		//
		//程序部分数据
		//
		protected Dictionary<UInt32, Part> m_program_data;
		//
		//EEPROM部分数据
		//
		protected Dictionary<UInt32, Part> m_eeprom_data;
		//校验和
		protected UInt32 m_check_sum;
		//芯片容量
		protected UInt32 m_rom_size;
		//填充数据
		protected byte m_fill;
		//完整数据（包括填充数据）
		protected byte[] m_full_data;
		//最大有效地址
		protected UInt32 m_max_valid_addr;
		// 当前位置
		protected UInt32 m_position;
		// 起始地址
		protected UInt32 m_start_addr;
		// 结束地址
		protected UInt32 m_end_addr;
		//帧数据大小限制
		protected UInt32 m_frame_size;

		//HEX文件名
		public string m_filename;

		public HexFile()
		{
			m_filename = "";
			m_src_buf = new List<byte[]>();
			m_program_data = new Dictionary<UInt32, Part>();
			m_eeprom_data = new Dictionary<UInt32, Part>();
			m_position = 0;
			m_fill = 0;
			m_check_sum = 0;
			m_start_addr = 0;
			m_end_addr = 0;
			m_full_data = null;
			m_max_valid_addr = 0;
			m_frame_size = 0;
		}

		private void save_to_file(string filename)
		{
			string full_str = "";
			foreach (byte[] buf in m_src_buf)
			{
				full_str += ":";
				foreach (byte b in buf)
				{
					String str = Convert.ToString(b, 16).ToUpper();
					// Left-pads to exactly two uppercase hex digits, so 0xA becomes "0A" and 0xFF
					// stays "FF".
					str = "00" + str;
					str = str.Substring(str.Length - 2);
					full_str += str;
				}
				full_str += "\n";
			}

			System.IO.StreamWriter fs = new System.IO.StreamWriter(filename);
			fs.Write(full_str);
			fs.Close();
		}

		//--------------------------------
		//HEX文件处理接口
		//"rom_size"：芯片容量
		//"fill"：HEX文件填充数据
		//"start"：数据区起始地址
		//"end"：数据区末地址
		//frame_size：帧数据大小限制（作用于API:get_frame_data)
		public virtual bool load_hex(string filename, UInt32 rom_size, byte fill, UInt32 start, UInt32 end, UInt32 frame_size)
		{
			m_start_addr = start;
			m_end_addr = end;
			m_filename = filename;
			m_frame_size = frame_size;

			if (System.IO.File.Exists(filename))
			{
				System.IO.TextReader tr = new System.IO.StreamReader(m_filename);
				string str;
				// Lines that are blank or do not start with ':' are skipped; every other line,
				// minus its colon, is decoded into bytes and appended to m_src_buf.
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

				// Fails if any record is malformed or if neither area received data. check_sum
				// must come after parse_hex because it reads the sorted parts.
				if ((false == parse_hex()
					|| (m_program_data.Count == 0 && m_eeprom_data.Count == 0)))
					return false;

				check_sum();
				return true;
			}
			return false;
		}

		//
		//根据HEX文件数据转换生成完整数据
		//
		protected void fill_data()
		{
			// Builds a rom_size image pre-filled with m_fill and overlays every program part on
			// it, dropping bytes at or past rom_size. Resetting m_position to m_start_addr is what
			// lets byte-addressed readers such as TimingFile start their frames at the range
			// start.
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

			m_position = m_start_addr;
		}

		//
		//	从源数据字符串转换得到字节码
		//
		protected byte[] get_data(string str)
		{
			// Pairs hex digits high nibble first, so "1A" gives 0x1A. Any other character counts
			// as a zero nibble, and a trailing unpaired digit is dropped.
			List<byte> buf = new List<byte>();
			bool upper = true;
			byte b = 0;
			foreach (byte c in str)
			{
				byte t = 0;
				if (c >= '0' && c <= '9')
				{
					t = (byte)(c - '0');
				}
				else if (c >= 'A' && c <= 'F')
				{
					t = (byte)(c - 'A' + 10);
				}
				else if (c >= 'a' && c <= 'f')
				{
					t = (byte)(c - 'a' + 10);
				}

				if (upper)
				{
					b = (byte)((t << 4) & 0xFF);
				}
				else
				{
					b = (byte)(b | (t & 0xF));
					buf.Add(b);
					b = 0;
				}
				upper = !upper;
			}
			return buf.ToArray();
		}

		//从缓冲buf的offset处复制len个字节并返回

		protected byte[] add_data(byte[] buf, UInt32 offset, UInt32 len)
		{
			byte[] data = new byte[len];
			for (int i = 0; i < len; i++)
				data[i] = buf[offset + i];
			return data;
		}

		//--------------------
		public UInt32 get_check_sum()
		{
			return m_check_sum;
		}

		//----------------------------
		//	获取下一帧数据（是连续的数据）
		//	start_addr:获得的数据在flash上的起始地址
		//	返回帧数据
		public virtual byte[] get_frame_data(ref UInt32 start_addr, ref byte percent, ref bool is_continue)
		{
			// Calling this again after is_continue came back false finds no part at m_position,
			// and the dictionary lookup throws.
			UInt32 frame_length = 0;
			UInt32 next_position = m_position;
			UInt32 start_position = 0;

			is_continue = true;

			//开始地址
			start_position = m_program_data[m_position].address;
			start_addr = start_position;

			//起始
			frame_length = m_program_data[m_position].length;
			next_position = m_position + 1;

			// Uses the same merging rule as EEPRom's version, but over m_program_data. percent is
			// parts sent over part count; for example, 3 of 4 gives 75.
			for (; next_position < m_program_data.Count; next_position++)
			{
				if (start_position + frame_length == m_program_data[next_position].address
					&& (frame_length + m_program_data[next_position].length) <= m_frame_size)
					frame_length += m_program_data[next_position].length;
				else
					break;
			}

			byte[] buf = new byte[frame_length];

			//数据复制
			frame_length = 0;
			for (UInt32 i = m_position; i < next_position; i++)
			{
				m_program_data[i].buf.CopyTo(buf, frame_length);
				frame_length += (UInt32)m_program_data[i].buf.Length;
			}

			m_position = next_position;
			if (m_position >= m_program_data.Count)
				is_continue = false;

			percent = (byte)(((float)m_position / m_program_data.Count) * 100d);
			return buf;
		}

		//------------------------------
		//	计算累加和，最后累加的校验和是不需要填充字节的
		//	缓存从程序区起始地址开始
		protected virtual void check_sum()
		{
			// Adds every program byte, then counts the rest of the [start, end) range as fill
			// bytes. With start 0, end 0x100, 0x80 data bytes and fill 0xFF, the total is the data
			// sum plus 0x80 * 0xFF. m_check_sum is not reset first, so the result is added onto
			// its current value.
			UInt32 real_len = 0;

			foreach (UInt32 i in m_program_data.Keys)
			{
				foreach (byte b in m_program_data[i].buf)
				{
					m_check_sum += b;
					real_len++;
				}
			}
			m_check_sum += (m_end_addr - m_start_addr - real_len) * m_fill;
		}

		//----------------------
		//	解析hex文件
		public virtual bool parse_hex()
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
				// The record's bytes, checksum excluded, are summed and negated in two's
				// complement. For example, 01 00 00 00 55 sums to 0x56, whose negation has low
				// byte 0xAA, and that must equal the last byte.
				for (int i = 0; i < (buf.Length - 1); i++)
					sum += buf[i];
				sum = (~sum) + 1;
				if ((byte)sum != buf[buf.Length - 1])
					return false;

				// 数据
				if (type == 0)
				{
					// In a data record, the address is the 16-bit offset plus the base set by the
					// last type 4 or type 2 record. Parts at or below rom_size - 1 go to the
					// program list and the rest to the EEPROM list; a rom_size of 0 wraps that
					// limit to UInt32.MaxValue.
					part = new Part();
					part.address = org_addr + address;
					part.length = length;
					part.buf = add_data(buf, 4, part.length);
					// 分数据区和EEPROM区
					if (part.address <= m_rom_size - 1)
						progream_parts.Add(part);
					else
						eeprom_parts.Add(part);
				}
				// 扩展地址
				else if (type == 4)
				{
					// An extended linear address record makes its two data bytes the upper 16 bits
					// of later addresses; for example, 00 01 gives base 0x10000.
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
					// An extended segment address record gives a base of the segment value times
					// 16; for example, 12 00 gives 0x12000.
					org_addr = (UInt32)((buf[4] << 12) + (buf[5] << 4));
				}
			}

			progream_parts.Sort(Part.Compare);
			eeprom_parts.Sort(Part.Compare);

			// Parts are re-keyed 0..n-1 in address order, and because they are sorted,
			// m_max_valid_addr ends as the end of the highest-addressed part.
			UInt32 i_progream = 0;
			foreach (Part p in progream_parts)
			{
				m_program_data[i_progream] = p;
				i_progream++;
				m_max_valid_addr = p.address + p.length;//记录最大有效地址
			}
			UInt32 i_eeprom = 0;
			foreach (Part p in eeprom_parts)
			{
				m_eeprom_data[i_eeprom] = p;
				i_eeprom++;
			}
			return true;
		}
	}
}
