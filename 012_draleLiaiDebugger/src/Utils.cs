/*
 * Static helpers for the debugger: hex-digit strings become byte arrays and back, byte order is
 * swapped in place, user input is checked against length limits and regular expressions, and Intel
 * HEX text is parsed into a buffer the caller supplies. LoadHex relies on GetChecksum to verify
 * each record before writing its data. Two log writers put text in a Log folder beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace draleLia.iDebugger
{
	internal class Utils
	{
		internal static string GetAssemblyPath()
		{
			// The CodeBase URI ("file:///C:/..." on Windows, "file:///opt/..." elsewhere) as a local
			// path: the assembly's own folder even when a test runner shadow-copies it.
			string localPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
			return Path.GetDirectoryName(localPath);
		}

		/// <summary>
		/// Reads the string two characters at a time as hex digits, so an odd trailing character is
		/// ignored: "1A2" gives {0x1A}.
		/// </summary>
		internal static byte[] ConvertToBytes(string source)
		{
			List<byte> bytes = new List<byte>();
			for (int i = 0; i < source.Length / 2; i++)
			{
				string digits = source.Substring(i * 2, 2);
				int value = Convert.ToInt32(digits, 16);
				bytes.Add(Convert.ToByte(value));
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Reverses 2 or 4 bytes at start in place, so {0x12,0x34,0x56,0x78} becomes
		/// {0x78,0x56,0x34,0x12}. Other lengths, or a range running past the end, leave the array
		/// unchanged.
		/// </summary>
		internal static void EndianConvert(ref byte[] val, int start, int length)
		{
			if (start + length > val.Length)
			{
				return;
			}
			byte swap;
			switch (length)
			{
			case 2:
				swap = val[start];
				val[start] = val[start + 1];
				val[start + 1] = swap;
				return;
			case 4:
				swap = val[start];
				val[start] = val[start + 3];
				val[start + 3] = swap;
				swap = val[start + 1];
				val[start + 1] = val[start + 2];
				val[start + 2] = swap;
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// Keeps only the last length digits and zero-pads on the left: ("1abc", 2) gives "0xBC"
		/// and ("f", 4) gives "0x000F".
		/// </summary>
		internal static string FixHexString(string str, int length)
		{
			if (str.Length > length)
			{
				str = str.Substring(str.Length - length);
			}
			return "0x" + str.PadLeft(length, '0').ToUpper();
		}

		/// <summary>
		/// Emits the last byte first, reading the array as little-endian: {0x34, 0x12} gives
		/// "0x1234", and an empty array gives "0x".
		/// </summary>
		internal static string ConvertToHexString(byte[] bytes)
		{
			string hex = "0x";
			for (int i = 0; i < bytes.Length; i++)
			{
				hex += Convert.ToString(bytes[bytes.Length - 1 - i], 16).ToUpper().PadLeft(2, '0');
			}
			return hex;
		}

		/// <summary>
		/// count is a byte count, so up to count*2 digits are allowed, plus an optional prefix that
		/// is matched without regard to case.
		/// </summary>
		internal static bool IsValidHex(string hex, int count)
		{
			if (hex.ToUpper().StartsWith("0X"))
			{
				if (hex.Length > count * 2 + 2)
				{
					return false;
				}
			}
			else if (hex.Length > count * 2)
			{
				return false;
			}
			return Utils.hex_regex.IsMatch(hex);
		}

		/// <summary>
		/// count limits the whole string, including any minus sign.
		/// </summary>
		internal static bool IsValidInteger(string integer, int count)
		{
			return integer.Length <= count && Utils.int_regex.IsMatch(integer);
		}

		internal static bool IsValidUnsigned(string integer, int count)
		{
			return integer.Length <= count && Utils.uint_regex.IsMatch(integer);
		}

		internal static bool IsValidFloat(string value)
		{
			return Utils.float_regex.IsMatch(value);
		}

		/// <summary>
		/// The byte sum wraps modulo 256.
		/// </summary>
		internal static byte GetChecksum(string data)
		{
			byte b = 0;
			for (int i = 0; i < data.Length / 2; i++)
			{
				b += Convert.ToByte(data.Substring(i * 2, 2), 16);
			}
			return b;
		}

		/// <summary>
		/// Returns 0 on success and -1 on a malformed or failing record or any exception. Bytes
		/// written before a failure stay in data. Text before the first ':' is skipped.
		/// </summary>
		internal static int LoadHex(string hex_string, ref byte[] data)
		{
			int result;
			try
			{
				bool addressTooHigh = false;
				string[] records = hex_string.Split(new char[]
				{
					':'
				});
				if (records.Length <= 1)
				{
					result = -1;
				}
				else
				{
					int upperAddress = 0;
					for (int i = 1; i < records.Length; i++)
					{
						string record = records[i];
						if (record.EndsWith("\r\n"))
						{
							record = record.Substring(0, record.Length - 2);
						}
						else if (record.EndsWith("\n"))
						{
							record = record.Substring(0, record.Length - 1);
						}
						int byteCount = int.Parse(record.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
						// Count, two address bytes, type, data and checksum, each as two hex
						// digits: byteCount 2 needs 14 characters.
						if (record.Length != (4 + byteCount + 1) * 2)
						{
							result = -1;
							return result;
						}
						byte checksum = Utils.GetChecksum(record.Substring(0, record.Length - 2));
						byte storedChecksum = Convert.ToByte(record.Substring((byteCount + 4) * 2, 2), 16);
						// In a valid record, all bytes, checksum included, sum to zero modulo 256.
						if ((byte)(checksum + storedChecksum) != 0)
						{
							result = -1;
							return result;
						}
						string recordType;
						// Type 00 writes data, type 04 sets the upper 16 address bits for the data
						// records that follow, and type 01 and any other type are skipped.
						if ((recordType = record.Substring(6, 2)) != null)
						{
							if (!(recordType == "00"))
							{
								if (!(recordType == "01"))
								{
									if (recordType == "04")
									{
										upperAddress = Convert.ToInt32(record.Substring(8, 4), 16) << 16;
									}
								}
							}
							else
							{
								int recordAddress = Convert.ToInt32(record.Substring(2, 4), 16);
								for (int j = 0; j < byteCount; j++)
								{
									int address = upperAddress + recordAddress + j;
									// On reaching 0x18000, the rest of this record is dropped, but
									// later records are still processed before -1 is returned.
									if (address >= 98304)
									{
										addressTooHigh = true;
										break;
									}
									data[address] = Convert.ToByte(record.Substring((4 + j) * 2, 2), 16);
								}
							}
						}
					}
					if (addressTooHigh)
					{
						result = -1;
					}
					else
					{
						result = 0;
					}
				}
			}
			catch
			{
				result = -1;
			}
			return result;
		}

		/// <summary>
		/// Overwrites the file on each call, whereas TerminateLog appends.
		/// </summary>
		public static void LogSymbolMessage(string message)
		{
			string logFolder = Application.StartupPath + "\\Log";
			if (!Directory.Exists(logFolder))
			{
				Directory.CreateDirectory(logFolder);
			}
			string path = logFolder + "\\SymbolMessage.txt";
			File.WriteAllText(path, message);
		}

		public static void TerminateLog(string message)
		{
			string logFolder = Application.StartupPath + "\\Log";
			if (!Directory.Exists(logFolder))
			{
				Directory.CreateDirectory(logFolder);
			}
			string path = logFolder + "\\TerminateLog.txt";
			File.AppendAllText(path, message);
		}

		private static Regex hex_regex = new Regex("^((0[x,X])?[0-9a-fA-F]+)$");

		private static Regex float_regex = new Regex("^((-)?[0-9]+)((.[0-9]+)?)$");

		private static Regex int_regex = new Regex("^((-)?[0-9]+)$");

		private static Regex uint_regex = new Regex("^([0-9]+)$");
	}
}
