/*
 * Reads a disassembly reply into instruction objects, either as a flat list or as source-line
 * groups. MIAsm turns one instruction tuple into its fields: a hex address, a decimal offset, the
 * function name, raw bytes from the opcode text, and the instruction text split into opcode and
 * arguments. MIDataDisassembleInfo parses eagerly in its constructor. It looks at every asm_insns
 * list in the reply. Named src_and_asm_line results become MISrcAsm entries and set mixed mode.
 * Bare tuple values become MIAsm entries, which are indexed by address for GetMIAsm. toString
 * renders whichever form mixed selects.
 */
using System;                                                              
using System.Text;
using System.Collections.Generic;

/**
 * @file MIDataDisassembleInfo.cs
 * @brief 反汇编扥命令的结果类型
 *
 * 此文件实现CMI返回类型中反汇编等信息的接口
 */
namespace draleLia.iDebugger32.MI
{
    /*----------- sub class MIAsm -----------*/
    /**
     * @fn public class MIAsm
     * @brief 定义关于反汇编等命令其中结果中的汇编指令结构
     *
     * 保存反汇编结果的中的汇编指令结构，以供反汇编之后的处理。
     */
    public class MIAsm
    {
        /// <summary>
        /// Filled only from an "address" result parsed as hex; stays 0 if the tuple has none.
        /// </summary>
        long                            address;        /*!< 汇编指令的地址 */
        long                            offset;         /*!< 汇编指令的偏移量 */
        string                          function = "";  /*!< 汇编指令对应的函数名 */
        string                          opcode   = "";/*!< 汇编指令名（操作码） */
        string                          args     = "";    /*!< 汇编指令的参数 */
        /// <summary>
        /// Stays null unless the tuple has an "opcode" result, and GetRawCodes then returns that
        /// null.
        /// </summary>
        List<byte>                      raw_codes = null;/*!< 汇编指令的原始码 */
        string                          file   = "";/*!< 汇编指令对应的文件 */
        /// <summary>
        /// Parse never sets file or line; only SetLineInfo does, so both keep "" and 0 until a
        /// caller supplies them.
        /// </summary>
        int                             line = 0;/*!< 汇编指令对应的行 */

        /**
         * @fn public MIAsm(MITuple tuple)
         * @brief 构造函数
         *
         * 构造汇编指令，保存其信息。
         *
         * \param tuple 代表汇编指令的MITuple。
         */
        public MIAsm(MITuple tuple)
        {
            Parse(tuple);
        }

        /// <summary>
        /// Lets a caller attach the source position after construction, since the instruction tuple
        /// itself gives none.
        /// </summary>
        public void SetLineInfo(string file, int line)
        {
            this.file = file;
            this.line = line;
        }
        public string GetFile()
        {
            return file;
        }

        public int GetLine()
        {
            return line;
        }

        /**
         * @fn public long GetAddress()
         * @brief 得到汇编指令地址
         *
         * @return long 汇编指令在内存中的地址
         */ 
        public long GetAddress()
        {
            return address;
        }

        /**
         * @fn public string GetFunction()
         * @brief 得到汇编指令对应的函数名
         *
         * @return string 函数名称
         */ 
        public string GetFunction()
        {
            return function;
        }

        /**
         * @fn public long GetOffset()
         * @brief 得到汇编指令的偏移量
         *
         * @return long 汇编指令的偏移量
         */ 
        public long GetOffset()
        {
            return offset;
        }

        /**
         * @fn public string GetInstruction()
         * @brief 得到汇编指令的指令部分
         *
         * 得到汇编指令的指令部分，包括汇编指令名（操作码）和参数
         *
         * @return string 汇编指令
         */ 
        public string GetInstruction()
        {
            // Always joins with one space, so an instruction with no arguments comes back as e.g.
            // "nop " with a trailing space.
            return opcode + " " + args;
        }

        /**
         * @fn public List<byte> GetRawCodes()
         * @brief 得到汇编指令的原始码
         *
         * 得到汇编指令的编译生成的原始序列
         *
         * @return List<byte> 汇编指令的原生序列
         */
        public List<byte> GetRawCodes()
        {
            return raw_codes;
        }

        /**
         * @fn public string toString()
         * @brief 得到汇编指令的字符表示。
         *
         * @return string 返回一个表示当前汇编指令的字符串
         */
        public string toString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            

            // The address is written as lowercase hex without a prefix, e.g. 4096 becomes "1000",
            // while the offset is written in decimal.
            sb.Append("address=\"" + Convert.ToString(address, 16) + "\"");
            sb.Append(",func-name=\"" + function + "\"");
            sb.Append(",offset=\"").Append(offset).Append('\"');
            sb.Append(",inst=\"" + GetInstruction() + "\""); 
            
            sb.Append('}');
            
            return sb.ToString();
        }

