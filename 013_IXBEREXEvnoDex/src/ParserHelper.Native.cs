/*
 * Declares two static classes of P/Invoke entry points with the same names and signatures, one
 * resolved in the library named by ParserHelper.Dll and the other by ParserHelper32.Dll, so a
 * caller picks a parser by picking the class. The entry points mostly come in count and list
 * pairs: the count call reports through a ref int, and the list call takes an array and its
 * length, so a caller can size the array from the first call before making the second. The classes
 * keep no managed state; anything held between calls lives in the native library.
 */
namespace IXBEREX.EvnoDex
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// P/Invoke bindings to the native C parser that ParserBase selects with ParserType.Parser. Names,
    /// arguments and structs follow ParserBase's wrappers: file and symbol names go in as ANSI strings,
    /// positions are 1-based rows and columns, names and types come back as string ids (SIDtoString),
    /// and every call returns 0 on success. On Linux the library is libParser.so beside the assembly.
    /// </summary>
    internal static class ParserHelper
    {
        /// <summary>
        /// The library name the runtime resolves for every entry point in this class; it is looked
        /// up on the first call, so a missing library shows up then as DllNotFoundException rather
        /// than at startup.
        /// </summary>
        private const string Dll = "Parser";

        /// <summary>
        /// Every declaration uses Cdecl, so the caller pops the arguments after the call; the
        /// native export must use the same convention or the stack is left unbalanced. CharSet.Ansi
        /// converts each string argument to a NUL-terminated string in the system ANSI code page,
        /// where characters that page lacks may be replaced.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetFilename(string FileName);
        /// <summary>
        /// Context crosses as one NUL-terminated string, so any embedded NUL character ends the
        /// text the native side sees.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetText(string Context);
        /// <summary>
        /// The marshaler builds a native array of char pointers, one per element, valid only during
        /// the call; Count travels separately and nothing checks it against Path.Length, so it must
        /// not exceed that length.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetProjectFiles([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetSysPath([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetUserPath([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetPreMarco([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        /// <summary>
        /// The array goes in as a pointer to its first byte with no terminator added, so Length
        /// alone bounds what the native side reads and must not exceed Buffer.Length.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetProjectFilesFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetSysPathFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetUserPathFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetPreMarcoFromBuf(byte[] Buffer, int Length);
        /// <summary>
        /// Takes no arguments, so it can work only on what the native library already holds from
        /// earlier calls.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ParseAll();
        /// <summary>
        /// Count is passed by reference: the native side writes into the caller's variable, which
        /// can then size the array handed to GetFuncList.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetFuncCount(string FileName, ref int Count);
        /// <summary>
        /// Sym is one struct passed by reference and filled in place, so the layout of
        /// ParserBase.FuncSym must match the native struct field for field.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetFuncInfo(string FuncName, ref ParserBase.FuncSym Sym);
        /// <summary>
        /// [In, Out] makes the marshaler copy the entries back into Sym after the call; an array of
        /// non-blittable structs would otherwise come back unchanged.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetFuncList(string Filename, [In, Out] ParserBase.FuncSym[] Sym, int Count);
        /// <summary>
        /// No buffer size is passed, so the StringBuilder's capacity is all the room the native
        /// side gets; give it enough capacity for the longest name before calling.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SIDtoString(int SID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder Buf);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetParaCount(string Filename, string FuncName, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetParaList(string Filename, string FuncName, [In, Out] ParserBase.SymInfo[] Sym, int Count);
        /// <summary>
        /// The count and list calls take the same leading arguments, so a list call should repeat
        /// the values its count call used, or the array may be sized for a different result.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetSymRefCount(string Filename, string SymName, int Row, int Col, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetSymRefList(string Filename, string SymName, int Row, int Col, [In, Out] ParserBase.PosInfo[] Pos, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetErrorList(string Filename, [In, Out] ParserBase.ErrorInfo[] Pos, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetErrorCount(string Filename, ref int Count);
        /// <summary>
        /// Count and Pos are both by reference, so one call returns a count and overwrites a single
        /// caller-owned ParserBase.SymInfo.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetSymDef(string Filename, string SymName, int Row, int Col, ref int Count, ref ParserBase.SymInfo Pos);
        /// <summary>
        /// isGlobal is a byte rather than a bool: a bool parameter is marshaled by default as a
        /// four-byte Win32 BOOL, while a byte passes exactly one byte.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetVarCount(string Filename, int Row, int Col, ref int Count, byte isGlobal);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetVarList(string Filename, int Row, int Col, [In, Out] ParserBase.SymInfo[] Sym, int Count, byte isGlobal);
        /// <summary>
        /// Unlike the other list calls, Count is by reference, so the native side can change it;
        /// read it back after the call to learn how many entries of Sym were filled instead of
        /// assuming Sym.Length.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetMemberList(string Context, string Filename, int Row, int Col, [In, Out] ParserBase.SymInfo[] Sym, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetIncludedFileCount(string Filename, int Row, int Col, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetIncludedFileList(string Filename, int Row, int Col, [In, Out] ParserBase.PosInfo[] Pos, int Count);
        /// <summary>
        /// The return is a 64-bit long and shut_down a single byte; the native export must use the
        /// same widths.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern long SetMode(byte shut_down);
        /// <summary>
        /// Returns nothing, so there is no status to check after the call.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void Clear();
    }

    /// <summary>
    /// The same bindings to the native C parser that ParserBase selects with ParserType.Parser32 (the
    /// 32-bit tool chains), which takes the whole text and the caret for GetMemberList. On Linux the
    /// library is libParser32.so beside the assembly.
    /// </summary>
    internal static class ParserHelper32
    {
        /// <summary>
        /// Only this name sets the class apart from ParserHelper; calls here never reach the other
        /// library, and whatever one library holds between calls is not visible to the other.
        /// </summary>
        private const string Dll = "Parser32";

        /// <summary>
        /// Each entry point from here mirrors the ParserHelper one of the same name with the same
        /// marshaling, so a signature change in one class needs the same change in the other.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetFilename(string FileName);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetText(string Context);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetProjectFiles([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetSysPath([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetUserPath([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetPreMarco([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] Path, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetProjectFilesFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetSysPathFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetUserPathFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetPreMarcoFromBuf(byte[] Buffer, int Length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int ParseAll();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetFuncCount(string FileName, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetFuncInfo(string FuncName, ref ParserBase.FuncSym Sym);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetFuncList(string Filename, [In, Out] ParserBase.FuncSym[] Sym, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SIDtoString(int SID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder Buf);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetParaCount(string Filename, string FuncName, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetParaList(string Filename, string FuncName, [In, Out] ParserBase.SymInfo[] Sym, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetSymRefCount(string Filename, string SymName, int Row, int Col, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetSymRefList(string Filename, string SymName, int Row, int Col, [In, Out] ParserBase.PosInfo[] Pos, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetErrorList(string Filename, [In, Out] ParserBase.ErrorInfo[] Pos, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetErrorCount(string Filename, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetSymDef(string Filename, string SymName, int Row, int Col, ref int Count, ref ParserBase.SymInfo Pos);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetVarCount(string Filename, int Row, int Col, ref int Count, byte isGlobal);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetVarList(string Filename, int Row, int Col, [In, Out] ParserBase.SymInfo[] Sym, int Count, byte isGlobal);
        /// <summary>
        /// Same shape as in ParserHelper: Context goes in as one ANSI string and the filled count
        /// comes back through the by-reference Count.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetMemberList(string Context, string Filename, int Row, int Col, [In, Out] ParserBase.SymInfo[] Sym, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetIncludedFileCount(string Filename, int Row, int Col, ref int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int GetIncludedFileList(string Filename, int Row, int Col, [In, Out] ParserBase.PosInfo[] Pos, int Count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern long SetMode(byte shut_down);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern void Clear();
    }
}
