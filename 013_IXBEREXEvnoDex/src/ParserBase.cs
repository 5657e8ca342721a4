/*
 * Apart from one byte-packing helper, each static method forwards its arguments to ParserHelper or
 * ParserHelper32, chosen by the shared static Type field, and returns that helper's result. While
 * Type is None, each forwarding method returns -1 without calling anything and Clear just returns,
 * so Type must be set before the first call. The explicit-layout structs are the records exchanged
 * with the helpers, with names held as integer SIDs. Most queries come as a count method and a
 * list method that take the same file argument, with the list method filling a caller-supplied
 * array.
 */
namespace IXBEREX.EvnoDex
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    public class ParserBase
    {
        /// <summary>
        /// Chooses the forwarding target; only Parser and Parser32 have one, and None is the
        /// starting value.
        /// </summary>
        public enum ParserType
        {
            None,
            Parser,
            Parser32,
        }

        /// <summary>
        /// It is static, so one setting governs every caller in the process, and changing it
        /// redirects all later calls.
        /// </summary>
        public static ParserType Type = ParserType.None;

        //structs
        [StructLayout(LayoutKind.Explicit)]
        public struct PosInfo
        {
            /// <summary>
            /// Fixed offsets make PosInfo three consecutive 4-byte ints, 12 bytes in all.
            /// </summary>
            [FieldOffset(0)]
            public int FileSID;
            [FieldOffset(4)]
            public int Row;
            [FieldOffset(8)]
            public int Col;
        }
        /// <summary>
        /// The three ints take bytes 0 to 11, so Start begins at 12 and End at 24 = 12 + 12, for 36
        /// bytes. If PosInfo grew, these offsets would have to move.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FuncSym
        {
            [FieldOffset(0)]
            public int NameSID;
            [FieldOffset(4)]
            public int RetType;
            [FieldOffset(8)]
            public int ParaCount;
            [FieldOffset(12)]
            public PosInfo Start;
            [FieldOffset(24)]
            public PosInfo End;
        }
        /// <summary>
        /// Pos follows the name SID and symbol type at offset 8, giving a 20-byte record.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SymInfo
        {
            [FieldOffset(0)]
            public int NameSID;
            [FieldOffset(4)]
            public int SymType;
            [FieldOffset(8)]
            public PosInfo Pos;
        }
        /// <summary>
        /// ErrorNo takes 4 bytes, so Start sits at 4 and End at 16 = 4 + 12, for 28 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct ErrorInfo
        {
            [FieldOffset(0)]
            public int ErrorNo;
            [FieldOffset(4)]
            public PosInfo Start;
            [FieldOffset(16)]
            public PosInfo End;
        }
        //functions
        public static byte[] ConvertStringArrayToByteArray(string[] StringArray)
        {
            // The first two bytes are reserved for the item count, which is written after the
            // loop.
            byte[] result = new byte[2];
            foreach (string item in StringArray)
            {
                // Each string is encoded with code page 936, Simplified Chinese GBK.
                byte[] _temp = Encoding.GetEncoding(936).GetBytes(item);
                // Writes the byte length low byte first. For example, 300 bytes gives 300 % 256 =
                // 44, then 300 / 256 = 1, so the format holds lengths up to 65535.
                byte[] _temp2 = { (byte)(_temp.Length % 256), (byte)(_temp.Length / 256) };
                // Each item is appended as its 2-byte length followed by its bytes. For example,
                // {"ab"} ends as 01 00 02 00 61 62.
                result = result.Concat(_temp2.Concat(_temp)).ToArray();
            }
            // An empty array yields just the two bytes 00 00.
            result[0] = (byte)(StringArray.Length % 256);
            result[1] = (byte)(StringArray.Length / 256);
            return result;
        }

        static public int SetFilename(string FileName)
        {
            // Like every dispatcher below, this tests Parser before Parser32 and returns -1 when
            // neither is chosen.
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetFilename(FileName);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetFilename(FileName);
            }
            else
                return -1;
        }

        /// <summary>
        /// Context is passed on as a string; no code-page conversion happens here, unlike in
        /// ConvertStringArrayToByteArray.
        /// </summary>
        static public int SetText(string Context)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetText(Context);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetText(Context);
            }
            else
                return -1;
        }

        /// <summary>
        /// Path and Count are forwarded exactly as given; nothing here checks Count against
        /// Path.Length.
        /// </summary>
        static public int SetProjectFiles(string[] Path, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetProjectFiles(Path, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetProjectFiles(Path, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Same shape as SetProjectFiles, for the system path list.
        /// </summary>
        static public int SetSysPath(string[] Path, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetSysPath(Path, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetSysPath(Path, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Same shape as SetProjectFiles, for the user path list.
        /// </summary>
        static public int SetUserPath(string[] Path, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetUserPath(Path, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetUserPath(Path, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Takes a string array under the parameter name Path and forwards it unchanged.
        /// </summary>
        static public int SetPreMarco(string[] Path, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetPreMarco(Path, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetPreMarco(Path, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Byte-buffer form of SetProjectFiles; the buffer and Length reach the helper untouched.
        /// </summary>
        static public int SetProjectFilesFromBuf(byte[] Buffer, int Length)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetProjectFilesFromBuf(Buffer, Length);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetProjectFilesFromBuf(Buffer, Length);
            }
            else
                return -1;
        }

        /// <summary>
        /// Byte-buffer form of SetSysPath.
        /// </summary>
        static public int SetSysPathFromBuf(byte[] Buffer, int Length)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetSysPathFromBuf(Buffer, Length);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetSysPathFromBuf(Buffer, Length);
            }
            else
                return -1;
        }

        /// <summary>
        /// Byte-buffer form of SetUserPath.
        /// </summary>
        static public int SetUserPathFromBuf(byte[] Buffer, int Length)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetUserPathFromBuf(Buffer, Length);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetUserPathFromBuf(Buffer, Length);
            }
            else
                return -1;
        }

        /// <summary>
        /// Byte-buffer form of SetPreMarco.
        /// </summary>
        static public int SetPreMarcoFromBuf(byte[] Buffer, int Length)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetPreMarcoFromBuf(Buffer, Length);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetPreMarcoFromBuf(Buffer, Length);
            }
            else
                return -1;
        }

        /// <summary>
        /// Has no inputs of its own, so whatever it parses comes from state held by the selected
        /// helper.
        /// </summary>
        static public int ParseAll()
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.ParseAll();
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.ParseAll();
            }
            else
                return -1;
        }

        /// <summary>
        /// Count is passed by ref, so the helper writes the number into the caller's variable;
        /// while Type is None, Count keeps the caller's value.
        /// </summary>
        static public int GetFuncCount(string FileName, ref int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetFuncCount(FileName, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetFuncCount(FileName, ref Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Sym is a ref struct, so the helper fills the caller's FuncSym in place.
        /// </summary>
        static public int GetFuncInfo(string FuncName, ref FuncSym Sym)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetFuncInfo(FuncName, ref Sym);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetFuncInfo(FuncName, ref Sym);
            }
            else
                return -1;
        }

        /// <summary>
        /// Arrays are reference types, so entries the helper writes into Sym are visible to the
        /// caller. The In and Out attributes only matter for interop, and this call is plain
        /// managed code.
        /// </summary>
        static public int GetFuncList(string Filename, [In, Out] FuncSym[] Sym, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetFuncList(Filename, Sym, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetFuncList(Filename, Sym, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Buf is the caller's own StringBuilder, handed on directly, so any text the helper writes
        /// ends up there; MarshalAs has no effect on this managed call.
        /// </summary>
        static public int SIDtoString(int SID, [MarshalAs(UnmanagedType.LPStr)]StringBuilder Buf)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SIDtoString(SID, Buf);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SIDtoString(SID, Buf);
            }
            else
                return -1;
        }

        /// <summary>
        /// Takes both a file and a function name, while GetFuncCount takes only a file.
        /// </summary>
        static public int GetParaCount(string Filename, string FuncName, ref int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetParaCount(Filename, FuncName, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetParaCount(Filename, FuncName, ref Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Fills SymInfo records for the named function in the given file.
        /// </summary>
        static public int GetParaList(string Filename, string FuncName, [In, Out] SymInfo[] Sym, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetParaList(Filename, FuncName, Sym, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetParaList(Filename, FuncName, Sym, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// The symbol is identified by name plus a row and column in the file, all forwarded
        /// unchanged.
        /// </summary>
        static public int GetSymRefCount(string Filename, string SymName, int Row, int Col, ref int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetSymRefCount(Filename, SymName, Row, Col, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetSymRefCount(Filename, SymName, Row, Col, ref Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Each reference comes back as a PosInfo, that is a file SID, row and column.
        /// </summary>
        static public int GetSymRefList(string Filename, string SymName, int Row, int Col, [In, Out] PosInfo[] Pos, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetSymRefList(Filename, SymName, Row, Col, Pos, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetSymRefList(Filename, SymName, Row, Col, Pos, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// The array parameter is named Pos, but it holds ErrorInfo records with start and end
        /// positions.
        /// </summary>
        static public int GetErrorList(string Filename, [In, Out] ErrorInfo[] Pos, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetErrorList(Filename, Pos, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetErrorList(Filename, Pos, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Count is written back through ref, as in the other count methods.
        /// </summary>
        static public int GetErrorCount(string Filename, ref int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetErrorCount(Filename, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetErrorCount(Filename, ref Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Both Count and Pos are ref, so a single call can hand back a count and one SymInfo.
        /// </summary>
        static public int GetSymDef(string Filename, string SymName, int Row, int Col, ref int Count, ref SymInfo Pos)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetSymDef(Filename, SymName, Row, Col, ref Count, ref Pos);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetSymDef(Filename, SymName, Row, Col, ref Count, ref Pos);
            }
            else
                return -1;
        }

        /// <summary>
        /// isGlobal is a byte, not a bool, and is passed straight through.
        /// </summary>
        static public int GetVarCount(string Filename, int Row, int Col, ref int Count, byte isGlobal)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetVarCount(Filename, Row, Col, ref Count, isGlobal);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetVarCount(Filename, Row, Col, ref Count, isGlobal);
            }
            else
                return -1;
        }

        /// <summary>
        /// Takes the same row, column and isGlobal arguments as GetVarCount.
        /// </summary>
        static public int GetVarList(string Filename, int Row, int Col, [In, Out] SymInfo[] Sym, int Count, byte isGlobal)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetVarList(Filename, Row, Col, Sym, Count, isGlobal);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetVarList(Filename, Row, Col, Sym, Count, isGlobal);
            }
            else
                return -1;
        }

        // 需要额外添加member的时候，需要传入一个Content的字符串参数，类似于：".",
        static public int GetMemberList(string Context, string Filename, int Row, int Col, [In, Out]  SymInfo[] Sym, ref int Count)
        {
            // Unlike the other list methods, Count is taken by ref here, so the helper can change
            // the caller's count.
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetMemberList(Context, Filename, Row, Col, Sym, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetMemberList(Context, Filename, Row, Col, Sym, ref Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Takes a row and column as well as the file name.
        /// </summary>
        static public int GetIncludedFileCount(string Filename, int Row, int Col, ref int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetIncludedFileCount(Filename, Row, Col, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetIncludedFileCount(Filename, Row, Col, ref Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// The included files are returned as PosInfo entries.
        /// </summary>
        static public int GetIncludedFileList(string Filename, int Row, int Col, [In, Out] PosInfo[] Pos, int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetIncludedFileList(Filename, Row, Col, Pos, Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetIncludedFileList(Filename, Row, Col, Pos, Count);
            }
            else
                return -1;
        }

        /// <summary>
        /// Returns long rather than int; the -1 for None is widened to long.
        /// </summary>
        static public long SetMode(byte shut_down)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetMode(shut_down);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetMode(shut_down);
            }
            else
                return -1;
        }

        /// <summary>
        /// The only void dispatcher; while Type is None it silently does nothing.
        /// </summary>
        static public void Clear()
        {
            if (Type == ParserType.Parser)
            {
                ParserHelper.Clear();
            }
            else if (Type == ParserType.Parser32)
            {
                ParserHelper32.Clear();
            }
        }
    }
}
