/*
 * Loads a binary debug-information file into linked tables of type descriptions, sections, line
 * records, symbols and scope blocks (buckets), then answers a debugger's queries against them: PC
 * to source line and back, function and scope lookup, and reading or writing variables named by
 * expressions such as a.b[2] or p.*. StoreMetadata must run before ParseDebugInfo, because it
 * supplies the file path and pointer width. SetDebugger must be called before any value is read or
 * written, since every value comes live from target memory through that controller. Parsing runs
 * in a fixed order: string table, types, sections with their symbols and lines, line address
 * ranges, buckets, then pointer fix-up and derived tables. Expression handling splits the text
 * into names, resolves the first name through the innermost bucket at the PC or the assembly
 * symbol tables, reads its bytes, then walks members, indexes and pointer targets before
 * formatting or writing the final value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

using WeldeLia;
using System.Windows.Forms;

namespace draleLia.iDebugger
{
    class DebugInfo
    {
        /// <summary>
        /// Whole debug file read into memory by ParseDebugInfo; the Read* helpers consume it
        /// sequentially from buffer_index, and Clear sets it back to null.
        /// </summary>
        protected byte[] debug_info_buffer;
        /// <summary>
        /// Objects in the order they appear in the file; the ptr_to_* maps below index the same
        /// objects by the pointer value each record carries.
        /// </summary>
        protected List<Section> sections;
        protected List<Bucket> buckets;
        protected List<Symbol> symbols;
        protected List<TypeSymbol> types;
        protected List<LineNumber> line_numbers;
        /// <summary>
        /// Maps the raw pointer values stored in the file to the parsed objects, so that cross
        /// references read as plain numbers can be turned into object links once every record
        /// exists (see UpdatePointerObject and ReadBuckets).
        /// </summary>
        protected Dictionary<uint, TypeSymbol> ptr_to_type_symbol;
        protected Dictionary<uint, Symbol> ptr_to_symbol;
        protected Dictionary<uint, Bucket> ptr_to_bucket;
        protected Dictionary<uint, Section> ptr_to_section;
        protected Dictionary<uint, LineNumber> ptr_to_line_number;
        /// <summary>
        /// Keyed by offset into the file's string area; every name field in the records is stored
        /// as one of these offsets and looked up here, so a missing key throws during parsing.
        /// </summary>
        protected Dictionary<Int32, string> string_table;
        /// <summary>
        /// Key is an inclusive (start, end) address range; GetLineNumberByPC scans the keys
        /// linearly, so overlapping ranges resolve to whichever key enumeration meets first.
        /// </summary>
        protected Dictionary<Tuple<int, int>, LineNumber> pc_to_line_number;
        /// <summary>
        /// Outer key is the upper-cased full path of the source file, inner key the source line;
        /// when one line has several records, ReadLineNumber keeps the one with the lowest start
        /// address.
        /// </summary>
        protected Dictionary<string, Dictionary<int, LineNumber>> file_line_to_line_number;
        protected Dictionary<LineNumber, Section> line_number_to_section;
        protected Dictionary<LineNumber, Bucket> line_number_to_bucket;
        /// <summary>
        /// Filled by ReadBuckets for non-empty function names; a later bucket with the same name
        /// replaces an earlier one, and lookups are case-sensitive.
        /// </summary>
        protected Dictionary<string, Bucket> function_to_bucket;
        /// <summary>
        /// Set to the bucket whose function name equals MAIN ignoring case; GetMainAddress and
        /// UpdateLineNumberForStartup depend on it.
        /// </summary>
        protected Bucket main_bucket;
        protected Section startup_section;
        /// <summary>
        /// Symbols that have no owning bucket, grouped by the upper-cased text after a leading '$',
        /// or under "#GLOBAL#" when the name has no leading '$' (see UpdateAsmSymbol).
        /// </summary>
        protected Dictionary<string, List<Symbol>> asm_symbols;
        /// <summary>
        /// File-name mapping loaded from the .asm.rela file next to the debug file; GetAsmSymbol
        /// uses it to redirect a line record's file name before matching assembly symbols.
        /// </summary>
        protected Dictionary<string, string> asm_rela;

        public int FileType
        {
            // ParseDebugBuffer overwrites this from the file header, so a value set before parsing
            // does not survive it.
            get { return file_type; }
            set { file_type = value; }
        }

        /// <summary>
        /// 保存调试器，以获取实时值
        /// </summary>
        protected DebugProcessControl my_debugger_manager = null;
        /// <summary>
        /// 调试信息文件路径
        /// </summary>
        protected string debug_file = "";
        /// <summary>
        /// 代码文件类型
        /// </summary>
        protected int file_type = Debug_Constant.S_OldCType;
        /// <summary>
        /// 文件版本
        /// </summary>
        protected int file_version = 0;
        /// <summary>
        /// 指针长度
        /// </summary>
        protected int ptr_width = Debug_Constant.MEMMODEL16BIT;
        /// <summary>
        /// 正在解析的当前文件下标
        /// </summary>
        protected int buffer_index = 0;
        /// <summary>
        /// 有效标记数组
        /// </summary>
        protected char[] token_flags = new char[] { '.', '[', ']' };
        /// <summary>
        /// 判断是否是索引项
        /// </summary>
        protected Regex index_regex = new Regex("^[0-9]{1,5}$");
        /// <summary>
        /// 调试输出的数据格式
        /// </summary>
        protected VarFormat var_format = VarFormat.natural;

        /// <summary>
        /// 构造
        /// </summary>
        public DebugInfo()
        {
        }

        /// <summary>
        /// 初始化DebugInfo的调试器
        /// </summary>
        /// <param name="debugger">调试器</param>
        public void SetDebugger(DebugProcessControl debugger)
        {
            // Must be set before any value is read or written: GetSymbolValue, pointer
            // dereferences in GetFinalTypeInfo and SetSymbolValueByTypeAndAddress all call through
            // this controller.
            this.my_debugger_manager = debugger;
        }

        /// <summary>
        /// 获取入口地址
        /// </summary>
        /// <returns>入口地址</returns>
        public int GetMainAddress()
        {
            // Returns 0 when no bucket named main was read; otherwise returns the start address of
            // the section recorded for main's bucket.
            if (main_bucket != null)
            {
                return main_bucket.Section.Address;
            }
            return 0;
        }

        /// <summary>
        /// 保存MetaData信息
        /// </summary>
        /// <param name="metadata">MetaData</param>
        public void StoreMetadata(Metadata metadata)
        {
            object val;

            // Both values are cast or converted directly, so the metadata must hold an int under
            // PtrLength and a non-null value under IDBFile; this must run before ParseDebugInfo,
            // which opens debug_file.
            metadata.GetMetadata("PtrLength", out val);
            // The pointer width doubles as the byte size of pointer values in GetComplextTypeSize
            // and decides whether pointers get children in GenerateSymbolInfoChildren.
            this.ptr_width = (int)val;

            metadata.GetMetadata("IDBFile", out val);
            this.debug_file = val.ToString();
        }

        /// <summary>
        /// 根据文件名及行号获得行信息
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <param name="line">行号</param>
        /// <param name="line_number">得到的行信息</param>
        /// <returns>状态码</returns>
        public int GetLineNumberByFileAndLine(string filename, int line, out LineNumber line_number)
        {
            // Only upper-cased here, unlike GetPCByFileAndLine; the table keys hold full paths, so
            // the caller must pass an already-resolved full path for a match.
            filename = filename.ToUpper();
            if ( file_line_to_line_number.ContainsKey(filename))
            {
                if (file_line_to_line_number[filename].ContainsKey(line))
                {
                    // The record returned is the one kept for that line by ReadLineNumber, that
                    // is, the lowest starting address among duplicates.
                    line_number = file_line_to_line_number[filename][line];
                    return Debug_Constant.S_OK;
                }
            }
            line_number = null;
            return -1;
        }

        /// <summary>
        /// 根据文件名及行号获得PC值
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <param name="line">行号</param>
        /// <param name="pc">得到的PC值</param>
        /// <returns>状态码</returns>
        public int GetPCByFileAndLine(string filename, int line, out int pc)
        {
            // Normalised exactly as ReadLineNumber built the keys, so relative names are resolved
            // against the process's current directory.
            filename = Path.GetFullPath(filename).ToUpper();
            if (file_line_to_line_number.ContainsKey(filename))
            {
                if (file_line_to_line_number[filename].ContainsKey(line))
                {
                    // StartAddress reflects the adjustments made by UpdateLineNumberAddress,
                    // because the table holds the same objects that were later updated in place.
                    pc = file_line_to_line_number[filename][line].StartAddress;
                    return Debug_Constant.S_OK;
                }
            }
            pc = 0;
            return -1;
        }

        /// <summary>
        /// 根据PC值获得行信息
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="line_number">得到的行信息</param>
        /// <returns>状态码</returns>
        public int GetLineNumberByPC(int pc, out LineNumber line_number)
        {
            // Linear scan over inclusive ranges: with a key (0x100, 0x10F), a PC of 0x10F still
            // matches but 0x110 does not; the first matching key wins.
            foreach (Tuple<int, int> key in pc_to_line_number.Keys)
            {
                if (pc >= key.Item1 && pc <= key.Item2)
                {
                    line_number = pc_to_line_number[key];
                    return Debug_Constant.S_OK;
                }
            }
            line_number = null;
            return -1;
        }

        /// <summary>
        /// 根据函数名称获得行信息
        /// </summary>
        /// <param name="function">函数名称</param>
        /// <param name="line_number">得到的行信息</param>
        /// <returns>状态码</returns>
        public virtual int GetLineNumberByFunctionName(string function, out LineNumber line_number)
        {
            Bucket target_bucket;
            // Fails when the name is not in function_to_bucket; the comparison is case-sensitive.
            int ret = GetBucketByFunctionName(function, out target_bucket);
            if (ret != Debug_Constant.S_OK)
            {
                line_number = null;
                return -1;
            }

            // Section line records are sorted by address in UpdateSectionLineNumbers, so element 0
            // is the lowest-address line of the function's section; an empty list would throw
            // here.
            line_number = target_bucket.Section.LineNumbers[0];
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 根据行信息获取函数名称
        /// </summary>
        /// <param name="line_number">行信息</param>
        /// <param name="function">得到的函数名称</param>
        /// <returns>状态码</returns>
        public virtual int GetFunctionNameByLineNumber(LineNumber line_number, out string function)
        {
            // Assembly files carry no function names, so the line's start address is returned
            // instead as hexadecimal text, padded by Utils.FixHexString to eight digits.
            if (file_type == Debug_Constant.S_ASMType)
            {
                function = Utils.FixHexString(Convert.ToString(line_number.StartAddress, 16), 8);
                return Debug_Constant.S_OK;
            }

            int ret;
            Section target_section;
            ret = GetSectionByLineNumber(line_number, out target_section);
            if (ret != Debug_Constant.S_OK)
            {
                function = "";
                return -1;
            }

            // A section with no bucket falls back to its own name, with one trailing '#' removed,
            // so "isr#" yields "isr".
            if (target_section.Bucket == null)
            {
                if (target_section.Name.EndsWith("#"))
                {
                    function = target_section.Name.Substring(0, target_section.Name.Length - 1);
                }
                else
                {
                    function = target_section.Name;
                }
                return Debug_Constant.S_OK;
            }

            // After UpdateBucketFunctions, nested blocks carry the name of their enclosing
            // function, so a line inside an inner block still reports that function.
            function = target_section.Bucket.Function;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 根据PC值获取段
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="target">得到的段信息</param>
        /// <returns>状态码</returns>
        public int GetSectionByPC(int pc, out Section target)
        {
            foreach (Section section in sections)
            {
                // Sections of size zero are skipped; the end bound uses Size / 2, the same halving
                // used when line ranges are built, so a section at 0x100 of size 0x20 covers 0x100
                // up to 0x10F.
                if (section.Size > 0)
                {
                    if (pc >= section.Address && pc < section.Address + section.Size / 2)
                    {
                        target = section;
                        return Debug_Constant.S_OK;
                    }
                }
            }

            target = null;
            return -1;
        }

        /// <summary>
        /// 根据行信息获取段
        /// </summary>
        /// <param name="line_number">行信息</param>
        /// <param name="seciton">得到的段信息</param>
        /// <returns>状态码</returns>
        public int GetSectionByLineNumber(LineNumber line_number, out Section seciton)
        {
            // Filled while reading sections, plus the synthetic startup line added by
            // UpdateLineNumberForStartup.
            if (line_number_to_section.ContainsKey(line_number))
            {
                seciton = line_number_to_section[line_number];
                return Debug_Constant.S_OK;
            }
            seciton = null;
            return -1;
        }

        /// <summary>
        /// 根据行信息获取块
        /// </summary>
        /// <param name="line_number">行信息</param>
        /// <param name="bucket">得到的块信息</param>
        /// <returns>状态码</returns>
        public int GetBucketByLineNumber(LineNumber line_number, out Bucket bucket)
        {
            // Filled from each bucket's line list in ReadBuckets; when several buckets list the
            // same line, the last one read wins.
            if (line_number_to_bucket.ContainsKey(line_number))
            {
                bucket = line_number_to_bucket[line_number];
                return Debug_Constant.S_OK;
            }
            bucket = null;
            return -1;
        }

        /// <summary>
        /// 根据函数名称获取块
        /// </summary>
        /// <param name="function">函数名称</param>
        /// <param name="bucket">得到的块信息</param>
        /// <returns>状态码</returns>
        public int GetBucketByFunctionName(string function, out Bucket bucket)
        {
            // Exact, case-sensitive match on the function name stored in the bucket record.
            if (function_to_bucket.ContainsKey(function))
            {
                bucket = function_to_bucket[function];
                return Debug_Constant.S_OK;
            }
            bucket = null;
            return -1;
        }

        /// <summary>
        /// 根据表达式设置值
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="expression">表达式</param>
        /// <param name="value">设置的值</param>
        /// <returns>状态码</returns>
        public int SetInfoByExpression(int pc, string expression, string value)
        {
            // Surrounding blanks are ignored and an empty expression fails with -1 before any
            // parsing.
            expression = expression.Trim();
            if (expression == "") { return -1; }

            int ret;
            List<string> token_list;

            //解析表达式获得搜索的Token列表
            ret = ParseExpression(expression, out token_list);
            if (ret != Debug_Constant.S_OK) { return ret; }

            Symbol target;
            // For C file types the root is looked up in the innermost bucket at the PC and its
            // ancestors; if there is no bucket there, or the name is not found in the chain, the
            // lookup falls back to the assembly symbols of the source file at the PC.
            if (file_type == Debug_Constant.S_OldCType || file_type == Debug_Constant.S_CType || file_type == Debug_Constant.S_CConstPtrType)
            {
                Bucket bottom_bucket;
                ret = GetBottomBucketByPC(pc, out bottom_bucket);
                if (ret != Debug_Constant.S_OK)
                {
                    LineNumber line_number;
                    ret = GetLineNumberByPC(pc, out line_number);
                    if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_InvalidSymbol; }

                    ret = GetAsmSymbol(token_list[0], line_number.Filename, out target);
                    if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_InvalidSymbol; }
                }
                else
                {
                    ret = GetSymbolByNameAndBucket(token_list[0], bottom_bucket, out target);
                    if (ret != Debug_Constant.S_OK)
                    {
                        LineNumber line_number;
                        ret = GetLineNumberByPC(pc, out line_number);
                        if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_InvalidSymbol; }

                        ret = GetAsmSymbol(token_list[0], line_number.Filename, out target);
                        if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_InvalidSymbol; }
                    }
                }
            }
            else
            {
                // Non-C file types have no scope tree, so only assembly symbols of the current
                // line's file are searched.
                LineNumber line_number;
                ret = GetLineNumberByPC(pc, out line_number);
                if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_InvalidSymbol; }

                ret = GetAsmSymbol(token_list[0], line_number.Filename, out target);
                if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_InvalidSymbol; }
            }

            byte[] byte_value;
            // Reads the entire root symbol from target memory; the member or element being written
            // is carved out of these bytes, and for bit fields the surrounding bits come from here
            // too.
            ret = GetSymbolValue(target, out byte_value);
            if (ret != Debug_Constant.S_OK) { return ret; }

            return SetFinalSymbolValue(expression, token_list, target, byte_value, value);
        }

        /// <summary>
        /// 根据表达式得到数据信息
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="expression">表达式</param>
        /// <param name="symbol_info">得到的数据信息</param>
        /// <returns>状态码</returns>
        public virtual int GetInfoByExpression(int pc, string expression, out SymbolInfo symbol_info)
        {
            // Mirrors SetInfoByExpression step for step, including the same fallback from bucket
            // scope to assembly symbols, but ends by building a display record instead of writing
            // memory.
            expression = expression.Trim();
            if (expression == "") { symbol_info = null; return -1; }

            int ret;
            List<string> token_list;
            //解析表达式获得搜索的Token列表
            ret = ParseExpression(expression, out token_list);
            if (ret != Debug_Constant.S_OK) { symbol_info = null; return ret; }

            Symbol target;
            if (file_type == Debug_Constant.S_OldCType || file_type == Debug_Constant.S_CType || file_type == Debug_Constant.S_CConstPtrType)
            {
                Bucket bottom_bucket;
                ret = GetBottomBucketByPC(pc, out bottom_bucket);
                if (ret != Debug_Constant.S_OK)
                {
                    LineNumber line_number;
                    ret = GetLineNumberByPC(pc, out line_number);
                    if (ret != Debug_Constant.S_OK) { symbol_info = null; return Debug_Constant.S_InvalidSymbol; }

                    ret = GetAsmSymbol(token_list[0], line_number.Filename, out target);
                    if (ret != Debug_Constant.S_OK) { symbol_info = null; return Debug_Constant.S_InvalidSymbol; }
                }
                else
                {
                    ret = GetSymbolByNameAndBucket(token_list[0], bottom_bucket, out target);
                    if (ret != Debug_Constant.S_OK)
                    {
                        LineNumber line_number;
                        ret = GetLineNumberByPC(pc, out line_number);
                        if (ret != Debug_Constant.S_OK) { symbol_info = null; return Debug_Constant.S_InvalidSymbol; }

                        ret = GetAsmSymbol(token_list[0], line_number.Filename, out target);
                        if (ret != Debug_Constant.S_OK) { symbol_info = null; return Debug_Constant.S_InvalidSymbol; }
                    }
                }
            }
            else
            {
                LineNumber line_number;
                ret = GetLineNumberByPC(pc, out line_number);
                if (ret != Debug_Constant.S_OK) { symbol_info = null; return Debug_Constant.S_InvalidSymbol; }

                ret = GetAsmSymbol(token_list[0], line_number.Filename, out target);
                if (ret != Debug_Constant.S_OK) { symbol_info = null; return Debug_Constant.S_InvalidSymbol; }
            }

            byte[] byte_value;
            ret = GetSymbolValue(target, out byte_value);
            // A failed memory read or an unsized type returns that status with a null result.
            if (ret != Debug_Constant.S_OK) { symbol_info = null; return ret; }

            return GetFinalSymbolInfo(expression, token_list, target, byte_value, out symbol_info);
        }

        /// <summary>
        /// 得到在此PC值处可见的域变量
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="symbols">得到的变量列表</param>
        /// <returns>状态码</returns>
        public virtual int GetLocalSymbols(int pc, out List<SymbolInfo> symbols)
        {
            // Always returns S_OK; a PC outside any bucket, or a non-C file type, simply yields an
            // empty list.
            symbols = new List<SymbolInfo>();
            if (file_type == Debug_Constant.S_OldCType || file_type == Debug_Constant.S_CType || file_type == Debug_Constant.S_CConstPtrType)
            {
                int ret;
                Bucket bottom_bucket;
                ret = GetBottomBucketByPC(pc, out bottom_bucket);
                if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_OK; }

                // Walks outward from the innermost block and stops at the first FILE or MODULE
                // bucket, so only block- and function-level variables are collected; names
                // shadowed in outer blocks are listed as well.
                while (bottom_bucket != null && bottom_bucket.ID != Debug_Constant.BUCKET_TYPE_FILE
                    && bottom_bucket.ID != Debug_Constant.BUCKET_TYPE_MODULE)
                {
                    foreach (Symbol symbol in bottom_bucket.Symbols)
                    {
                        // Reduces decorated names containing '$' to the plain name, which also
                        // serves as the one-token expression for GetFinalSymbolInfo.
                        string short_name = GetSymbolShortName(symbol.Fullname);
                        SymbolInfo symbol_info = new SymbolInfo();
                        symbol_info.FullName = short_name;
                        symbol_info.Name = short_name;

                        byte[] byte_value;
                        ret = GetSymbolValue(symbol, out byte_value);
                        // Symbols whose type cannot be sized or whose memory cannot be read are
                        // skipped silently rather than failing the whole list.
                        if (ret != Debug_Constant.S_OK) { continue; }

                        // A single-token list means no member walk: the record describes the
                        // symbol itself, and it replaces the placeholder record built just above.
                        ret = GetFinalSymbolInfo(short_name, new List<string> { short_name }, symbol, byte_value, out symbol_info);
                        if (ret != Debug_Constant.S_OK) { continue; }
                        // GetSymbolValue stored the byte size in symbol.Size, so RealType here
                        // holds the size in bytes as text.
                        symbol_info.RealType = symbol.Size.ToString();
                        symbols.Add(symbol_info);
                    }
                    bottom_bucket = bottom_bucket.Parent;
                }
            }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 得到在此PC值处可见的全局变量
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="symbols">得到的变量列表</param>
        /// <returns>状态码</returns>
        public virtual int GetGlobalSymbols(int pc, out List<SymbolInfo> symbols)
        {
            symbols = new List<SymbolInfo>();
            if (file_type == Debug_Constant.S_OldCType || file_type == Debug_Constant.S_CType || file_type == Debug_Constant.S_CConstPtrType)
            {
                int ret;
                Bucket bottom_bucket;
                ret = GetBottomBucketByPC(pc, out bottom_bucket);
                if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_OK; }

                // Unlike the local walk, this goes up the whole ancestor chain and gathers symbols
                // only from MODULE buckets.
                while (bottom_bucket != null)
                {
                    if (bottom_bucket.ID == Debug_Constant.BUCKET_TYPE_MODULE)
                    {
                        foreach (Symbol symbol in bottom_bucket.Symbols)
                        {
                            string short_name = GetSymbolShortName(symbol.Fullname);
                            // These two names are excluded from the global list.
                            if (short_name == "__MULA__" || short_name == "__MULB__")
                            {
                                continue;
                            }
                            SymbolInfo symbol_info = new SymbolInfo();
                            symbol_info.FullName = short_name;
                            symbol_info.Name = short_name;

                            byte[] byte_value;
                            ret = GetSymbolValue(symbol, out byte_value);
                            if (ret != Debug_Constant.S_OK) { continue; }

                            ret = GetFinalSymbolInfo(short_name, new List<string> { short_name }, symbol, byte_value, out symbol_info);
                            if (ret != Debug_Constant.S_OK) { continue; }

                            symbols.Add(symbol_info);
                        }
                    }

                    bottom_bucket = bottom_bucket.Parent;
                }
            }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 得到在此PC值处静态全局变量
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="symbols">得到的变量列表</param>
        /// <returns>状态码</returns>
        public virtual int GetGlobalStaticSymbols(int pc, out List<SymbolInfo> symbols)
        {
            symbols = new List<SymbolInfo>();
            if (file_type == Debug_Constant.S_OldCType || file_type == Debug_Constant.S_CType || file_type == Debug_Constant.S_CConstPtrType)
            {
                int ret;
                Bucket bottom_bucket;
                ret = GetBottomBucketByPC(pc, out bottom_bucket);
                if (ret != Debug_Constant.S_OK) { return Debug_Constant.S_OK; }

                // Same ancestor walk as GetGlobalSymbols, but collecting only FILE buckets, which
                // hold file-scope statics.
                while (bottom_bucket != null)
                {
                    if (bottom_bucket.ID == Debug_Constant.BUCKET_TYPE_FILE)
                    {
                        foreach (Symbol symbol in bottom_bucket.Symbols)
                        {
                            string short_name = GetSymbolShortName(symbol.Fullname);
                            SymbolInfo symbol_info = new SymbolInfo();
                            symbol_info.FullName = short_name;
                            symbol_info.Name = short_name;

                            byte[] byte_value;
                            ret = GetSymbolValue(symbol, out byte_value);
                            if (ret != Debug_Constant.S_OK) { continue; }

                            ret = GetFinalSymbolInfo(short_name, new List<string> { short_name }, symbol, byte_value, out symbol_info);
                            if (ret != Debug_Constant.S_OK) { continue; }
                            symbols.Add(symbol_info);
                        }
                    }

                    bottom_bucket = bottom_bucket.Parent;
                }
            }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 得到考虑函数执行情况下的C级单步运行的最后一个PC值
        /// </summary>
        /// <param name="current_pc">起始PC值</param>
        /// <param name="start_pc">得到的开始PC值</param>
        /// <param name="end_pc">得到的结束PC值</param>
        /// <returns>状态码</returns>
        public int GetCStepRange(int current_pc, out int start_pc, out int end_pc)
        {
            LineNumber line_number;
            int ret;

            // The step range is the inclusive address range of the line record containing the PC,
            // as computed by UpdateLineNumberAddress; a PC with no line gives zeros and the
            // failure status.
            ret = GetLineNumberByPC(current_pc, out line_number);
            if (ret != Debug_Constant.S_OK) { start_pc = 0; end_pc = 0;return ret; }

            start_pc = line_number.StartAddress;
            end_pc = line_number.EndAddress;

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 解析调试信息文件
        /// </summary>
        /// <returns>状态码</returns>
        public int ParseDebugInfo()
        {
            try
            {
                // Tables are reset first, so a failed or partial parse never leaves records from
                // an earlier file mixed with new ones.
                Clear();
                // debug_file comes from StoreMetadata; an empty or missing path returns
                // S_FileNotExist.
                if (!System.IO.File.Exists(debug_file))
                {
                    return Debug_Constant.S_FileNotExist;
                } 

                FileStream debug_stream = new FileStream(debug_file, FileMode.Open);
                debug_info_buffer = new byte[debug_stream.Length];
                // The whole file is read in one call into a buffer sized to the stream length.
                int buffer_length = debug_stream.Read(debug_info_buffer, 0, (Int32)debug_stream.Length);
                debug_stream.Close();


                // Files shorter than seven 32-bit values (28 bytes) are rejected before any header
                // field is read.
                if (buffer_length < sizeof(Int32) * 7)
                {
                    return Debug_Constant.S_FileFormatError;
                }

                return ParseDebugBuffer();
            }
            catch ( Exception e)
            {
                MessageBox.Show(e.Message);
                return -1;
            }
        }
        /// <summary>
        /// 清除缓存
        /// </summary>
        public void Clear()
        {
            // Every table is replaced with a new empty one; this must run before parsing because
            // the readers use Add, which throws on keys already present.
            debug_info_buffer = null;

            sections = new List<Section>();
            buckets = new List<Bucket>();
            symbols = new List<Symbol>();
            types = new List<TypeSymbol>();
            line_numbers = new List<LineNumber>();

            ptr_to_type_symbol = new Dictionary<uint, TypeSymbol>();
            ptr_to_symbol = new Dictionary<uint, Symbol>();
            ptr_to_bucket = new Dictionary<uint, Bucket>();
            ptr_to_section = new Dictionary<uint, Section>();
            ptr_to_line_number = new Dictionary<uint, LineNumber>();

            string_table = new Dictionary<Int32, string>();

            pc_to_line_number = new Dictionary<Tuple<int, int>, LineNumber>();
            file_line_to_line_number = new Dictionary<string, Dictionary<int, LineNumber>>();

            line_number_to_section = new Dictionary<LineNumber, Section>();
            line_number_to_bucket = new Dictionary<LineNumber, Bucket>();
            function_to_bucket = new Dictionary<string, Bucket>();

            asm_symbols = new Dictionary<string, List<Symbol>>();
            main_bucket = null;
            startup_section = null;

            asm_rela = new Dictionary<string, string>();
        }

        /// <summary>
        /// 设置最终的数据值
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <param name="token_list">Token列表</param>
        /// <param name="root">根符号</param>
        /// <param name="byte_value">根符号值</param>
        /// <param name="value">目标设置值</param>
        /// <returns>状态码</returns>
        private int SetFinalSymbolValue(string expression, List<string> token_list, Symbol root, byte[] byte_value, string value)
        {
            // Token 0 already identified the root symbol, so the walk starts at token 1;
            // final_address starts at the root's address and is moved by member offsets, element
            // offsets and pointer targets.
            int token_index = 1;
            byte[] child_value;
            int final_address = root.Value;
            bool parent_is_array = false;
            bool parent_is_const_ptr = false;

            TypeSymbol child_type;
            int ret = GetFinalTypeInfo(token_list, root.Complex_type, ref token_index, byte_value, 
                                       out child_type, out child_value, ref final_address, 
                                       ref parent_is_array, ref parent_is_const_ptr);
            if (ret != Debug_Constant.S_OK) { return ret; }
            // Values reached through a const pointer (ST_Pointer2) cannot be written; the flag
            // reflects the last pointer dereferenced along the path.
            if (parent_is_const_ptr == true) { return Debug_Constant.S_MotifyNotSupport; }

            return SetSymbolValueByTypeAndAddress(child_type, child_value, final_address, value);
        }

        /// <summary>
        /// 根据数据结构及展开数值设置到调试器
        /// </summary>
        /// <param name="type">数据结构</param>
        /// <param name="byte_value">展开数值</param>
        /// <param name="address">地址</param>
        /// <param name="value">目标值</param>
        /// <returns>状态码</returns>
        private int SetSymbolValueByTypeAndAddress(TypeSymbol type, byte[] byte_value, int address, string value)
        {
            // A "0X" prefix in any case selects raw hexadecimal input; otherwise the text is
            // parsed as a decimal number in the type's range.
            if (value.ToUpper().StartsWith("0X"))
            {
                // The low four bits of Type hold the base kind; bits 4 to 11 carry array or
                // bit-field data, so they are masked off here.
                switch (type.Type & 0xF)
                {
                    case Debug_Constant.ST_AsmLabel:
                    case Debug_Constant.ST_Char:
                    case Debug_Constant.ST_Enum:
                    case Debug_Constant.ST_UChar:
                        {
                            // For most scalar kinds the count passed to Utils.IsValidHex matches
                            // the byte size GetComplextTypeSize gives that kind.
                            if (!Utils.IsValidHex(value, 1)) { return Debug_Constant.S_InvalidValue; }
                            // One-byte kinds change byte_value in place; wider kinds below replace
                            // byte_value with a new array from BitConverter in host byte order.
                            byte_value[0] = Convert.ToByte(value, 16);
                            break;
                        }

                    case Debug_Constant.ST_Int:
                    case Debug_Constant.ST_UInt:
                        {
                            if (!Utils.IsValidHex(value, 2)) { return Debug_Constant.S_InvalidValue; }
                            UInt16 uint16_val = Convert.ToUInt16(value, 16);
                            byte_value = BitConverter.GetBytes(uint16_val);
                            break;
                        }

                    case Debug_Constant.ST_Pointer:
                        {
                            if (ptr_width == Debug_Constant.MEMMODEL16BIT)
                            {
                                if (!Utils.IsValidHex(value, 1)) { return Debug_Constant.S_InvalidValue; }
                                byte_value[0] = Convert.ToByte(value, 16);
                            }
                            else
                            {
                                if (!Utils.IsValidHex(value, 2)) { return Debug_Constant.S_InvalidValue; }
                                UInt16 uint16_val = Convert.ToUInt16(value, 16);
                                byte_value = BitConverter.GetBytes(uint16_val);
                            }
                            break;
                        }

                    case Debug_Constant.ST_Pointer2:
                        {
                            if (!Utils.IsValidHex(value, 2)) { return Debug_Constant.S_InvalidValue; }
                            UInt16 uint16_val = Convert.ToUInt16(value, 16);
                            byte_value = BitConverter.GetBytes(uint16_val);
                            break;
                        }

                    case Debug_Constant.ST_Float:
                        {
                            // Old-version files store floats in four bytes, newer ones in three,
                            // so the accepted hex width and the bytes written differ.
                            if (file_version == Debug_Constant.OLD_VERSION)
                            {
                                if (!Utils.IsValidHex(value, 4)) { return Debug_Constant.S_InvalidValue; }
                                UInt32 uint32_val = Convert.ToUInt32(value, 16);
                                byte_value = BitConverter.GetBytes(uint32_val);
                            }
                            else
                            {
                                if (!Utils.IsValidHex(value, 3)) { return Debug_Constant.S_InvalidValue; }
                                UInt32 uint32_val = Convert.ToUInt32(value, 16);
                                byte[] temp = BitConverter.GetBytes(uint32_val);
                                // Only the three low bytes of the parsed value are kept for the
                                // three-byte format.
                                byte_value[0] = temp[0];
                                byte_value[1] = temp[1];
                                byte_value[2] = temp[2];
                            }
                            break;
                        }

                    case Debug_Constant.ST_ULong:
                    case Debug_Constant.ST_Double:
                    case Debug_Constant.ST_Long:
                        {
                            if (!Utils.IsValidHex(value, 4)) { return Debug_Constant.S_InvalidValue; }
                            UInt32 uint32_val = Convert.ToUInt32(value, 16);
                            byte_value = BitConverter.GetBytes(uint32_val);
                            break;
                        }

                    case Debug_Constant.ST_SBit:
                        {
                            if (!Utils.IsValidHex(value, 1)) { return Debug_Constant.S_InvalidValue; }
                            byte hex_value = Convert.ToByte(value, 16);
                            int bit_size;
                            int bit_position;
                            int pos_address;
                            // A bit field with data in bits 4 to 11 takes its size from bits 8 to
                            // 11 and its position from bits 4 to 7 at a byte address; a plain sbit
                            // has a bit address instead, split into byte address / 8 and bit
                            // address % 8, so address 0x23 means byte 4, bit 3.
                            if ((type.Type & 0xFF0) != 0)
                            {
                                bit_size = (type.Type & 0xF00) >> 8;
                                bit_position = (type.Type & 0x0F0) >> 4;
                                pos_address = address;
                            }
                            else
                            {
                                pos_address = address / 8;
                                bit_position = address % 8;
                                bit_size = 1;
                            }
                            // Builds a mask of bit_size ones: sizes 1, 2 and 3 give 1, 3 and 7.
                            byte mask = 1;
                            for (int i = 1; i < bit_size; i++)
                            {
                                mask <<= 1;
                                mask++;
                            }
                            // A value that does not fit in the field is rejected rather than
                            // truncated.
                            if (hex_value > mask) { return Debug_Constant.S_InvalidValue; }

                            mask <<= bit_position;
                            hex_value <<= bit_position;
                            // Read-modify-write of the byte already read from memory: with size 3
                            // at position 2 the mask is 0x1C, so writing 5 into 0xFF gives (0xFF &
                            // ~0x1C) | 0x14 = 0xF7, leaving the other bits intact.
                            byte_value[0] = (byte)((byte_value[0] & ~mask) | hex_value);
                            // The write goes to the byte that holds the bits, not to the bit
                            // address.
                            address = pos_address;
                            break;
                        }

                    default:
                        {
                            // Structs, unions, arrays and other kinds cannot be written as a
                            // whole.
                            return Debug_Constant.S_MotifyNotSupport; ;
                        }
                }
            }
            else
            {
                switch (type.Type & 0xF)
                {
                    case Debug_Constant.ST_Char:
                        {
                            // The digit limit is checked first, then the value is range-checked
                            // against CHAR_MIN and CHAR_MAX.
                            if (!Utils.IsValidInteger(value, 4)) { return Debug_Constant.S_InvalidValue; }
                            Int16 int16_val = Convert.ToInt16(value);
                            if (int16_val > Debug_Constant.CHAR_MAX ||
                                int16_val < Debug_Constant.CHAR_MIN) { return Debug_Constant.S_InvalidValue; }

                            // Negative chars are stored in two's complement: with UCHAR_MAX of
                            // 255, -1 becomes 256 - 1 = 255.
                            if (int16_val >= 0) { byte_value[0] = (byte)int16_val; }
                            else { byte_value[0] = (byte)(Debug_Constant.UCHAR_MAX + 1 + int16_val); }

                            break;
                        }

                    case Debug_Constant.ST_UChar:
                    case Debug_Constant.ST_AsmLabel:
                    case Debug_Constant.ST_Enum:
                        {
                            if (!Utils.IsValidUnsigned(value, 3)) { return Debug_Constant.S_InvalidValue; }
                            UInt16 uint16_val = Convert.ToUInt16(value);
                            if (uint16_val > Debug_Constant.UCHAR_MAX ||
                                uint16_val < 0) { return Debug_Constant.S_InvalidValue; }

                            byte_value[0] = (byte)uint16_val;
                            break;
                        }

                    case Debug_Constant.ST_Int:
                        {
                            if (!Utils.IsValidInteger(value, 6)) { return Debug_Constant.S_InvalidValue; }
                            int int_val = Convert.ToInt32(value);
                            // Accepted values run from INT_MIN to Int16.MaxValue and are written
                            // as two bytes.
                            if (int_val > Int16.MaxValue ||
                               int_val < Debug_Constant.INT_MIN) { return Debug_Constant.S_InvalidValue; }

                            byte_value = BitConverter.GetBytes((Int16)int_val);
                            break;
                        }

                    case Debug_Constant.ST_UInt:
                        {
                            if (!Utils.IsValidUnsigned(value, 5)) { return Debug_Constant.S_InvalidValue; }
                            UInt32 uint32_val = Convert.ToUInt32(value);
                            if (uint32_val > Debug_Constant.UINT_MAX ||
                                uint32_val < 0) { return Debug_Constant.S_InvalidValue; }

                            byte_value = BitConverter.GetBytes((UInt16)uint32_val);
                            break;
                        }

                    case Debug_Constant.ST_Long:
                        {
                            if (!Utils.IsValidInteger(value, 11)) { return Debug_Constant.S_InvalidValue; }
                            Int64 int64_val = Convert.ToInt64(value);
                            // Accepted values run from LONG_MIN to Int32.MaxValue and are written
                            // as four bytes.
                            if (int64_val > Int32.MaxValue ||
                                int64_val < Debug_Constant.LONG_MIN) { return Debug_Constant.S_InvalidValue; }

                            byte_value = BitConverter.GetBytes((Int32)int64_val);
                            break;
                        }

                    case Debug_Constant.ST_ULong:
                        {
                            if (!Utils.IsValidUnsigned(value, 10)) { return Debug_Constant.S_InvalidValue; }
                            UInt64 uint64_val = Convert.ToUInt64(value);
                            if (uint64_val > Debug_Constant.ULONG_MAX ||
                                uint64_val < 0) { return Debug_Constant.S_InvalidValue; }

                            byte_value = BitConverter.GetBytes((UInt32)uint64_val);
                            break;
                        }

                    case Debug_Constant.ST_Float:
                        {
                            if (file_version == Debug_Constant.OLD_VERSION)
                            {
                                if (!Utils.IsValidFloat(value)) { return Debug_Constant.S_InvalidValue; }
                                float float_val = Convert.ToSingle(value);
                                byte_value = BitConverter.GetBytes(float_val);
                            }
                            else
                            {
                                // The three-byte float keeps bytes 1 to 3 of the IEEE single and
                                // drops the lowest mantissa byte: 1.0f is 00 00 80 3F in memory
                                // order, so 00 80 3F is stored; CalculateValueByTypeAndBytes
                                // restores it by placing these bytes after a zero byte.
                                if (!Utils.IsValidFloat(value)) { return Debug_Constant.S_InvalidValue; }
                                float float_val = Convert.ToSingle(value);
                                byte[] temp = BitConverter.GetBytes(float_val);
                                byte_value[0] = temp[1];
                                byte_value[1] = temp[2];
                                byte_value[2] = temp[3];
                            }
                            break;
                        }

                    case Debug_Constant.ST_Double:
                        {
                            if (!Utils.IsValidFloat(value)) { return Debug_Constant.S_InvalidValue; }
                            // Double values are parsed and written as a four-byte single, matching
                            // the four-byte size GetComplextTypeSize gives ST_Double and the
                            // decoding in CalculateValueByTypeAndBytes.
                            float float_val = Convert.ToSingle(value);
                            byte_value = BitConverter.GetBytes(float_val);
                            break;
                        }

                    case Debug_Constant.ST_SBit:
                        {
                            // Same bit placement as the hex branch, with the value given in
                            // decimal.
                            if (!Utils.IsValidUnsigned(value, 3)) { return Debug_Constant.S_InvalidValue; }
                            byte val = Convert.ToByte(value);
                            int bit_size;
                            int bit_position;
                            int pos_address;
                            if ((type.Type & 0xFF0) != 0)
                            {
                                bit_size = (type.Type & 0xF00) >> 8;
                                bit_position = (type.Type & 0x0F0) >> 4;
                                pos_address = address;
                            }
                            else
                            {
                                pos_address = address / 8;
                                bit_position = address % 8;
                                bit_size = 1;
                            }
                            byte mask = 1;
                            for (int i = 1; i < bit_size; i++)
                            {
                                mask <<= 1;
                                mask++;
                            }
                            if (val > mask) { return Debug_Constant.S_InvalidValue; }

                            mask <<= bit_position;
                            val <<= bit_position;
                            byte_value[0] = (byte)((byte_value[0] & ~mask) | val);
                            address = pos_address;
                            break;
                        }

                    // Pointers can only be set with hex input; decimal text is refused.
                    case Debug_Constant.ST_Pointer:
                    case Debug_Constant.ST_Pointer2:
                        {
                            return Debug_Constant.S_InvalidValue;
                        }

                    default:
                        {
                            return Debug_Constant.S_MotifyNotSupport;
                        }
                }
            }
            // Writes the final bytes at the resolved address (the containing byte for bit fields)
            // and returns the controller's status unchanged.
            return my_debugger_manager.WriteMemory((UInt32)address, byte_value);
        }

        /// <summary>
        /// 获取符号的文本名
        /// </summary>
        /// <param name="fullname">符号全称</param>
        /// <returns>符号名</returns>
        private string GetSymbolShortName(string fullname)
        {
            // Decorated names keep the text between the last '$' and the last '_', so "f$count_3"
            // yields "count"; names without '$' are returned unchanged.
            if (fullname.Contains('$'))
            {
                int start = fullname.LastIndexOf('$');
                int end = fullname.LastIndexOf('_');
                return fullname.Substring(start + 1, end - start - 1);
            }
            else
            {
                return fullname;
            }
        }

        /// <summary>
        /// 获取最内层作用范围的块信息
        /// </summary>
        /// <param name="pc">PC值</param>
        /// <param name="bottom_bucket">得到的块信息</param>
        /// <returns>状态码</returns>
        protected virtual int GetBottomBucketByPC(int pc, out Bucket bottom_bucket)
        {
            LineNumber line_number;
            // The innermost scope is found through the line record at the PC and the bucket that
            // listed that line when the buckets were read.
            int ret = GetLineNumberByPC(pc, out line_number);
            if (ret != Debug_Constant.S_OK) { bottom_bucket = null; return ret; }

            if (line_number_to_bucket.ContainsKey(line_number))
            {
                bottom_bucket = line_number_to_bucket[line_number];
                return Debug_Constant.S_OK;
            }
            bottom_bucket = null;
            return -1;
        }

        /// <summary>
        /// 通过符号名及初始Bucket搜索到符号
        /// </summary>
        /// <param name="short_name">符号名</param>
        /// <param name="bottom_bucket">作用范围</param>
        /// <param name="symbol">得到的符号</param>
        /// <returns>状态码</returns>
        private int GetSymbolByNameAndBucket(string short_name, Bucket bottom_bucket, out Symbol symbol)
        {
            // The bucket's own symbols are searched first, so an inner declaration hides an outer
            // one of the same name; the search then recurses to the parent until the root is
            // passed.
            foreach (Symbol bucket_symbol in bottom_bucket.Symbols)
            {
                if (GetSymbolShortName(bucket_symbol.Fullname) == short_name)
                {
                    symbol = bucket_symbol;
                    return Debug_Constant.S_OK;
                }
            }

            if (bottom_bucket.Parent == null)
            {
                symbol = null;
                return -1;
            }
            return GetSymbolByNameAndBucket(short_name, bottom_bucket.Parent, out symbol);
        }

        /// <summary>
        /// 通过符号名及文件名得到汇编符号
        /// </summary>
        /// <param name="symbol_name">符号名</param>
        /// <param name="filename">文件名</param>
        /// <param name="target">得到的符号</param>
        /// <returns>状态码</returns>
        private int GetAsmSymbol(string symbol_name, string filename, out Symbol target)
        {
            Symbol symbol;
            // Global assembly symbols are matched first, by full name ignoring case, so a global
            // hides a file-local symbol of the same name.
            if ( asm_symbols.ContainsKey("#GLOBAL#"))
            {
                foreach (Symbol global_symbol in asm_symbols["#GLOBAL#"])
                {
                    symbol = global_symbol;
                    if (symbol.Fullname.ToUpper() == symbol_name.ToUpper())
                    {
                        target = symbol;
                        return Debug_Constant.S_OK;
                    }
                }
            }

            // The lookup key is the line record's file name, remapped through the .asm.rela table
            // when present and then upper-cased to match the keys built by UpdateAsmSymbol.
            if ( asm_rela.ContainsKey(filename))
            {
                filename = asm_rela[filename];
            }
            filename = filename.ToUpper();
            
            foreach (KeyValuePair<string, List<Symbol>> kp in asm_symbols)
            {
                if (kp.Key == filename)
                {
                    foreach (Symbol local_symbol in kp.Value)
                    {
                        symbol = local_symbol;
                        string[] need_to_be_remove = symbol.Fullname.Split('$');
                        // File-local names are compared by the text after their last '$', ignoring
                        // case.
                        string short_name = need_to_be_remove[need_to_be_remove.Length - 1];
                        if (short_name.ToUpper() == symbol_name.ToUpper())
                        {
                            target = symbol;
                            return Debug_Constant.S_OK;
                        }
                    }
                }
            }

            target = null;
            return -1;
        }

        /// <summary>
        /// 得到最终需要添加的符号信息
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <param name="token_list">Token列表</param>
        /// <param name="root">根符号</param>
        /// <param name="byte_value">根值</param>
        /// <param name="symbol_info">得到的符号信息</param>
        /// <returns>状态码</returns>
        private int GetFinalSymbolInfo(string expression, List<string> token_list, Symbol root, byte[] byte_value, out SymbolInfo symbol_info)
        {
            int token_index = 1;
            byte[] child_value;
            // Same walk as SetFinalSymbolValue; here the result is formatted for display instead
            // of written.
            int final_address = root.Value;
            bool parent_is_array = false;
            bool parent_is_const_ptr = false;

            TypeSymbol child_type;
            int ret = GetFinalTypeInfo(token_list, root.Complex_type, ref token_index, byte_value, out child_type, 
                                     out child_value, ref final_address,ref parent_is_array, ref parent_is_const_ptr);
            if (ret != Debug_Constant.S_OK) { symbol_info = null; return ret; }

            symbol_info = new SymbolInfo();
            symbol_info.FullName = expression;
            // Array elements are shown with brackets, so the expression "arr[3]" produces the name
            // "[3]"; any other final step shows the bare last token.
            if (parent_is_array == true) { symbol_info.Name = "[" + token_list[token_list.Count - 1] + "]"; }
            else { symbol_info.Name = token_list[token_list.Count - 1]; }

            string address;
            // A plain sbit shows byte address and bit, so bit address 0x23 becomes "(@" + padded
            // "4" + ":3)"; a bit field shows its byte address and a high:low bit span, so position
            // 2 and size 3 give "4:2".
            if ((child_type.Type & 0xF) == Debug_Constant.ST_SBit)
            {
                if ((child_type.Type & 0x0FF0) == 0)
                {
                    address = "(@" + Utils.FixHexString(Convert.ToString(final_address / 8, 16), 4) + ":" + (final_address % 8) + ")";
                }
                else
                {
                    int bit_position;
                    int bit_size;
                    address = "(@" + Utils.FixHexString(Convert.ToString(final_address, 16), 4) + " ";
                    bit_size = (child_type.Type & 0xF00) >> 8;
                    bit_position = (child_type.Type & 0xF0) >> 4;
                    address += (bit_position + bit_size - 1) + ":" + bit_position + ")";
                }
            }
            else
            {
                address = "(@" + Utils.FixHexString(Convert.ToString(final_address, 16), 4) + ")";
            }
            symbol_info.Type = GetTypeName(child_type) + address;
            symbol_info.ByteValue = child_value;
            // Value holds the decimal form and HexValue the raw-bytes form; the hex format setting
            // then replaces Value with HexValue.
            ret = CalculateValueByTypeAndBytes(child_type, symbol_info.ByteValue, root, out symbol_info.Value, out symbol_info.HexValue);

            if (var_format == VarFormat.hex) { symbol_info.Value = symbol_info.HexValue; }
            if (ret != Debug_Constant.S_OK) { symbol_info = null; return ret; }

            // Children carry only a name and an expression string such as "s.m", "arr.3" or "p.*",
            // each of which ParseExpression accepts, so they can be expanded later through
            // GetInfoByExpression.
            ret = GenerateSymbolInfoChildren(ref symbol_info, child_type);
            if (ret != Debug_Constant.S_OK) { symbol_info = null; return ret; }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 生成数据子项
        /// </summary>
        /// <param name="symbol_info">数据信息</param>
        /// <param name="type">类型信息</param>
        /// <returns>状态码</returns>
        private int GenerateSymbolInfoChildren(ref SymbolInfo symbol_info, TypeSymbol type)
        {
            // An array yields Dim children named "0" to Dim - 1, each with FullName parent + "." +
            // index.
            if ((type.Type & 0xFF0) == Debug_Constant.ST_Array)
            {
                symbol_info.Children = new SymbolInfo[type.Dim];
                for (int i = 0; i < type.Dim; i++)
                {
                    var temp_symbol_info = new SymbolInfo();
                    temp_symbol_info.FullName = symbol_info.FullName + "." + i;
                    temp_symbol_info.Name = i.ToString();
                    symbol_info.Children[i] = temp_symbol_info;
                }
            }
            else
            {
                switch (type.Type)
                {
                    case Debug_Constant.ST_Struct:
                    case Debug_Constant.ST_Union:
                        {
                            List<SymbolInfo> children = new List<SymbolInfo>();
                            TypeSymbol next = type.Child;
                            // Struct and union members form a linked list through Child and
                            // Sibling; members whose names start with "#T", in any case, are left
                            // out.
                            while (next != null)
                            {
                                if (!next.Name.ToUpper().StartsWith("#T"))
                                {
                                    var temp_symbol_info = new SymbolInfo();
                                    temp_symbol_info.FullName = symbol_info.FullName + "." + next.Name;
                                    temp_symbol_info.Name = next.Name;
                                    children.Add(temp_symbol_info);
                                }
                                next = next.Sibling;
                            }

                            symbol_info.Children = children.ToArray();
                            break;
                        }

                    case Debug_Constant.ST_Pointer:
                    case Debug_Constant.ST_Pointer2:
                        {
                            // With the 16-bit memory model pointers are never expanded.
                            if (ptr_width == Debug_Constant.MEMMODEL16BIT)
                            {
                                symbol_info.Children = new SymbolInfo[0];
                            }
                            else
                            {
                                // The pointee type sits at type.Child.Child, the same place
                                // GetTypeName and GetFinalTypeInfo use; without it there is
                                // nothing to expand.
                                if (type.Child == null || type.Child.Child == null)
                                {
                                    symbol_info.Children = new SymbolInfo[0];
                                    return Debug_Constant.S_OK;
                                }

                                // A pointer to an array shows the array's elements directly as
                                // "p.0", "p.1" and so on; GetFinalTypeInfo supports this by
                                // reusing the index token after dereferencing.
                                if ((type.Child.Child.Type & 0xFF0) == Debug_Constant.ST_Array)
                                {
                                    if (GenerateSymbolInfoChildren(ref symbol_info, type.Child.Child) != Debug_Constant.S_OK)
                                    {
                                        symbol_info.Children = new SymbolInfo[0];
                                    }
                                    break;
                                }

                                switch (type.Child.Child.Type)
                                {
                                    case Debug_Constant.ST_Char:
                                    case Debug_Constant.ST_UChar:
                                    case Debug_Constant.ST_Int:
                                    case Debug_Constant.ST_UInt:
                                    case Debug_Constant.ST_Long:
                                    case Debug_Constant.ST_ULong:
                                    case Debug_Constant.ST_Float:
                                    case Debug_Constant.ST_Double:
                                    case Debug_Constant.ST_Enum:
                                    case Debug_Constant.ST_Pointer:
                                    case Debug_Constant.ST_SBit:
                                    case Debug_Constant.ST_Pointer2:
                                        {
                                            // A scalar or pointer target gets a single child named
                                            // "*", whose expression dereferences the pointer.
                                            symbol_info.Children = new SymbolInfo[1];
                                            var temp_symbol_info = new SymbolInfo();
                                            temp_symbol_info.FullName = symbol_info.FullName + ".*";
                                            temp_symbol_info.Name = "*";
                                            symbol_info.Children[0] = temp_symbol_info;
                                            break;
                                        }

                                    case Debug_Constant.ST_Union:
                                    case Debug_Constant.ST_Struct:
                                        {
                                            // A pointer to a struct or union shows the pointee's
                                            // members directly, as "p.m" rather than "p.*.m".
                                            if (GenerateSymbolInfoChildren(ref symbol_info, type.Child.Child) != Debug_Constant.S_OK)
                                            {
                                                symbol_info.Children = new SymbolInfo[0];
                                            }
                                            break;
                                        }

                                    default:
                                        {
                                            symbol_info.Children = new SymbolInfo[0];
                                            break;
                                        }
                                }
                            }
                            break;
                        }

                    default:
                        {
                            symbol_info.Children = new SymbolInfo[0];
                            break;
                        }
                }
            }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 根据Token列表找到需要添加的子元素类型描述及内存值
        /// </summary>
        /// <param name="token_list">Token列表</param>
        /// <param name="parent_type">父元素类型</param>
        /// <param name="token_index">当前Token的下标</param>
        /// <param name="parent_value">父元素值</param>
        /// <param name="child_type">得到的子元素类型</param>
        /// <param name="child_value">得到的子元素值</param>
        /// <param name="final_address">搜寻到最终地址</param>
        /// <param name="is_parent_array">是否是数组</param>
        /// <param name="is_parent_const_ptr">是否是常量字符</param>
        /// <returns>状态码</returns>
        private int GetFinalTypeInfo(List<string> token_list, TypeSymbol parent_type, ref int token_index, 
                                    byte[] parent_value, out TypeSymbol child_type, out byte[] child_value, 
                                    ref int final_address, ref bool is_parent_array, ref bool is_parent_const_ptr)
        {
            // Each recursion level consumes one token; once the tokens run out, the current type
            // and bytes are the result (see the end of this method).
            if (token_index < token_list.Count)
            {
                string token = token_list[token_index++];
                // For a struct or union the token must equal a member name exactly; the first
                // member in the Child/Sibling chain with that name is used.
                if (parent_type.Type == Debug_Constant.ST_Struct || parent_type.Type == Debug_Constant.ST_Union)
                {
                    TypeSymbol token_type = null;
                    TypeSymbol next = parent_type.Child;
                    while (next != null)
                    {
                        if (next.Name == token)
                        {
                            token_type = next;
                            break;
                        }
                        next = next.Sibling;
                    }

                    if (token_type == null)
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }
                    else
                    {
                        byte[] next_value;
                        // When the member is itself a struct or union and more tokens follow, the
                        // parent bytes and address pass through unchanged, and the next level
                        // indexes the following member's Offset into these same bytes.
                        if ((token_type.Child.Type == Debug_Constant.ST_Struct ||
                            token_type.Child.Type == Debug_Constant.ST_Union) && token_index < token_list.Count)
                        {
                            next_value = parent_value;
                        }
                        else
                        {
                            int ret;
                            int next_type_size;

                            ret = GetComplextTypeSize(token_type.Child, out next_type_size);
                            if (ret != Debug_Constant.S_OK)
                            {
                                child_type = null;
                                child_value = null;
                                return -1;
                            }
                            // Otherwise the member's bytes are copied out at its Offset and the
                            // address moves by the same amount: an int member at Offset 2 takes
                            // bytes 2 and 3 and adds 2 to final_address.
                            next_value = new byte[next_type_size];
                            for (int i = 0; i < next_type_size; i++)
                            {
                                next_value[i] = parent_value[token_type.Offset + i];
                            }
                            final_address += token_type.Offset;
                        }
                        // Cleared so that only an index as the last step marks the result for
                        // bracketed display.
                        is_parent_array = false;
                        return GetFinalTypeInfo(token_list, token_type.Child, ref token_index, next_value,
                                                out child_type, out child_value, ref final_address,
                                                ref is_parent_array, ref is_parent_const_ptr);
                    }
                }
                else if ((parent_type.Type & 0xFF0) == Debug_Constant.ST_Array)
                {
                    // An index must be one to five decimal digits, so signs and names are
                    // rejected; an index at or beyond Dim fails too.
                    if (!index_regex.IsMatch(token))
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    int local_int = Convert.ToInt32(token);
                    if (local_int >= parent_type.Dim)
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    int next_type_size;
                    int ret = GetComplextTypeSize(parent_type.Child, out next_type_size);
                    if (ret != Debug_Constant.S_OK)
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    byte[] next_value = new byte[next_type_size];
                    for (int i = 0; i < next_type_size; i++)
                    {
                        // Element i occupies element size × i onwards: for an int array, element 3
                        // takes bytes 6 and 7 and the address moves by 6.
                        next_value[i] = parent_value[next_type_size * local_int + i];
                    }
                    final_address += next_type_size * local_int;
                    is_parent_array = true;
                    return GetFinalTypeInfo(token_list, parent_type.Child, ref token_index, next_value,
                                            out child_type, out child_value, ref final_address,
                                            ref is_parent_array, ref is_parent_const_ptr);
                }
                else if (parent_type.Type == Debug_Constant.ST_Pointer || parent_type.Type == Debug_Constant.ST_Pointer2)
                {
                    // The pointee type is two levels down, at Child.Child; a pointer without it
                    // cannot be followed.
                    if (parent_type.Child.Child == null)
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    // Dereferencing a scalar or pointer target needs the explicit token "*".
                    if (Debug_Constant.ST_BaseType.Contains(parent_type.Child.Child.Type) ||
                        parent_type.Child.Child.Type == Debug_Constant.ST_Pointer ||
                        parent_type.Child.Child.Type == Debug_Constant.ST_Pointer2)
                    {
                        if (token != "*")
                        {
                            child_type = null;
                            child_value = null;
                            return -1;
                        }
                    }
                    else if ((parent_type.Child.Child.Type & 0xFF0) == Debug_Constant.ST_Array ||
                             parent_type.Child.Child.Type == Debug_Constant.ST_Struct ||
                             parent_type.Child.Child.Type == Debug_Constant.ST_Union)
                    {
                        // For array, struct or union targets the current token is pushed back so
                        // it selects the element or member inside the pointee at the next level.
                        token_index--;
                    }
                    else
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    int next_type_size;
                    int ret = GetComplextTypeSize(parent_type.Child.Child, out next_type_size);
                    if (ret != Debug_Constant.S_OK)
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    // The target address is taken as an unsigned 16-bit value from the first two
                    // bytes of the pointer's stored value.
                    int ptr_val = BitConverter.ToUInt16(parent_value, 0);
                    Dictionary<UInt32, byte[]> next_value_dict;
                    if (parent_type.Type == Debug_Constant.ST_Pointer)
                    {
                        // Plain pointers read target memory; const pointers fetch through
                        // GetConstValue. Both return a dictionary keyed by start address, read
                        // back with ptr_val.
                        ret = my_debugger_manager.ReadMemory((UInt32)ptr_val, next_type_size, out next_value_dict);
                    }
                    else
                    {
                        ret = my_debugger_manager.GetConstValue((UInt32)ptr_val, next_type_size, out next_value_dict);
                    }

                    if (ret != Debug_Constant.S_OK)
                    {
                        child_type = null;
                        child_value = null;
                        return -1;
                    }

                    byte[] next_value = next_value_dict[(UInt32)ptr_val];
                    // The address now refers to the pointee, replacing whatever offsets had been
                    // added for the pointer itself.
                    final_address = ptr_val;
                    is_parent_array = false;
                    if (parent_type.Type == Debug_Constant.ST_Pointer2) { is_parent_const_ptr = true; }
                    else { is_parent_const_ptr = false; }
                    return GetFinalTypeInfo(token_list, parent_type.Child.Child, ref token_index, next_value,
                                            out child_type, out child_value, ref final_address,
                                            ref is_parent_array, ref is_parent_const_ptr);
                }
                else
                {
                    // No other kind can take a further token, so any extra token fails the whole
                    // expression.
                    child_type = null;
                    child_value = null;
                    return -1;
                }
            }

            // Base case: no tokens left, so the current type and bytes describe the addressed
            // value.
            child_type = parent_type;
            child_value = parent_value;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 解析表达式成Token列表
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <param name="token_list">得到的Token列表</param>
        /// <returns>状态码</returns>
        private int ParseExpression(string expression, out List<string> token_list)
        {
            token_list = new List<string>();
            int ret;
            string token;
            string remaining = expression;

            // Splits at '.', '[' and ']', keeping each delimiter as its own token: "a.b[2]" gives
            // a, ., b, [, 2, ]. ParseTokenList then reduces this to the names a, b, 2.
            do
            {
                ret = FetchToken(remaining, out token, out remaining);
                if (ret != Debug_Constant.S_OK) { token_list = null; return -1; }
                token_list.Add(token);
            } while (remaining != "");

            ret = ParseTokenList(ref token_list);
            if (ret != Debug_Constant.S_OK) { token_list = null; return -1; }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 根据标记数组分割字符串
        /// </summary>
        /// <param name="text">源字符串</param>
        /// <param name="token">得到的Token</param>
        /// <param name="remaining">剩余需要分割的字符串</param>
        /// <returns>状态码</returns>
        private int FetchToken(string text, out string token, out string remaining)
        {
            // Three cases: no delimiter takes the rest as one token; a delimiter at position 0
            // becomes a one-character token; otherwise the text before the delimiter is the token.
            int index = text.IndexOfAny(token_flags);
            if (index == -1) { token = text; remaining = ""; }
            else if (index == 0) { token = text.Substring(0, 1); remaining = text.Substring(1); }
            else { token = text.Substring(0, index); remaining = text.Substring(index); }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 获取最终需要的Token列表
        /// </summary>
        /// <param name="token_list">得到的Token列表</param>
        /// <returns>状态码</returns>
        private int ParseTokenList(ref List<string> token_list)
        {
            List<string> local_list = new List<string>();
            int index = 0;
            string token;

            // The first token is always kept as the root name; names are then pulled in pairs or
            // triples until GetNextTokenName reports the end (1) or a syntax error (-1).
            local_list.Add(token_list[index++]);
            int ret = GetNextTokenName(token_list, ref index, out token);
            while (ret != 1)
            {
                if (ret == -1)
                {
                    return -1;
                }

                local_list.Add(token);
                ret = GetNextTokenName(token_list, ref index, out token);
            }

            token_list = local_list;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 获得下一个Token名
        /// </summary>
        /// <param name="token_list">Token列表</param>
        /// <param name="index">当前Token下标</param>
        /// <param name="token">得到的Token</param>
        /// <returns>1代表已到达最终，-1代表语法错误，0为正常</returns>
        private int GetNextTokenName(List<string> token_list, ref int index, out string token)
        {
            // Accepts only ". name" or "[ name ]" after the root, so "a.b" and "a[2]" parse while
            // "a[2" or "a[2]x" return -1; running out of tokens returns 1.
            if (index < token_list.Count)
            {
                string next = token_list[index++];
                if (next == ".")
                {
                    if (index < token_list.Count)
                    {
                        token = token_list[index++];
                        return 0;
                    }
                    else
                    {
                        token = "";
                        return -1;
                    }
                }
                else if (next == "[")
                {
                    if (index + 1 < token_list.Count)
                    {
                        token = token_list[index++];
                        next = token_list[index++];
                        if (next == "]")
                        {
                            return 0;
                        }
                        else
                        {
                            token = "";
                            return -1;
                        }
                    }
                    else
                    {
                        token = "";
                        return -1;
                    }
                }
                else
                {
                    token = "";
                    return -1;
                }
            }
            token = "";
            return 1;
        }

        /// <summary>
        /// 根据变量符号获取数值
        /// </summary>
        /// <param name="symbol">变量符号</param>
        /// <param name="memory">得到的数值</param>
        /// <returns>状态码</returns>
        private int GetSymbolValue(Symbol symbol, out byte[] memory)
        {
            int size;
            int ret;
            // The size comes from the symbol's type and is cached in symbol.Size for callers that
            // report it.
            ret = GetComplextTypeSize(symbol.Complex_type, out size);
            if (ret != Debug_Constant.S_OK) { memory = null; return ret; }

            symbol.Size = size;

            int address = symbol.Value;
            // In old-version files a non-positive value is an offset from SPB_Value of the
            // device's current resource: with SPB_Value 0x80 and Value -4 the address is 0x7C, and
            // a negative result fails.
            if (file_version == Debug_Constant.OLD_VERSION && address <= 0)
            {
                address = my_debugger_manager.my_device_object.CurrentResource.SPB_Value + address;
                if (address < 0)
                {
                    memory = null;
                    return -1;
                }
            }

            // A plain sbit symbol's value is a bit address, so the containing byte is read at
            // address / 8.
            if (symbol.Complex_type.Type == Debug_Constant.ST_SBit) { address /= 8; }
            Dictionary<UInt32, byte[]> bytes_value;
            ret = my_debugger_manager.ReadMemory((UInt32)address, size, out bytes_value);
            if ( ret != Debug_Constant.S_OK) { memory = null; return ret; }

            // ReadMemory returns a dictionary keyed by start address; the block for this address
            // is the symbol's bytes.
            memory = bytes_value[(UInt32)address];
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 返回类型信息的文本形式
        /// </summary>
        /// <param name="type">类型信息</param>
        /// <returns>文本形式</returns>
        private string GetTypeName(TypeSymbol type)
        {
            string type_name;
            // Arrays are named by their element type followed by the dimension, so an int element
            // type with Dim 4 gives "int[4]".
            if ((type.Type & 0xFF0) == Debug_Constant.ST_Array)
            {
                type_name = GetTypeName(type.Child) + "[" + type.Dim.ToString() + "]";
            }
            else if ((type.Type & 0xF) == Debug_Constant.ST_SBit && (type.Type & 0xFF0) != 0)
            {
                // Bit fields, which carry data in bits 4 to 11, are all named "bit field"; a plain
                // sbit falls through to "sbit" below.
                type_name = "bit field";
            }
            else
            {
                switch (type.Type)
                {
                    case Debug_Constant.ST_Char:
                        {
                            type_name = "char";
                            break;
                        }

                    case Debug_Constant.ST_SBit:
                        {
                            type_name = "sbit";
                            break;
                        }

                    case Debug_Constant.ST_UChar:
                        {
                            type_name = "unsigned char";
                            break;
                        }

                    case Debug_Constant.ST_Int:
                        {
                            type_name = "int";
                            break;
                        }

                    case Debug_Constant.ST_UInt:
                        {
                            type_name = "unsigned int";
                            break;
                        }

                    case Debug_Constant.ST_Float:
                        {
                            type_name = "float";
                            break;
                        }

                    case Debug_Constant.ST_Long:
                        {
                            type_name = "long";
                            break;
                        }

                    case Debug_Constant.ST_Double:
                        {
                            type_name = "double";
                            break;
                        }

                    case Debug_Constant.ST_ULong:
                        {
                            type_name = "unsigned long";
                            break;
                        }

                    case Debug_Constant.ST_Enum:
                        {
                            type_name = "enum";
                            break;
                        }

                    case Debug_Constant.ST_Union:
                        {
                            type_name = "union";
                            break;
                        }

                    case Debug_Constant.ST_Struct:
                        {
                            type_name = "struct";
                            break;
                        }

                    case Debug_Constant.ST_Pointer:
                        {
                            if (type.Child != null && type.Child.Child != null)
                            {
                                // Pointers are named by their pointee, such as "char *", or
                                // "unknown ptr" when the pointee type is missing.
                                type_name = GetTypeName(type.Child.Child) + " *";
                            }
                            else
                            {
                                type_name = "unknown ptr";
                            }
                            break;
                        }

                    case Debug_Constant.ST_Pointer2:
                        {
                            if (type.Child != null && type.Child.Child != null)
                            {
                                // Same as a plain pointer with "const " prefixed, such as "const
                                // char *".
                                type_name = "const " + GetTypeName(type.Child.Child) + " *";
                            }
                            else
                            {
                                type_name = "unknown ptr";
                            }
                            break;
                        }

                    case Debug_Constant.ST_AsmLabel:
                        {
                            type_name = "asm label";
                            break;
                        }

                    default:
                        {
                            type_name = "unknown type";
                            break;
                        }
                }
            }
            return type_name;
        }

        /// <summary>
        /// 根据具体的类型及字节流计算数值
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="bytes">字节流</param>
        /// <param name="root">根符号</param>
        /// <param name="value">得到的数值文本</param>
        /// <param name="hex_value">得到的数值16进制文本</param>
        /// <returns>状态码</returns>
        private int CalculateValueByTypeAndBytes(TypeSymbol type, byte[] bytes, Symbol root, out string value, out string hex_value)
        {
            // Arrays, structs and unions have no single value and show "{...}"; their contents
            // appear through child entries.
            if ((type.Type & 0xFF0) == Debug_Constant.ST_Array)
            {
                value = "{...}";
                hex_value = "{...}";
            }
            else
            {
                if ((type.Type & 0xF) == Debug_Constant.ST_SBit && (type.Type & 0xFF0) != 0)
                {
                    int bit_position = (type.Type & 0xF0) >> 4;
                    int bit_size = (type.Type & 0xF00) >> 8;
                    // The mask works out to bit_size ones: position 2 and size 3 give (0xFF << 3)
                    // & 0xFF = 0xF8, shifted right by 5 to 0x07; byte 0xF7 then yields (0xF7 >> 2)
                    // & 7 = 5, shown as "5" and "0x05".
                    int mask = (0xFF << (8 - bit_position - bit_size)) & 0xFF;
                    mask = mask >> (8 - bit_size);
                    byte temp = (byte)((bytes[0] >> bit_position) & mask);
                    value = Convert.ToString(temp);
                    hex_value = "0x" + Convert.ToString(temp, 16).ToUpper().PadLeft(2, '0');
                }
                else
                {
                    switch (type.Type)
                    {
                        case Debug_Constant.ST_Char:
                            {
                                int val;
                                // Bytes above CHAR_MAX are read as negative by subtracting 256, so
                                // 0xFF shows as -1.
                                if (bytes[0] > Debug_Constant.CHAR_MAX) { val = bytes[0] - 0x00100; }
                                else { val = bytes[0]; }
                                value = Convert.ToString(val);
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_UChar:
                        case Debug_Constant.ST_Enum:
                        case Debug_Constant.ST_AsmLabel:
                            {
                                value = Convert.ToString(bytes[0]);
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_Int:
                            {
                                // Multi-byte integers are decoded by BitConverter from the start
                                // of the bytes in host byte order.
                                value = Convert.ToString(BitConverter.ToInt16(bytes, 0));
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_UInt:
                            {
                                value = Convert.ToString(BitConverter.ToUInt16(bytes, 0));
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_Long:
                            {
                                value = Convert.ToString(BitConverter.ToInt32(bytes, 0));
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_ULong:
                            {
                                value = Convert.ToString(BitConverter.ToUInt32(bytes, 0));
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_Float:
                            {
                                if (file_version == Debug_Constant.OLD_VERSION)
                                {
                                    float val = BitConverter.ToSingle(bytes, 0);
                                    // A NaN pattern is shown as raw hex in both fields instead of
                                    // "NaN".
                                    if (float.IsNaN(val))
                                    {
                                        value = Utils.ConvertToHexString(bytes);
                                        hex_value = Utils.ConvertToHexString(bytes);
                                        break;
                                    }
                                    // Printed with up to 12 significant digits, and ".0" is
                                    // appended when the text has no '.', so 2 shows as "2.0".
                                    value = val.ToString("G12");
                                    if (!value.Contains('.')) { value = value + ".0"; }
                                    hex_value = Utils.ConvertToHexString(bytes);
                                }
                                else
                                {
                                    byte[] temp = new byte[sizeof(float)];
                                    // The three stored bytes are placed after a zero low byte,
                                    // inverting the setter: 00 80 3F becomes 00 00 80 3F, which is
                                    // 1.0 and shows as "1.0".
                                    bytes.CopyTo(temp, 1);
                                    float val = BitConverter.ToSingle(temp, 0);
                                    if (float.IsNaN(val))
                                    {
                                        value = Utils.ConvertToHexString(bytes);
                                        hex_value = Utils.ConvertToHexString(bytes);
                                        break;
                                    }
                                    value = val.ToString("G6");
                                    if (!value.Contains('.')) { value = value + ".0"; }
                                    hex_value = Utils.ConvertToHexString(bytes);
                                }
                                break;
                            }

                        case Debug_Constant.ST_Double:
                            {
                                // Doubles are decoded as a four-byte single, matching their
                                // four-byte size and the setter.
                                float val = BitConverter.ToSingle(bytes, 0);
                                if (float.IsNaN(val))
                                {
                                    value = Utils.ConvertToHexString(bytes);
                                    hex_value = Utils.ConvertToHexString(bytes);
                                    break;
                                }
                                value = val.ToString("G12");
                                if (!value.Contains('.')) { value = value + ".0"; }
                                hex_value = Utils.ConvertToHexString(bytes);
                                break;
                            }

                        case Debug_Constant.ST_SBit:
                            {
                                // A plain sbit's bit number comes from the root symbol's bit
                                // address modulo 8, and the value shown is 0 or 1.
                                int bit_position = root.Value % 8;
                                value = Convert.ToString((bytes[0] >> bit_position) & 0x01);
                                hex_value = value;
                                break;
                            }

                        case Debug_Constant.ST_Struct:
                        case Debug_Constant.ST_Union:
                            {
                                value = "{...}";
                                hex_value = "{...}";
                                break;
                            }

                        case Debug_Constant.ST_Pointer:
                        case Debug_Constant.ST_Pointer2:
                            {
                                value = Utils.ConvertToHexString(bytes);
                                hex_value = value;
                                break;
                            }

                        default:
                            {
                                // Kinds without a formatter get a fixed message in both fields,
                                // and the status stays S_OK.
                                value = "无法计算表达式";
                                hex_value = "无法计算表达式";
                                break;
                            }
                    }
                }
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 得到复杂类型占用的字节数
        /// </summary>
        /// <param name="type">类型描述</param>
        /// <param name="size">得到的大小</param>
        /// <returns>状态码</returns>
        private int GetComplextTypeSize(TypeSymbol type, out int size)
        {
            // Arrays multiply Dim by the element size recursively, so four ints take 8 bytes; a
            // failure anywhere below propagates as -1.
            if ((type.Type & 0xFF0) == Debug_Constant.ST_Array)
            {
                int item_size;
                int ret;
                ret = GetComplextTypeSize(type.Child, out item_size);
                if (ret != Debug_Constant.S_OK) { size = 0; return -1; }

                size = type.Dim * item_size;
            }
            else if ((type.Type & 0xF) == Debug_Constant.ST_SBit && (type.Type & 0xFF0) != 0)
            {
                // Bit fields always occupy the single byte that holds them.
                size = 1;
            }
            else
            {
                switch (type.Type)
                {
                    case Debug_Constant.ST_Char:
                    case Debug_Constant.ST_Enum:
                    case Debug_Constant.ST_SBit:
                    case Debug_Constant.ST_UChar:
                        {
                            size = 1;
                            break;
                        }

                    case Debug_Constant.ST_Int:
                    case Debug_Constant.ST_UInt:
                        {
                            size = 2;
                            break;
                        }

                    case Debug_Constant.ST_Float:
                        {
                            // Float size depends on the file version: four bytes for old-version
                            // files, three otherwise.
                            if (file_version == Debug_Constant.OLD_VERSION) { size = 4; }
                            else { size = 3; }
                            break;
                        }

                    case Debug_Constant.ST_Long:
                    case Debug_Constant.ST_Double:
                    case Debug_Constant.ST_ULong:
                        {
                            size = 4;
                            break;
                        }

                    case Debug_Constant.ST_Pointer:
                    case Debug_Constant.ST_Pointer2:
                        {
                            // Pointer size equals the configured pointer width from metadata.
                            size = ptr_width;
                            break;
                        }

                    case Debug_Constant.ST_Struct:
                    case Debug_Constant.ST_Union:
                        {
                            // Structs and unions use the size recorded in their type record rather
                            // than summing members.
                            size = type.Size;
                            break;
                        }

                    case Debug_Constant.ST_AsmLabel:
                        {
                            size = 1;
                            break;
                        }

                    default:
                        {
                            // Unknown kinds cannot be sized; callers treat this as failure, so
                            // such symbols cannot be read or displayed.
                            size = 0;
                            return -1;
                        }
                }
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 设定数据显示的格式
        /// </summary>
        /// <param name="format">数据格式</param>
        /// <returns>状态码</returns>
        public int SetVarFormat(VarFormat format)
        {
            // Affects only records built afterwards: GetFinalSymbolInfo replaces Value with
            // HexValue when the format is hex.
            var_format = format;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 解析Debug文件
        /// </summary>
        /// <returns>状态码</returns>
        protected virtual int ParseDebugBuffer()
        {
            buffer_index = 0;
            int ret;

            //Debug文件头检测
            int magic_num;
            // The header is magic number, file type, file version, start offset, string table
            // offset and main bucket pointer, read in that order from offset 0.
            ReadInt(out magic_num);
            if (magic_num != Debug_Constant.DEBUG_ID) { return Debug_Constant.S_FileFormatError; }

            //读取Debug文件内容
            ReadInt(out this.file_type);
            ReadInt(out this.file_version);
            // The version is also published to the static DebugTarget.file_Version for other code
            // to read.
            DebugTarget.file_Version = this.file_version;

            int start_offset;
            ReadInt(out start_offset);

            int string_table_offset;
            ReadInt(out string_table_offset);

            // The string table is read first by jumping to its offset and then returning, because
            // every later record refers to names by string offset.
            int current_offset = buffer_index;
            buffer_index = string_table_offset;
            ret = ReadStringTable();
            if (ret != Debug_Constant.S_OK) { return ret; }

            buffer_index = current_offset;
            UInt32 main_bucket_ptr;
            ReadPointer(out main_bucket_ptr);

            // Order matters: types before sections, because symbols resolve their type pointers as
            // they are read; sections with their symbols and lines before buckets, which look up
            // those pointers.
            ret = ReadTypeSymbols();
            if (ret != Debug_Constant.S_OK) { return ret; }

            ret = ReadSections();
            if (ret != Debug_Constant.S_OK) { return ret; }

            // Lines must be sorted by address before end addresses are derived, since each end is
            // taken from the next line's start.
            UpdateSectionLineNumbers();

            UpdateLineNumberAddress();

            ret = ReadBuckets();
            if (ret != Debug_Constant.S_OK) { return ret; }

            // Links are resolved only after every record exists; the function-name propagation,
            // startup line and assembly tables after it depend on these links.
            ret = UpdatePointerObject();
            if (ret != Debug_Constant.S_OK) { return ret; }

            UpdateBucketFunctions();
            UpdateLineNumberForStartup();
            RemoveAsmRepeatSymbols();
            LoadAsmRela();
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取字符串表部分
        /// </summary>
        /// <returns>状态码</returns>
        protected int ReadStringTable()
        {
            int count;
            int ret = ReadInt(out count);
            if (ret != Debug_Constant.S_OK) { return ret; }

            // Each entry is an offset followed by a length-prefixed string; a repeated offset
            // throws from Add and aborts the parse.
            for (int index = 0; index < count; index++)
            {
                int offset;
                ret = ReadInt(out offset);
                if (ret != Debug_Constant.S_OK) { return ret; }

                string value;
                ret = ReadString(out value);
                if (ret != Debug_Constant.S_OK) { return ret; }

                string_table.Add(offset, value);
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取复杂类型的描述
        /// </summary>
        /// <returns>状态码</returns>
        protected int ReadTypeSymbols()
        {
            int ret, count;

            ret = ReadInt(out count);
            if (ret != Debug_Constant.S_OK) { return ret; }

            // Each type record holds a pointer, name offset, Type, Size, Dim, Offset, sibling and
            // child pointers and an alias byte; the links stay as raw pointers until
            // UpdatePointerObject.
            for (int index = 0; index < count; index++)
            {
                TypeSymbol type = new TypeSymbol();

                uint ptr;
                ret = ReadPointer(out ptr);
                if (ret != Debug_Constant.S_OK) { return ret; }

                int name_offset;
                ret = ReadInt(out name_offset);
                if (ret != Debug_Constant.S_OK) { return ret; }
                // A name offset missing from the string table throws, and ParseDebugInfo turns
                // that into -1.
                type.Name = string_table[name_offset];

                ret = ReadInt(out type.Type);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out type.Size);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out type.Dim);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out type.Offset);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadPointer(out type.PtrSibling);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadPointer(out type.PtrChild);
                if (ret != Debug_Constant.S_OK) { return ret; }

                byte alias_byte;
                ret = ReadByte(out alias_byte);
                if (ret != Debug_Constant.S_OK) { return ret; }
                // Only a byte value of exactly 1 marks an alias.
                type.IsAlias = (alias_byte == 1);

                ptr_to_type_symbol.Add(ptr, type);
                types.Add(type);
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取段
        /// </summary>
        /// <returns>状态码</returns>
        protected virtual int ReadSections()
        {
            int ret, count;

            ret = ReadInt(out count);
            if (ret != Debug_Constant.S_OK) { return ret; }

            // Each section record holds a pointer, name offset, address, size, bucket pointer,
            // then its symbols and its line records inline.
            for (int index = 0; index < count; index++)
            {
                Section section = new Section();

                uint ptr;
                ret = ReadPointer(out ptr);
                if (ret != Debug_Constant.S_OK) { return ret; }

                int name_offset;
                ret = ReadInt(out name_offset);
                if (ret != Debug_Constant.S_OK) { return ret; }
                section.Name = string_table[name_offset];
                // The startup section is found by name ignoring case; if several match, the last
                // one read is kept.
                if (section.Name.ToUpper() == "_STARTUP" ) { startup_section = section; }

                ret = ReadInt(out section.Address);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out section.Size);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadPointer(out section.PtrBucket);
                if (ret != Debug_Constant.S_OK) { return ret; }

                int symbol_count;
                ret = ReadInt(out symbol_count);
                if (ret != Debug_Constant.S_OK) { return ret; }

                for (int i = 0; i < symbol_count; i++)
                {
                    Symbol symbol;
                    ret = ReadSymbol(out symbol);
                    if (ret != Debug_Constant.S_OK) { return ret; }
                    section.Symbols.Add(symbol);
                }

                int line_number_count;
                ret = ReadInt(out line_number_count);
                if (ret != Debug_Constant.S_OK) { return ret; }

                for (int i = 0; i < line_number_count; i++)
                {
                    LineNumber line_number;
                    ret = ReadLineNumber(out line_number);
                    if (ret != Debug_Constant.S_OK) { return ret; }

                    section.LineNumbers.Add(line_number);
                    // Every line is mapped to the section that contains it, which
                    // GetFunctionNameByLineNumber relies on.
                    line_number_to_section[line_number] = section;
                }

                ptr_to_section.Add(ptr, section);
                sections.Add(section);
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取符号
        /// </summary>
        /// <param name="symbol">得到的符号</param>
        /// <returns>状态码</returns>
        protected virtual int ReadSymbol(out Symbol symbol)
        {
            // A symbol record holds a pointer, name offset, value, kind, type pointer and bucket
            // pointer.
            symbol = new Symbol();

            int ret;
            uint ptr;
            ret = ReadPointer(out ptr);
            if (ret != Debug_Constant.S_OK) { return ret; }

            int name_offset;
            ret = ReadInt(out name_offset);
            if (ret != Debug_Constant.S_OK) { return ret; }
            symbol.Fullname = string_table[name_offset];

            ret = ReadInt(out symbol.Value);
            if (ret != Debug_Constant.S_OK) { return ret; }

            ret = ReadInt(out symbol.Type);
            if (ret != Debug_Constant.S_OK) { return ret; }

            uint type_ptr;
            ret = ReadPointer(out type_ptr);
            if (ret != Debug_Constant.S_OK) { return ret; }
            // Type pointers must refer to types already read; zero leaves Complex_type null.
            if (type_ptr != 0) { symbol.Complex_type = ptr_to_type_symbol[type_ptr]; }

            ret = ReadPointer(out symbol.PtrBucket);
            if (ret != Debug_Constant.S_OK) { return ret; }

            ptr_to_symbol.Add(ptr, symbol);
            symbols.Add(symbol);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取行号
        /// </summary>
        /// <param name="line_number">得到的行号</param>
        /// <returns>状态码</returns>
        protected virtual int ReadLineNumber(out LineNumber line_number)
        {
            // A line record holds a pointer, source line, start address and file name offset;
            // EndAddress is filled in later by UpdateLineNumberAddress.
            line_number = new LineNumber();

            int ret;
            uint ptr;
            ret = ReadPointer(out ptr);
            if (ret != Debug_Constant.S_OK) { return ret; }

            ret = ReadInt(out line_number.Line);
            if (ret != Debug_Constant.S_OK) { return ret; }

            ret = ReadInt(out line_number.StartAddress);
            if (ret != Debug_Constant.S_OK) { return ret; }

            int file_name_offset;
            ret = ReadInt(out file_name_offset);
            if (ret != Debug_Constant.S_OK) { return ret; }
            line_number.Filename = string_table[file_name_offset];

            ptr_to_line_number.Add(ptr, line_number);
            line_numbers.Add(line_number);
            string full_name = Path.GetFullPath(line_number.Filename).ToUpper();
            if (file_line_to_line_number.ContainsKey(full_name) )
            {
                if (!file_line_to_line_number[full_name].ContainsKey(line_number.Line) ||
                    file_line_to_line_number[full_name][line_number.Line].StartAddress > line_number.StartAddress)
                {
                    file_line_to_line_number[full_name][line_number.Line] = line_number;
                }
            }
            else
            {
                var temp = new Dictionary<int, LineNumber>();
                temp[line_number.Line] = line_number;
                 file_line_to_line_number[full_name] = temp;
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取块
        /// </summary>
        /// <returns>状态码</returns>
        protected virtual int ReadBuckets()
        {
            int ret, count;

            ret = ReadInt(out count);
            if (ret != Debug_Constant.S_OK) { return ret; }

            // A bucket record holds a pointer, kind ID, start and end lines, section pointer,
            // parent pointer, child pointers, symbol pointers, file and function name offsets, and
            // line pointers.
            for (int index = 0; index < count; index++)
            {
                Bucket bucket = new Bucket();

                uint ptr;
                ret = ReadPointer(out ptr);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out bucket.ID);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out bucket.Start);
                if (ret != Debug_Constant.S_OK) { return ret; }

                ret = ReadInt(out bucket.End);
                if (ret != Debug_Constant.S_OK) { return ret; }

                UInt32 section_ptr;
                ret = ReadPointer(out section_ptr);
                if (ret != Debug_Constant.S_OK) { return ret; }
                // Sections are already loaded, so the section link is set at once; zero leaves it
                // null.
                if (section_ptr != 0) { bucket.Section = ptr_to_section[section_ptr]; }

                ret = ReadPointer(out bucket.PtrParent);
                if (ret != Debug_Constant.S_OK) { return ret; }

                int children_count;
                ret = ReadInt(out children_count);
                if (ret != Debug_Constant.S_OK) { return ret; }

                for (int i = 0; i < children_count; i++)
                {
                    UInt32 child_ptr;
                    ret = ReadPointer(out child_ptr);
                    if (ret != Debug_Constant.S_OK) { return ret; }
                    // Parent and children are kept as raw pointers because those buckets may not
                    // have been read yet.
                    bucket.ChildrenPtrs.Add(child_ptr);
                }

                int symbol_count;
                ret = ReadInt(out symbol_count);
                if (ret != Debug_Constant.S_OK) { return ret; }

                for (int i = 0; i < symbol_count; i++)
                {
                    UInt32 child_ptr;
                    ret = ReadPointer(out child_ptr);
                    if (ret != Debug_Constant.S_OK) { return ret; }
                    // Symbols were read inside sections, so these pointers can be resolved
                    // immediately.
                    bucket.Symbols.Add(ptr_to_symbol[child_ptr]);
                }

                int name_offset;
                ret = ReadInt(out name_offset);
                if (ret != Debug_Constant.S_OK) { return ret; }
                bucket.Filename = string_table[name_offset];

                ret = ReadInt(out name_offset);
                if (ret != Debug_Constant.S_OK) { return ret; }
                bucket.Function = string_table[name_offset];
                // Blocks without a function name are not indexed; a repeated function name
                // replaces the earlier bucket.
                if (bucket.Function != "")
                {
                    function_to_bucket[bucket.Function] = bucket;
                    if (bucket.Function.ToUpper() == "MAIN")
                    {
                        main_bucket = bucket;
                    }
                }

                int line_count;
                ret = ReadInt(out line_count);
                if (ret != Debug_Constant.S_OK) { return ret; }
                for (int i = 0; i < line_count; i++)
                {
                    UInt32 line_ptr;
                    ret = ReadPointer(out line_ptr);
                    if (ret != Debug_Constant.S_OK) { return ret; }
                    // Each listed line maps to this bucket, overwriting any earlier bucket that
                    // listed the same line.
                    line_number_to_bucket[ptr_to_line_number[line_ptr]] = bucket;
                    bucket.Lines.Add(ptr_to_line_number[line_ptr]);
                }

                ptr_to_bucket.Add(ptr, bucket);
                buckets.Add(bucket);
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 更新从ODS结构描述过来引用
        /// </summary>
        /// <returns>状态码</returns>
        protected int UpdatePointerObject()
        {
            // Type child and sibling links become object references; a zero pointer leaves the
            // link null.
            foreach (TypeSymbol type in types)
            {
                if (type.PtrChild != 0) { type.Child = ptr_to_type_symbol[type.PtrChild]; }
                if (type.PtrSibling != 0) { type.Sibling = ptr_to_type_symbol[type.PtrSibling]; }
            }

            foreach (Section section in sections)
            {
                if (section.PtrBucket != 0) { section.Bucket = ptr_to_bucket[section.PtrBucket]; }
            }

            // Symbols without a bucket are treated as assembly symbols and filed by
            // UpdateAsmSymbol.
            foreach (Symbol symbol in symbols)
            {
                if (symbol.PtrBucket != 0) { symbol.Bucket = ptr_to_bucket[symbol.PtrBucket]; }
                else
                {
                    UpdateAsmSymbol(symbol);
                }
            }

            // Buckets without a parent are the roots of the scope trees.
            List<Bucket> parents = new List<Bucket>();

            foreach (Bucket loop in buckets)
            {
                Bucket bucket = loop;
                if (bucket.PtrParent != 0)
                {
                    bucket.Parent = ptr_to_bucket[bucket.PtrParent];
                }
                else
                {
                    parents.Add(bucket);
                }

                foreach (UInt32 child_prt in bucket.ChildrenPtrs)
                {
                    bucket.Children.Add(ptr_to_bucket[child_prt]);
                }
            }

            // Old-version files recompute bucket end lines from the line data, starting at each
            // root.
            if (file_version == Debug_Constant.OLD_VERSION)
            {
                foreach (Bucket loop in parents)
                {
                    Bucket bucket = loop;
                    UpdateBucketEnd(bucket);
                }
            }

            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 更新块结束值
        /// </summary>
        /// <param name="bucket">需要处理的块</param>
        private void UpdateBucketEnd(Bucket bucket)
        {
            // Post-order: each child's End is computed first and counted along with this bucket's
            // own line numbers.
            List<int> line_numbers = new List<int>();

            foreach (LineNumber loop in bucket.Lines)
            {
                LineNumber line = loop;
                line_numbers.Add(line.Line);
            }

            foreach (Bucket loop in bucket.Children)
            {
                UpdateBucketEnd(loop);
                line_numbers.Add(loop.End);
            }

            if (bucket.Start == 0) { bucket.End = 100000; }
            else if (bucket.Start == -1) { bucket.End = -1; }
            else
            {
                int max = 0;
                foreach ( int i in line_numbers )
                {
                    if (max < i) { max = i; }
                }
                bucket.End = max;
            }
        }

        /// <summary>
        /// 更新函数所在的块名
        /// </summary>
        /// <returns>状态码</returns>
        protected int UpdateBucketFunctions()
        {
            // Every descendant of a function's bucket takes that function's name, so blocks nested
            // inside it report the function.
            foreach (Bucket function_bucket in function_to_bucket.Values)
            {
                UpdateChildrenFunctions(function_bucket);
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 更新所有子块为父块函数名
        /// </summary>
        /// <param name="bucket">父块</param>
        protected void UpdateChildrenFunctions(Bucket bucket)
        {
            foreach (Bucket child_bucket in bucket.Children)
            {
                child_bucket.Function = bucket.Function;
                UpdateChildrenFunctions(child_bucket);
            }
        }

        /// <summary>
        /// 找到包含某行信息的最底层块
        /// </summary>
        /// <param name="bucket">父块入口</param>
        /// <param name="line_number">需要寻找的行信息</param>
        /// <param name="bottom_bucket">找到的最底层块</param>
        /// <returns>状态码</returns>
        private int FindBottomBucket(Bucket bucket, LineNumber line_number, out Bucket bottom_bucket)
        {
            // Returns the deepest bucket whose Start..End line range contains the line, checking
            // children in order; status 0 means found.
            if (bucket.Start > line_number.Line || bucket.End < line_number.Line) { bottom_bucket = null; return -1; }

            foreach (Bucket child in bucket.Children)
            {
                if (FindBottomBucket(child, line_number, out bottom_bucket) == 0) { return Debug_Constant.S_OK; }
            }

            bottom_bucket = bucket;
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 将每一个段里的行信息按照行信息排序
        /// </summary>
        /// <returns>状态码</returns>
        protected int UpdateSectionLineNumbers()
        {
            foreach (Section section in sections)
            {
                // Sorted by start address and then by source line, so records sharing an address
                // sit together in line order.
                section.LineNumbers.Sort(new Comparison<LineNumber>(SortLineNumberByAddress));
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 更新main函数调用之前的信息以作充血C汇编行
        /// </summary>
        /// <returns>状态码</returns>
        protected virtual int UpdateLineNumberForStartup()
        {
            // Adds a line record covering the whole startup section that maps to main's first
            // line, so PCs in startup code resolve to main; it uses main_bucket, which must exist
            // whenever a _STARTUP section does.
            if (startup_section != null)
            {
                LineNumber line = new LineNumber();
                line.StartAddress = startup_section.Address;
                // Same Size / 2 halving as the other ranges: a section at 0 of size 0x40 covers 0
                // to 0x1F.
                line.EndAddress = startup_section.Address + startup_section.Size / 2 - 1;
                line.Filename = main_bucket.Filename;
                line.Line = main_bucket.Start;
                line.InStartup = true;

                Tuple<int, int> tuple = new Tuple<int, int>(line.StartAddress, line.EndAddress);
                pc_to_line_number[tuple] = line;
                line_number_to_section[line] = startup_section;
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 更新行信息对应的结束地址
        /// </summary>
        /// <returns>状态码</returns>
        protected virtual int UpdateLineNumberAddress()
        {
            // Assembly lines get a one-address range, start equal to end.
            if (file_type == Debug_Constant.S_ASMType)
            {
                foreach (Section section in sections)
                {
                    foreach (LineNumber line_number in section.LineNumbers)
                    {
                        line_number.EndAddress = line_number.StartAddress;
                        Tuple<int, int> tuple = new Tuple<int, int>(line_number.StartAddress, line_number.EndAddress);
                        pc_to_line_number[tuple] = line_number;
                    }
                }
            }
            else
            {
                foreach (Section section in sections)
                {
                    List<LineNumber> line_numbers = section.LineNumbers;
                    // First pass: runs of adjacent records with the same start address are grouped
                    // as index lists, so indexes 3, 4 and 5 sharing one address form [3, 4, 5].
                    List<List<int>> repeat_positions = new List<List<int>>();
                    for (int i = 0; i < line_numbers.Count; i++)
                    {
                        if (i != line_numbers.Count - 1)
                        {
                            if (line_numbers[i].StartAddress == line_numbers[i + 1].StartAddress)
                            {
                                bool have_added = false;
                                foreach (var elem in repeat_positions)
                                {
                                    var list = elem;
                                    if (list.Contains(i))
                                    {
                                        have_added = true;
                                        list.Add(i + 1);
                                        break;
                                    }
                                }

                                if (!have_added)
                                {
                                    List<int> new_repeat = new List<int>();
                                    new_repeat.Add(i);
                                    new_repeat.Add(i + 1);
                                    repeat_positions.Add(new_repeat);
                                }

                            }
                        }
                    }

                    for (int loop_index = 0; loop_index < line_numbers.Count; loop_index++)
                    {
                        List<int> related_list = null;
                        foreach (List<int> elem in repeat_positions)
                        {
                            if (elem.Contains(loop_index))
                            {
                                related_list = elem;
                                break;
                            }
                        }

                        // Except in sections whose names start with INT_ENTRY, the first line is
                        // moved back to the section start so the whole section is covered.
                        if (!section.Name.StartsWith("INT_ENTRY"))
                        {
                            if (loop_index == 0)
                            {
                                line_numbers[loop_index].StartAddress = section.Address;
                            }
                        }

                        // A single line ends just before the next line starts, and the last line
                        // ends at Address + Size / 2 - 1: lines at 0x100, 0x104 and 0x10A in a
                        // section at 0x100 of size 0x20 cover 0x100-0x103, 0x104-0x109 and
                        // 0x10A-0x10F.
                        if (related_list == null)
                        {
                            if (loop_index == line_numbers.Count - 1)
                            {
                                line_numbers[loop_index].EndAddress = section.Address + section.Size / 2 - 1;
                            }
                            else
                            {
                                line_numbers[loop_index].EndAddress = line_numbers[loop_index + 1].StartAddress - 1;
                            }
                            Tuple<int, int> tuple = new Tuple<int, int>(line_numbers[loop_index].StartAddress, line_numbers[loop_index].EndAddress);
                            pc_to_line_number[tuple] = line_numbers[loop_index];
                        }
                        else
                        {
                            // A group gets one shared range ending just before the first line
                            // after the group, and that range maps to the group's last record, the
                            // highest source line after sorting.
                            int bottom_index = related_list[related_list.Count - 1];
                            if (related_list[related_list.Count - 1] == line_numbers.Count - 1)
                            {
                                line_numbers[bottom_index].EndAddress = section.Address + section.Size / 2 - 1;
                            }
                            else
                            {
                                line_numbers[bottom_index].EndAddress = line_numbers[bottom_index + 1].StartAddress - 1;
                            }

                            foreach (var k in related_list)
                            {
                                line_numbers[k].StartAddress = line_numbers[loop_index].StartAddress;
                                line_numbers[k].EndAddress = line_numbers[bottom_index].EndAddress;
                            }

                            Tuple<int, int> tuple = new Tuple<int, int>(line_numbers[loop_index].StartAddress, line_numbers[loop_index].EndAddress);
                            pc_to_line_number[tuple] = line_numbers[bottom_index];

                            // The loop continues after the group, since all its members were just
                            // handled.
                            loop_index = bottom_index;
                        }
                    }
                }
            }
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// Names starting with '$' are filed under the upper-cased text between the first and
        /// second '$', so "$file$label" goes under "FILE"; other names go under "#GLOBAL#".
        /// </summary>
        public int UpdateAsmSymbol(Symbol symbol)
        {
            if (symbol.Fullname.StartsWith("$"))
            {
                var fullname = symbol.Fullname.Split('$')[1].ToUpper();

                if (asm_symbols.ContainsKey(fullname))
                {
                    asm_symbols[fullname].Add(symbol);
                }
                else
                {
                    var list = new List<Symbol>();
                    list.Add(symbol);
                    asm_symbols[fullname] = list;
                }
            }
            else
            {
                if (asm_symbols.ContainsKey("#GLOBAL#"))
                {
                    asm_symbols["#GLOBAL#"].Add(symbol);
                }
                else
                {
                    var list = new List<Symbol>();
                    list.Add(symbol);
                    asm_symbols["#GLOBAL#"] = list;
                }
            }

            return Debug_Constant.S_OK;
        }
        
        protected int RemoveAsmRepeatSymbols()
        {
            // Walks the globals backwards so RemoveAt does not shift entries still to be visited;
            // a global is dropped when some file-local symbol has the same short name after its
            // last '$' and the same value, compared case-sensitively here.
            if ( asm_symbols.ContainsKey("#GLOBAL#"))
            {
                int original_num = asm_symbols["#GLOBAL#"].Count;
                for ( int global_index = original_num - 1; global_index >= 0; global_index--)
                {
                    Symbol symbol = asm_symbols["#GLOBAL#"][global_index];
                    bool have_discovered = false;

                    foreach (var loop in asm_symbols)
                    {
                        var name = loop;
                        if (name.Key != "#GLOBAL#")
                        {
                            foreach (var local_symbol in name.Value)
                            {
                                var local = local_symbol;
                                string[] need_to_be_remove = local.Fullname.Split('$');
                                string short_name = need_to_be_remove[need_to_be_remove.Length - 1];
                                if (symbol.Fullname == short_name)
                                {
                                    if (symbol.Value == local.Value)
                                    {
                                        have_discovered = true;
                                        asm_symbols["#GLOBAL#"].RemoveAt(global_index);
                                        break;
                                    }
                                }
                            }

                            if (have_discovered)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return 0;
        }

        protected int LoadAsmRela()
        {
            // The relation file sits beside the debug file with its extension replaced, so
            // "prog.idb" is paired with "prog.asm.rela".
            string rela_filename = Path.ChangeExtension(debug_file, "asm.rela");
            if (File.Exists(rela_filename))
            {
                StreamReader stream = File.OpenText(rela_filename);
                string line = stream.ReadLine();
                // Lines are read in pairs, a key line then its value line; reading stops at end of
                // file or at a blank key line, and a missing value becomes an empty string.
                while (line != null && line.Trim() != "")
                {
                    string value = stream.ReadLine();
                    if (value == null) { value = ""; }
                    asm_rela[line] = value;
                    line = stream.ReadLine();
                }
                stream.Close();
            }
            return 0;
        }

        /// <summary>
        /// 按照行信息的行号排序
        /// </summary>
        /// <param name="line1">行信息1</param>
        /// <param name="line2">行信息2</param>
        /// <returns>排序结果</returns>
        private int SortLineNumberByLine(LineNumber line1, LineNumber line2)
        {
            // Orders by source line; equal lines are reported as 1, so ties are never treated as
            // equal.
            if (line1.Line < line2.Line) { return -1; }
            return 1;
        }

        /// <summary>
        /// 按照行信息的地址排序
        /// </summary>
        /// <param name="line1">行信息1</param>
        /// <param name="line2">行信息2</param>
        /// <returns>排序结果</returns>
        private int SortLineNumberByAddress(LineNumber line1, LineNumber line2)
        {
            // Orders by start address, breaking ties by source line, which keeps records that
            // share an address in line order.
            if ( line1.StartAddress < line2.StartAddress ) { return -1; }
            else if (line1.StartAddress == line2.StartAddress) { return SortLineNumberByLine(line1, line2); }
            else { return 1; }
        }

        /// <summary>
        /// 读取一个字节
        /// </summary>
        /// <param name="value">得到的字节值</param>
        /// <returns>状态码</returns>
        protected int ReadByte(out byte value)
        {
            // Every reader checks bounds first; on overrun it returns 262402 with a zero value and
            // leaves buffer_index where it was.
            if (buffer_index + sizeof(byte) > debug_info_buffer.Length)
            {
                value = 0;
                return 262402;
            }
            value = debug_info_buffer[buffer_index];
            buffer_index += sizeof(byte);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取2个字节
        /// </summary>
        /// <param name="value">得到的字节值</param>
        /// <returns>状态码</returns>
        protected int ReadInt16(out Int16 value)
        {
            if (buffer_index + sizeof(Int16) > debug_info_buffer.Length)
            {
                value = 0;
                return 262402;
            }
            // Reads two bytes in host byte order and advances by two.
            value = BitConverter.ToInt16(debug_info_buffer, buffer_index);
            buffer_index += sizeof(Int16);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取4个字节
        /// </summary>
        /// <param name="value">得到的字节值</param>
        /// <returns>状态码</returns>
        protected int ReadInt(out int value)
        {
            if (buffer_index + sizeof(int) > debug_info_buffer.Length)
            {
                value = 0;
                return 262402;
            }
            // Reads four bytes in host byte order and advances by four; counts, offsets and most
            // record fields use this width.
            value = BitConverter.ToInt32(debug_info_buffer, buffer_index);
            buffer_index += sizeof(int);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取一个指针值
        /// </summary>
        /// <param name="value">得到的指针值</param>
        /// <returns>状态码</returns>
        protected int ReadPointer(out UInt32 value)
        {
            if (buffer_index + sizeof(UInt32) > debug_info_buffer.Length)
            {
                value = 0;
                return 262402;
            }
            // Pointers in the file always take four bytes, whatever the target pointer width set
            // from metadata.
            value = BitConverter.ToUInt32(debug_info_buffer, buffer_index);
            buffer_index += sizeof(UInt32);
            return Debug_Constant.S_OK;
        }

        /// <summary>
        /// 读取一个字符串
        /// </summary>
        /// <param name="value">得到的字符串</param>
        /// <returns>状态码</returns>
        private int ReadString(out string value)
        {
            int length;
            // Strings are a 32-bit length followed by that many bytes with no terminator; a length
            // of zero or less yields an empty string and consumes nothing more.
            int ret = ReadInt(out length);
            if (ret != Debug_Constant.S_OK) { value = ""; return ret; }

            if (length > 0)
            {
                if (buffer_index + length > debug_info_buffer.Length)
                {
                    value = "";
                    return 262402;
                }

                // The bytes are decoded with the code page named by Rpc.CP_GB2312.
                value = Encoding.GetEncoding(Rpc.CP_GB2312).GetString(debug_info_buffer, buffer_index, (int)length);
                buffer_index += (int)length;
                return Debug_Constant.S_OK;
            }
            else
            {
                value = "";
                return Debug_Constant.S_OK;
            }
        }
    }
}
