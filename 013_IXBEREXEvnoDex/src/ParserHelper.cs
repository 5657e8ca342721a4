/*
 * Connects a Visual Studio language service to one of two parser back ends, and colors source
 * lines for the editor. ParserBase holds one static ParserType and passes each call to
 * ParserHelper or ParserHelper32 according to it. While the type is None, those calls return -1
 * (Clear does nothing), so Type must be set before anything else. ParserBase also packs string
 * lists into a length-prefixed byte buffer and declares fixed-layout structs that the back-end
 * calls fill. EVMERIAScanner implements IScanner: the editor hands it a line through SetSource,
 * then calls ScanTokenAndProvideInfoAboutIt again and again, and each successful call skips
 * whitespace and classifies one token. An int state carries open strings and block comments over
 * to the next line.
 */
namespace IXBEREX.EvnoDex
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Every member is static, so one back end chosen through Type serves all callers at once, and
    /// each forwarding method returns the chosen helper's result unchanged.
    /// </summary>
    public class ParserBase
    {
        /// <summary>
        /// Shared selector read by every forwarding method. Reassigning it only redirects later
        /// calls, and nothing here copies settings already given to the other helper.
        /// </summary>
        public static ParserType Type = ParserType.None;

        /// <summary>
        /// Builds a buffer of a 16-bit string count followed by, for each string, a 16-bit byte
        /// length and the encoded bytes, all little-endian. For example, {"ab"} gives 01 00 02 00
        /// 'a' 'b'.
        /// </summary>
        public static byte[] ConvertStringArrayToByteArray(string[] StringArray)
        {
            // Two placeholder bytes reserve room for the string count, which is only known once
            // the loop has finished.
            byte[] Buffer = new byte[] { (byte)0, (byte)0 };
            foreach (string instr in StringArray)
            {
                // Encodes with code page 936, so the prefix counts bytes rather than characters,
                // and a character outside the ASCII range can take more than one byte.
                byte[] Multibuf = Encoding.GetEncoding(936).GetBytes(instr);
                // Splits the byte length into low and high bytes. For example, 300 bytes gives 300
                // % 256 = 44 (0x2C) and 300 / 256 = 1, written as 2C 01. In the default unchecked
                // context, a length above 65535 keeps only the low eight bits of its high byte.
                byte[] StrLengthBuf = new byte[] { (byte)(Multibuf.Length % 0x100), (byte)(Multibuf.Length / 0x100) };
                // Appends the length prefix, then the string bytes, after everything built so far.
                // ToArray allocates a new array on each pass.
                Buffer = Buffer.Concat(StrLengthBuf.Concat(Multibuf)).ToArray();
            }
            // Overwrites the placeholders with the count. An empty input array returns just {0,
            // 0}, and a null array throws at the foreach before reaching this point.
            Buffer[0] = (byte)(StringArray.Length % 0x100);
            Buffer[1] = (byte)(StringArray.Length / 0x100);
            return Buffer;
        }

        /// <summary>
        /// Shows the pattern that every method below follows: forward to ParserHelper for Parser,
        /// to ParserHelper32 for Parser32, and otherwise return -1 without touching any argument.
        /// </summary>
        public static int SetFilename(string FileName)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.SetFilename(FileName);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.SetFilename(FileName);
            }
            else {
                return -1;
            }
        }

        public static int SetText(string Context)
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
            {
                return -1;
            }
        }

        public static int SetProjectFiles(string[] Path, int Count)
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
            {
                return -1;
            }
        }

        public static int SetSysPath(string[] Path, int Count)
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
            {
                return -1;
            }
        }

        public static int SetUserPath(string[] Path, int Count)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Same forwarding as the three path setters above. The argument named Path is passed on as
        /// the macro list.
        /// </summary>
        public static int SetPreMarco(string[] Path, int Count)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Buffer forms of the four list setters. Buffer and Length go to the helper as given, and
        /// nothing here checks that Length matches Buffer.
        /// </summary>
        public static int SetProjectFilesFromBuf(byte[] Buffer, int Length)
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
            {
                return -1;
            }
        }

        public static int SetSysPathFromBuf(byte[] Buffer, int Length)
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
            {
                return -1;
            }
        }

        public static int SetUserPathFromBuf(byte[] Buffer, int Length)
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
            {
                return -1;
            }
        }

        public static int SetPreMarcoFromBuf(byte[] Buffer, int Length)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Forwards with no arguments, so it works on whatever the earlier setters handed to the
        /// same helper.
        /// </summary>
        public static int ParseAll()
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Count is a ref value for the helper to write. When Type is None, Count keeps whatever
        /// the caller put in and the method returns -1.
        /// </summary>
        public static int GetFuncCount(string FileName, ref int Count)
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
            {
                return -1;
            }
        }

        public static int GetFuncInfo(string FuncName, ref FuncSym Sym)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Sym is marked [In, Out], so entries the helper writes into the caller's array are copied
        /// back. Count travels alongside the array unchanged.
        /// </summary>
        public static int GetFuncList(string Filename, [In, Out] FuncSym[] Sym, int Count)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// The helper writes the name for SID into the caller's StringBuilder, which is marshalled
        /// as an ANSI string pointer, so its capacity limits how much can come back.
        /// </summary>
        public static int SIDtoString(int SID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder Buf)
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
            {
                return -1;
            }
        }

        public static int GetParaCount(string Filename, string FuncName, ref int Count)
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
            {
                return -1;
            }
        }

        public static int GetParaList(string Filename, string FuncName, [In, Out] SymInfo[] Sym, int Count)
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
            {
                return -1;
            }
        }

        public static int GetSymRefCount(string Filename, string SymName, int Row, int Col, ref int Count)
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
            {
                return -1;
            }
        }

        public static int GetSymRefList(string Filename, string SymName, int Row, int Col, [In, Out] PosInfo[] Pos, int Count)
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
            {
                return -1;
            }
        }

        public static int GetErrorList(string Filename, [In, Out] ErrorInfo[] Pos, int Count)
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
            {
                return -1;
            }
        }

        public static int GetErrorCount(string Filename, ref int Count)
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
            {
                return -1;
            }
        }

        public static int GetSymDef(string Filename, string SymName, int Row, int Col, ref int Count, ref SymInfo Pos)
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
            {
                return -1;
            }
        }

        public static int GetVarCount(string Filename, int Row, int Col, ref int Count, byte isGlobal)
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
            {
                return -1;
            }
        }

        public static int GetVarList(string Filename, int Row, int Col, [In, Out] SymInfo[] Sym, int Count, byte isGlobal)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Unlike the other list calls, Count is passed by ref here, so the helper can report a
        /// different count after filling Sym.
        /// </summary>
        public static int GetMemberList(string Context, string Filename, int Row, int Col, [In, Out] SymInfo[] Sym, ref int Count)
        {
            if (Type == ParserType.Parser)
            {
                return ParserHelper.GetMemberList(Context, Filename, Row, Col, Sym, ref Count);
            }
            else if (Type == ParserType.Parser32)
            {
                return ParserHelper32.GetMemberList(Context, Filename, Row, Col, Sym, ref Count);
            }
            else
            {
                return -1;
            }
        }

        public static int GetIncludedFileCount(string Filename, int Row, int Col, ref int Count)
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
            {
                return -1;
            }
        }

        public static int GetIncludedFileList(string Filename, int Row, int Col, [In, Out] PosInfo[] Pos, int Count)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// The only forwarder that returns long. The -1 for None is widened to long.
        /// </summary>
        public static long SetMode(byte shut_down)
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
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns nothing, so a call made while Type is None is silently ignored.
        /// </summary>
        public static void Clear()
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

        /// <summary>
        /// None is the default, zero-valued member, which is why Type starts out unable to reach
        /// either helper.
        /// </summary>
        public enum ParserType
        {
            None,
            Parser,
            Parser32
        }

        /// <summary>
        /// The explicit offsets lay ErrorNo (4 bytes) and two 12-byte PosInfo values end to end, 28
        /// bytes in all, with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct ErrorInfo
        {
            [FieldOffset(0)]
            public int ErrorNo;
            [FieldOffset(4)]
            public ParserBase.PosInfo Start;
            /// <summary>
            /// 0x10 is 16 = 4 + 12, the first byte after Start.
            /// </summary>
            [FieldOffset(0x10)]
            public ParserBase.PosInfo End;
        }

        /// <summary>
        /// Three ints followed by two PosInfo values, 36 bytes in all. Moving any offset changes
        /// the bytes exchanged through the [In, Out] FuncSym arrays.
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
            public ParserBase.PosInfo Start;
            /// <summary>
            /// 0x18 is 24 = 12 + 12, the first byte after Start.
            /// </summary>
            [FieldOffset(0x18)]
            public ParserBase.PosInfo End;
        }

        /// <summary>
        /// Three consecutive ints, 12 bytes. The other structs size their offsets on this width.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PosInfo
        {
            [FieldOffset(0)]
            public int FileSID;
            [FieldOffset(4)]
            public int Row;
            [FieldOffset(8)]
            public int Col;
        }

        /// <summary>
        /// Two ints and then a PosInfo at offset 8, 20 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SymInfo
        {
            [FieldOffset(0)]
            public int NameSID;
            [FieldOffset(4)]
            public int SymType;
            [FieldOffset(8)]
            public ParserBase.PosInfo Pos;
        }
    }

    /// <summary>
    /// Line-by-line colorizer. It reads only the text and offset given to SetSource and keeps no
    /// state between lines apart from the int the caller passes back in.
    /// </summary>
    internal class EVMERIAScanner : Microsoft.VisualStudio.Package.IScanner
    {
        /// <summary>
        /// For storing the current offset within the text being parsed
        /// </summary>
        private int m_offset;

        /// <summary>
        /// For storing the text being parsed
        /// </summary>
        private string m_source;

        /// <summary>
        /// Upper-case letters that may continue a number once it has started with a digit, so hex
        /// literals such as 0x1F stay one token. The comparison upper-cases each character first.
        /// </summary>
        private string[] digitalSet = { "A", "B", "C", "D", "E", "F", "X" };

        /// <summary>
        /// Keeps nothing from the buffer; all text arrives through SetSource.
        /// </summary>
        public EVMERIAScanner(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines buffer)
        {
        }

        /// <summary>
        /// Take begin ,end , state in and output token information.
        /// </summary>
        public bool ScanTokenAndProvideInfoAboutIt(Microsoft.VisualStudio.Package.TokenInfo tokenInfo, ref int state)
        {
            // Any exception, including the NullReferenceException thrown when SetSource was never
            // called, ends scanning of the line with false.
            try
            {
                // Returns false once the offset reaches the end of the line, which tells the
                // caller there are no more tokens.
                if (tokenInfo != null && m_offset < m_source.Length)
                {
                    tokenInfo.Trigger = Microsoft.VisualStudio.Package.TokenTriggers.None;
                    // Skipping whitespace here means GetNextToken and MakeToken always start on a
                    // character that is not whitespace.
                    while (m_offset < m_source.Length && Char.IsWhiteSpace(m_source[m_offset]))
                    {
                        m_offset++;
                    }

                    if (GetNextToken(m_offset, tokenInfo, ref state))
                    {
                        // Moves past the token's last character. When a branch sets EndIndex to
                        // the line length, the offset lands one past the end and the next call
                        // stops at the guard above.
                        m_offset = tokenInfo.EndIndex + 1;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports the message and hands the exception to Configuration before giving up on
                // the line.
                Console.Write(ex.Message);
                Configuration.ExceptionShoot(ex);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Set context which need to break and offset.
        /// </summary>
        public void SetSource(string source, int offset)
        {
            m_offset = offset;
            m_source = source;
        }

        /// <summary>
        /// Counts the backslashes at the end of FrontString and returns true when the count is odd,
        /// meaning the final backslash is not itself escaped.
        /// </summary>
        private bool SingleSlash(String FrontString)
        {
            bool isMatch = false;
            int index = FrontString.Length - 1;
            int SlashCount = 0;

            while (-1 < index && FrontString[index] == '\\')
            {
                SlashCount++;
                index--;
            }
            // For example, a string ending in three backslashes gives 3 % 2 = 1, so true. Two
            // backslashes, or none, gives false.
            isMatch = SlashCount % 2 == 0 ? false : true;
            return isMatch;
        }

        /// <summary>
        /// The numeric values 0, 1 and 2 are what the scanner stores in the caller's int state
        /// between lines.
        /// </summary>
        private enum ParseState
        {
            InText,
            InQuotes,
            InComment
        }

        /// <summary>
        /// Check a token appearing at the specified start position.
        /// </summary>
        private bool GetNextToken(int startIndex, Microsoft.VisualStudio.Package.TokenInfo tokeninfo, ref int state)
        {
            int index = startIndex;
            if (startIndex >= m_source.Length)
            {
                return false;
            }
            // A string was left open on an earlier line. The first branch ends the string token at
            // the first quote in the rest of the line and returns to InText.
            if (state == (int)ParseState.InQuotes)
            {
                if (m_source.Substring(index).Contains("\"") && m_source[m_source.Substring(index).IndexOf("\"")] != '\\')
                {
                    state = (int)ParseState.InText;
                    tokeninfo.EndIndex = index + m_source.Substring(index).IndexOf("\"");
                }
                else if (m_source[m_source.Length - 1].Equals('\\'))
                {
                    // No quote is found, but the line ends in a backslash, so the whole rest of
                    // the line is string and the open string carries over to the next line.
                    state = (int)ParseState.InQuotes;
                    tokeninfo.EndIndex = m_source.Length;
                }
                else
                {
                    // No closing quote and no trailing backslash, so the string is dropped and the
                    // text is tokenized as ordinary code.
                    state = (int)ParseState.InText;
                    return MakeToken(startIndex, m_source, tokeninfo);
                }
                tokeninfo.StartIndex = startIndex;
                tokeninfo.Color = Microsoft.VisualStudio.Package.TokenColor.String;
                tokeninfo.Type = Microsoft.VisualStudio.Package.TokenType.String;
                return true;
            }
            else if (state == (int)ParseState.InComment)
            {
                if (m_source.Substring(index).Contains("*/"))
                {
                    state = (int)ParseState.InText;
                    tokeninfo.EndIndex = index + m_source.Substring(index).IndexOf("*/") + 1;
                }
                else
                {
                    // No closing marker on this line, so the entire line is comment and InComment
                    // passes to the next line.
                    state = (int)ParseState.InComment;
                    tokeninfo.EndIndex = m_source.Length;
                }
                tokeninfo.StartIndex = startIndex;
                tokeninfo.Color = Microsoft.VisualStudio.Package.TokenColor.Comment;
                tokeninfo.Type = Microsoft.VisualStudio.Package.TokenType.Comment;
                return true;
            }
            else if (m_source[startIndex].Equals('"') && !m_source.Substring(startIndex + 1, m_source.Length - startIndex - 1).Contains('"') && m_source[m_source.Length - 1].Equals('\\'))
            {
                // An opening quote with no other quote after it, on a line that ends in a
                // backslash: the string runs to the end of the line and continues on the next.
                tokeninfo.StartIndex = startIndex;
                tokeninfo.EndIndex = m_source.Length;
                tokeninfo.Color = Microsoft.VisualStudio.Package.TokenColor.String;
                tokeninfo.Type = Microsoft.VisualStudio.Package.TokenType.String;
                state = (int)ParseState.InQuotes;
                return true;
            }
            else if (m_source[startIndex].Equals('/') && (startIndex + 1 < m_source.Length) && (m_source[startIndex + 1].Equals('*') || m_source[startIndex + 1].Equals('/')))
            {
                // "//" makes the rest of the line a comment and leaves the state at InText, so the
                // next line starts as plain code.
                if (m_source[startIndex + 1].Equals('/'))
                {
                    state = (int)ParseState.InText;
                    tokeninfo.EndIndex = tokeninfo.EndIndex = m_source.Length;
                }
                else if ((startIndex + 2) < m_source.Length && m_source.Substring(startIndex + 2).Contains("*/"))
                {
                    state = (int)ParseState.InText;
                    tokeninfo.EndIndex = startIndex + 2 + m_source.Substring(startIndex + 2).IndexOf("*/") + 1;
                }
                else
                {
                    state = (int)ParseState.InComment;
                    tokeninfo.EndIndex = m_source.Length;
                }
                tokeninfo.StartIndex = startIndex;
                tokeninfo.Color = Microsoft.VisualStudio.Package.TokenColor.Comment;
                tokeninfo.Type = Microsoft.VisualStudio.Package.TokenType.Comment;
                return true;
            }
            else
            {
                // Plain text. Setting InText here also clears any state left by the branches
                // above.
                state = (int)ParseState.InText;
                return MakeToken(startIndex, m_source, tokeninfo);
            }
        }

        /// <summary>
        /// Check a token appearing at the specified start position.
        /// </summary>
        private bool MakeToken(int startIndex, string source, Microsoft.VisualStudio.Package.TokenInfo tokenInfo)
        {
            // An empty line gives no token, which makes the caller stop scanning that line.
            if (tokenInfo == null || source.Equals(""))
                return false;

            int index = startIndex;
            // FlagPound stays true only when every character from index 0 up to startIndex - 2 is
            // whitespace. For startIndex 0 or 1 the loop does not run, so it stays true.
            bool FlagPound = true;
            for (int i = 0; i < startIndex - 1 && startIndex < m_source.Length; i++)
            {
                if (!Char.IsWhiteSpace(m_source[i]))
                    FlagPound = false;
            }


            // A '#' at the start of the line is read together with the letters after it. It
            // becomes a keyword only if that whole text, '#' included, is in
            // Configuration.Keywords. Otherwise control falls through with index already past the
            // letters.
            if (FlagPound && m_source[startIndex].Equals('#'))
            {
                index = startIndex + 1;
                while (index < m_source.Length && Char.IsLetter(source[index]))
                {
                    index++;
                }

                if (Configuration.Keywords.Contains(m_source.Substring(startIndex, index - startIndex)))
                {
                    tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Keyword;
                    tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Keyword;
                    tokenInfo.StartIndex = startIndex;
                    // For "#include" at index 0, index stops at 8, so EndIndex is 7, the final
                    // 'e'. The conditional keeps EndIndex from going below 0.
                    tokenInfo.EndIndex = (index - 1) > 0 ? (index - 1) : 0;
                    return true;
                }
            }

            // Scans for the closing quote. If none is found on the line, control falls through,
            // and since '"' counts as punctuation it ends up as a one-character delimiter further
            // down.
            if (m_source[startIndex].Equals('"'))
            {
                index = startIndex + 1;
                while (index < m_source.Length)
                {
                    if (m_source[index] == '\\')            // 出现一个转义字符，跳过另外一个字符
                    {
                        index += 2;
                        continue;
                    }
                    if (m_source[index] == '"')             // 引号结束
                    {
                        tokenInfo.StartIndex = startIndex;
                        tokenInfo.EndIndex = index;
                        tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.String;
                        tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.String;
                        return true;
                    }
                    index++;
                }
            }

            // A '<' after "#include" on the line is colored as a string (the header name) rather
            // than as an operator.
            if (m_source[startIndex].Equals('<'))
            {
                if (m_source.Substring(0, startIndex).Contains("#include"))
                {
                    // Takes the text before the first '#' on the line. The include form applies
                    // only when that text is all whitespace, meaning the directive starts the
                    // line.
                    string Formuler = m_source.Substring(0, m_source.IndexOf("#"));
                    bool Match = true;
                    for (int i = 0; i < Formuler.Length; i++)
                    {
                        if (!Char.IsWhiteSpace(Formuler[i]))
                            Match = false;
                    }

                    if (Match)
                    {
                        if (m_source.Substring(startIndex).Contains('>'))
                        {
                            tokenInfo.StartIndex = startIndex;
                            // The token ends at the first '>' after the '<'. Without one, it runs
                            // to the end of the line.
                            tokenInfo.EndIndex = m_source.IndexOf('>', startIndex + 1);
                        }
                        else
                        {
                            tokenInfo.StartIndex = startIndex;
                            tokenInfo.EndIndex = m_source.Length;
                        }
                        tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.String;
                        tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.String;
                        return true;
                    }
                }
            }
            // For "0x1F;" the loop takes '0', 'x', '1' and 'F', stops at ';', and EndIndex points
            // at 'F'. Dots are accepted too, so "1.5" is one token.
            if (Char.IsDigit(source[startIndex]))
            {
                while (index < m_source.Length && (Char.IsDigit(source[index]) || source[index].Equals('.') || (digitalSet.Contains(source[index].ToString().ToUpper()))))
                {
                    index++;
                }
                tokenInfo.StartIndex = startIndex;
                tokenInfo.EndIndex = index - 1;
                tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Number;
                tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Text;
                return true;
            }
            else if (Char.IsLetter(source[startIndex]) || source[startIndex] == '_' || source[startIndex] == '#')
            {
                // Reads letters, digits and underscores, then checks the whole word against
                // Configuration.Keywords.
                while (index < m_source.Length && (Char.IsLetterOrDigit(source[index]) || source[index] == '_'))
                {
                    index++;
                }
                if (Configuration.Keywords.Contains(source.Substring(startIndex, index - startIndex)))
                {
                    tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Keyword;
                    tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Keyword;
                }
                else
                {
                    // A non-keyword followed by '#' is extended over letters, digits and further
                    // '#' characters, so "a#b" forms one identifier.
                    if (index < m_source.Length && source[index].Equals('#'))
                    {
                        while (index < m_source.Length && (Char.IsLetterOrDigit(source[index]) || source[index].Equals('#')))
                        {
                            index++;
                        }
                    }
                    tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Identifier;
                    tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Identifier;
                }
                tokenInfo.StartIndex = startIndex;
                tokenInfo.EndIndex = index - 1;
                return true;
            }
            else if (Char.IsSymbol(source[startIndex]))
            {
                // Characters in the Unicode symbol categories, such as '+', '=' or a '<' that is
                // not an include, each become a one-character operator.
                tokenInfo.StartIndex = startIndex;
                tokenInfo.EndIndex = startIndex;
                tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Identifier;
                tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Operator;
                return true;
            }
            else if ("})]".Contains(source[startIndex]))
            {
                // Closing brackets are caught here before the punctuation branch, and they ask the
                // editor to match braces.
                tokenInfo.StartIndex = startIndex;
                tokenInfo.EndIndex = startIndex;
                tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Identifier;
                tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Operator;
                tokenInfo.Trigger = Microsoft.VisualStudio.Package.TokenTriggers.MatchBraces;
                return true;
            }
            else if (source[startIndex] == '{')
            {
                tokenInfo.StartIndex = startIndex;
                tokenInfo.EndIndex = startIndex;
                tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Identifier;
                // The opening brace takes its token type from Configuration.left_brace rather than
                // a fixed TokenType.
                tokenInfo.Type = Configuration.left_brace;
                tokenInfo.Trigger = Microsoft.VisualStudio.Package.TokenTriggers.MatchBraces;
                return true;
            }
            else if (source[startIndex].Equals('.') || ((startIndex + 1 < source.Length) && source[startIndex].Equals('-') && source[startIndex + 1].Equals('>')))
            {
                // A '.' is one character and "->" is two. Both ask the editor for member
                // completion. A lone '-' is handled by the punctuation branch instead.
                tokenInfo.StartIndex = startIndex;
                if (source[startIndex].Equals('-'))
                    tokenInfo.EndIndex = tokenInfo.StartIndex + 1;
                else
                    tokenInfo.EndIndex = tokenInfo.StartIndex;
                tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Identifier;
                tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Operator;
                tokenInfo.Trigger = Microsoft.VisualStudio.Package.TokenTriggers.MemberSelect;
                return true;
            }
            else if (Char.IsPunctuation(source[startIndex]))
            {
                // The remaining punctuation, such as ';', '(' or '[', becomes a one-character
                // delimiter.
                tokenInfo.Color = Microsoft.VisualStudio.Package.TokenColor.Identifier;
                tokenInfo.StartIndex = startIndex;
                tokenInfo.EndIndex = startIndex;
                tokenInfo.Type = Microsoft.VisualStudio.Package.TokenType.Delimiter;

                if (source[startIndex].Equals('('))
                {
                    // Added with OR to the trigger that ScanTokenAndProvideInfoAboutIt reset to
                    // None, so parameter help opens at '('.
                    tokenInfo.Trigger |= Microsoft.VisualStudio.Package.TokenTriggers.ParameterStart;
                }
                else if (source[startIndex].Equals(','))
                {
                    // Assigned rather than ORed, so a comma carries only the next-parameter
                    // trigger.
                    tokenInfo.Trigger = Microsoft.VisualStudio.Package.TokenTriggers.ParameterNext;
                }
                else if (source[startIndex].Equals(')'))
                {
                    tokenInfo.Trigger |= Microsoft.VisualStudio.Package.TokenTriggers.ParameterEnd;
                }
                return true;
            }
            else
            {
                // Any other character gives no token, and ScanTokenAndProvideInfoAboutIt then
                // returns false for the rest of the line.
                return false;
            }
        }
    }
}
