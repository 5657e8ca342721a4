using System;
using System.Runtime.InteropServices;

namespace IXBEREX
{
    /// <summary>
    /// The typed character of a command's VARIANT argument (pvaIn), for the language services'
    /// view filters: the served LanguageService assembly keeps its own Variant internal.
    /// One source, compiled into 010, 013 and 015.
    /// </summary>
    internal struct Variant
    {
        private long value;

        public static Variant ToVariant(IntPtr pva)
        {
            // VARIANT: a 2-byte type tag, 6 reserved bytes, then the value.
            return new Variant { value = Marshal.ReadInt64(pva, 8) };
        }

        public char ToChar()
        {
            return (char)(ushort)value;
        }
    }
}
