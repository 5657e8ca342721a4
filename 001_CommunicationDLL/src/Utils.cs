using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CommunicationDLL
{
    /// <summary>
    /// Byte helpers the frame coder and the procs share. Values are built little-endian (as
    /// BitConverter gives them); endian 1 in a .prot file means the wire order is big-endian, so
    /// endian_proc reverses the bytes.
    /// </summary>
    public static class Utils
    {
        /// <summary>Pads with fill or cuts buf to length; a length of 0 or less keeps buf as it is.</summary>
        public static byte[] fill(byte[] buf, int length, byte fill)
        {
            buf = buf ?? new byte[0];
            if (length <= 0)
            {
                return (byte[])buf.Clone();
            }
            byte[] result = Utils.fill(length, fill);
            Array.Copy(buf, result, Math.Min(length, buf.Length));
            return result;
        }

        public static byte[] fill(int length, byte fill)
        {
            byte[] result = new byte[Math.Max(0, length)];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = fill;
            }
            return result;
        }

        /// <summary>Copies length bytes of buf from start.</summary>
        public static byte[] fill_data(ref byte[] buf, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(buf, start, result, 0, length);
            return result;
        }

        public static void endian_proc(byte endian, ref byte[] buf)
        {
            if (buf != null)
            {
                endian_proc(endian, ref buf, 0, buf.Length);
            }
        }

        /// <summary>Reverses buf[start .. start+length) when endian is 1 (big-endian).</summary>
        public static void endian_proc(byte endian, ref byte[] buf, int start, int length)
        {
            if (endian == 1 && buf != null)
            {
                Array.Reverse(buf, start, length);
            }
        }

        /// <summary>The little-endian value of the first length bytes (at most 4).</summary>
        public static uint to_uint32(ref byte[] buf, int length)
        {
            uint value = 0;
            for (int i = Math.Min(Math.Min(length, 4), buf.Length) - 1; i >= 0; --i)
            {
                value = (value << 8) | buf[i];
            }
            return value;
        }

        public static ushort to_uint16(ref byte[] buf, int length)
        {
            return (ushort)to_uint32(ref buf, Math.Min(length, 2));
        }

        public static byte to_uint8(ref byte[] buf, int length)
        {
            return (byte)to_uint32(ref buf, Math.Min(length, 1));
        }

        /// <summary>Reads hex with a 0x prefix ("0x1F") or decimal ("31", "-1"); null or empty gives 0.</summary>
        public static uint to_uint32(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            if (text.StartsWith("-"))
            {
                return unchecked((uint)int.Parse(text, CultureInfo.InvariantCulture));
            }
            return uint.Parse(text, CultureInfo.InvariantCulture);
        }

        public static int to_int(string text)
        {
            return unchecked((int)to_uint32(text));
        }

        public static byte to_byte(string text)
        {
            return (byte)to_uint32(text);
        }

        /// <summary>Hex digits, two per byte ("ABCDDCBA", spaces and a 0x prefix allowed); null gives no bytes.</summary>
        public static byte[] to_bytes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new byte[0];
            }
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }
            text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (text.Length % 2 != 0)
            {
                text = "0" + text;
            }
            byte[] result = new byte[text.Length / 2];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return result;
        }

        public static byte[] to_bytes(ref List<byte[]> bufs)
        {
            return bufs.SelectMany(b => b ?? new byte[0]).ToArray();
        }

        public static T[] GetArray<T>(IEnumerable<T> items)
        {
            return items.ToArray();
        }

        public static bool FindString(IEnumerable<string> items, string value)
        {
            return items.Contains(value);
        }
    }
}