        /** 
         * @fn private void Parse(MITuple tuple)
         * @brief 转化MITuple
         * 
         * 转化MITuple至MIAsm中的各个域中
         */
        private void Parse(MITuple tuple)
        {
            MIResult[] results = tuple.GetMIResults();
            for (int i = 0; i < results.Length; ++i)
            {
                String var = results[i].GetVariable();
                MIValue v = results[i].GetMIValue();
                String str = "";
                // Only MIConst values supply text; any other value leaves str empty, which makes
                // the numeric branches below throw.
                if (v != null && v.GetType().Name == "MIConst")
                {
                    str = ((MIConst)v).GetCString();
                }
                // Names are matched by prefix and the first matching branch wins, so a name such
                // as "offset2" is treated as "offset".
                if (var.StartsWith("address"))
                {
                    try
                    {
                        // Base-16 Convert accepts an optional 0x prefix, e.g. "0x08000100" gives
                        // 134217984; any failure, an empty value included, is rethrown as a plain
                        // Exception carrying the text.
                        address = Convert.ToInt64(str.Trim(), 16);
                    }
                    catch (Exception)
                    {
                        throw new Exception("invalid hex format: " + str);
                    }
                }
                else if (var.StartsWith("func-name"))
                {
                    function = str;
                }
                else if (var.StartsWith("offset"))
                {
                    try
                    {
                        // The offset is read as decimal, so "+12"-style or hex text fails and is
                        // rethrown like the address.
                        offset = Convert.ToInt64(str.Trim());
                    }
                    catch (Exception)
                    {
                        throw new Exception("invalid hex format: " + str);
                    }
                }
                else if (var.StartsWith("opcode"))
                {
                    // Assumes the opcode value is an MIConst; any other value makes this cast
                    // throw.
                    str = ((MIConst)v).GetString();
                    // Splitting on single spaces can leave empty pieces for repeated spaces; those
                    // are skipped below.
                    String [] opcodes = str.Split(new char []{' '});
                    List<byte> lst = new List<byte>();
                    foreach (String op in opcodes)
                    {
                        if (op.Trim() != "")
                        {
                            String hex = op;
                            // Each token is cut into two-digit pairs from the left, with the
                            // remainder as the last byte: "4883ec" gives 0x48, 0x83, 0xEC, and
                            // "abc" gives 0xAB then 0x0C.
                            while(hex.Length > 2)
                            {
                                lst.Add(Convert.ToByte(hex.Substring(0, 2), 16));
                                hex = hex.Substring(2);
                            }
                            lst.Add(Convert.ToByte(hex, 16));
                        }
                    }
                    raw_codes = lst;
                }
                else if (var.StartsWith("inst"))
                {
                    str = ((MIConst)v).GetString();
                    Char [] chars = str.ToCharArray();
                    // The opcode is the first run of characters above ' ', so tabs and other
                    // control characters also end it; text that starts with whitespace gives an
                    // empty opcode.
                    int pos = 0;
                    for (; pos < chars.Length; pos++)
                    {
                        if (chars[pos] <= ' ')
                            break;
                    }
                    opcode = str.Substring(0, pos);
                    // Skips the whitespace gap so args starts at the first visible character, e.g.
                    // "mov\tr0, r1" gives opcode "mov" and args "r0, r1".
                    for (; pos < chars.Length; pos++)
                    {
                        if (chars[pos] > ' ')
                            break;
                    }
                    // When nothing follows the opcode, args keeps its "" initializer.
                    if (pos < chars.Length)
                        args = str.Substring(pos);
                }
            }
        }
        public string getArgs()
        {
            return args;
        }
        public string getOpcode()
        {
            return opcode;
        }

    } /*! MIAsm */


    /**
     * @class MIDataDisassembleInfo
     * @brief 定义关于反汇编等执行命令的结果类型
     *
     * 保存反汇编等执行结果的结构，以供反汇编之后的处理。
     */
    public class MIDataDisassembleInfo : MIInfo
    {
        /// <summary>
        /// After Parse both arrays are non-null; src_asm is filled only in mixed mode and asm only
        /// otherwise.
        /// </summary>
        MISrcAsm[] src_asm;
        MIAsm[] asm;
        bool mixed;
        /// <summary>
        /// Keyed by instruction address; if two instructions share an address, the later one
        /// overwrites the earlier.
        /// </summary>
        private Dictionary<long, MIAsm> addr_to_asm = null;

        /**
         * @fn public MIDataDisassembleInfo(MIOutput rr)
         * @brief MIType标准接口
         *
         * @param rr mi2控制器给出的执行回应
         */
        public MIDataDisassembleInfo(MIOutput rr) 
        {
            // The map must exist before Parse runs, because Parse fills it.
            addr_to_asm = new Dictionary<long, MIAsm>();
            miOutput = rr;
            // Stays false unless a list carries named results; Parse may set it either way.
            mixed = false;
            Parse();
        }

        /**
         * @fn public MIAsm[] GetMIAsms()
         * @brief 得到反汇编后的汇编指令集
         * 
         * @return MIAsm[] 反汇编后的汇编指令集
         */
        public MIAsm[] GetMIAsms()
        {
            return asm;
        }

        /**
         * @fn public bool IsMixed()
         * @brief 是否为源代码显示模式
         *
         * @return bool 是否为源代码显示模式
         */
        public bool IsMixed()
        {
            return mixed;
        }

        /**
         * @fn public MISrcAsm[] GetMISrcAsms()
         * @brief 得到反汇编后的源代码行对应的类
         *
         * @return MISrcAsm[] 反汇编后的源代码行对应的类
         */ 
        public MISrcAsm[] GetMISrcAsms()
        {
            return src_asm;
        }

        /**
         * @fn public MIAsm GetMIAsm(int address)
         * @brief 按地址查找汇编指令
         *
         */
        public MIAsm GetMIAsm(int address)
        {
            // The int argument widens to the long key, so only addresses within int range can be
            // found; an unknown address returns null.
            if (addr_to_asm.ContainsKey(address))
            {
                return addr_to_asm[address];
            }
            return null;
        }

        /**
         * @fn public string toString()
         * @brief 反汇编分析结果的字符表示
         * @return string 当前反汇编分析结果的字符串
         */
        public override string toString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("asm_insns=[");
            // Only the array chosen by mixed is rendered, as asm_insns=[{...},{...}]; the other
            // array is ignored.
            if (this.IsMixed())
            {
                MISrcAsm[] u1 = this.GetMISrcAsms();  
                
                for (int i = 0; i < u1.Length; ++i)
                {
                    // A comma goes before every element except the first, so an empty array
                    // renders as "asm_insns=[]".
                    if (i != 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(u1[i].toString());
                }
            } 
            else
            {
                MIAsm[] u2 = this.GetMIAsms();
                for (int i = 0; i < u2.Length; ++i)
                {
                    if (i != 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(u2[i].toString());
                }
            }
            sb.Append("]");
            
            return sb.ToString();
        }

        /**
         * @fn void Parse()
         * @brief 转化MIOutput
         *
         * 转化MIOutput至MIDataDisassembleInfo中反汇编结果的字段，以供存取
         */
        void Parse()
        {
            List<MIAsm> asmList = new List<MIAsm>();
            List<MISrcAsm> srcList = new List<MISrcAsm>();
            // A reply that is not done, or has no result record, leaves both arrays empty.
            if (IsDone())
            {
                MIOutput o	= GetMIOutput();
                MIResultRecord rr = o.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult []results = rr.GetMIResults();
                    for (int i = 0; i < results.Length; ++i)
                    {
                        String var = results[i].GetVariable();
                        if (var.StartsWith("asm_insns"))
                        {
                            MIValue v	   = results[i].GetMIValue(); 
                            // Only an MIList value is parsed; any other value under asm_insns is
                            // skipped.
                            if (v.GetType().Name == "MIList")
                            {
                                Parse((MIList)v, srcList, asmList);
                            }
                        }
                    }
                }
            }
            
            // ToArray runs on every path, so the getters never return null after construction.
            src_asm = srcList.ToArray();
            asm = asmList.ToArray();
        }/*! Parse() */
        void Parse(MIList list, List<MISrcAsm> srcList, List<MIAsm> asmList)
        {

            // One list may carry named results for mixed mode, bare values for plain mode, or
            // both; both are examined in turn.
            MIResult[] res = list.GetMIResults();
            if (res != null)
            {
                if (res.Length != 0)
                {
                    for (int i = 0; i < res.Length; ++i)
                    {
                        string var = res[i].GetVariable();
                        if (var.StartsWith("src_and_asm_line"))
                        {
                            MIValue v = res[i].GetMIValue();
                            if (v.GetType().Name == "MITuple")
                            {
                                srcList.Add(new MISrcAsm((MITuple)v));  
                            }
                        }
                    }
                    // Mixed is set whenever the named-result array is non-empty, even if none of
                    // its entries was a src_and_asm_line tuple.
                    mixed = true;
                }
            }

            MIValue[] vals = list.GetMIValues();
            if (vals != null)
            {
                if (vals.Length != 0)
                {
                    for (int i = 0; i < vals.Length; ++i)
                    {
                        if (vals[i].GetType().Name == "MITuple")
                        {
                            asmList.Add(new MIAsm((MITuple)vals[i])); 
                        }
                    }
                    // This runs after the named-result step, so a list holding both kinds ends
                    // with mixed false.
                    mixed = false;
                    // The last parsed instruction is dropped whenever at least two are collected,
                    // e.g. 5 tuples keep 4 and 1 tuple keeps 1. Because asmList gathers entries
                    // from every asm_insns list, each list trims the last entry of the whole
                    // collection so far.
                    if (asmList.Count > 1)
                    {
                        asmList.RemoveAt(asmList.Count - 1);
                    }

                    // Every entry gathered so far is indexed, so earlier lists are indexed again;
                    // the dropped instruction is never added to the map.
                    foreach (MIAsm asm in asmList)
                    {
                        addr_to_asm[asm.GetAddress()] = asm;
                    }
                }
            }

        } /*! Parse() */
    } /*! MIDataDisassembleInfo */
 
} /*! namespace */
