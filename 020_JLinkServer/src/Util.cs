using System;

namespace JLinkServer
{
    /// <summary>
    /// Hex text to bytes, and byte array comparison, for the ISP command tables and config words.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Hex bytes separated by separator, as in the IspTiming file: "A5 96" gives {0xA5, 0x96}.
        /// </summary>
        public static byte[] GetBytes(string hex, char separator)
        {
            string[] items = hex.Split(new char[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[items.Length];
            for (int i = 0; i < items.Length; i++)
                bytes[i] = Convert.ToByte(items[i], 16);
            return bytes;
        }

        /// <summary>
        /// The first count bytes of hex text with two characters per byte, in text order:
        /// "12345678" with count 4 gives {0x12, 0x34, 0x56, 0x78}.
        /// </summary>
        public static byte[] GetBytes(string hex, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>True when both arrays hold the same bytes.</summary>
        public static bool Euqal(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }
    }
}
