/*
 * Holds one disassembled instruction built from an MI tuple. The constructor walks the tuple's
 * results and fills in the address, function, offset, raw opcode bytes and the instruction text
 * split into mnemonic and arguments. Source file and line are not in the tuple; SetLineInfo
 * attaches them afterwards. toString renders the address, function, offset and instruction back
 * into MI-like text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIAsm
    {
        private long address;
        private string function = "";
        private long offset;
        private string opcode = "";
        private string args = "";
        /// <summary>
        /// Stays null unless the tuple carried an "opcode" result.
        /// </summary>
        private List<byte> raw_codes;
        private string file = "";
        private int line;

        public MIAsm(MITuple tuple)
        {
            Parse(tuple);
        }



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

        public long GetAddress()
        {
            return address;
        }

        public string GetFunction()
        {
            return function;
        }

        public long GetOffset()
        {
            return offset;
        }

        /// <summary>
        /// Joins mnemonic and arguments with one space, so an instruction with no arguments ends in
        /// a trailing space.
        /// </summary>
        public string GetInstruction()
        {
            return opcode + " " + args;
        }

        public List<byte> GetRawCodes()
        {
            return raw_codes;
        }

        public string toString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('{');
            // The address is written in lowercase hex with no 0x prefix, so 4096 becomes "1000".
            // The raw bytes and the file and line are not included.
            sb.Append("address=\"" + Convert.ToString(address, 16) + "\"");
            sb.Append(",func-name=\"" + function + "\"");
            sb.Append(",offset=\"").Append(offset).Append('\"');
            sb.Append(",inst=\"" + GetInstruction() + "\"");
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Variables are matched by prefix (StartsWith), and unknown variables are ignored. Only
        /// MIConst values give val_str; any other value leaves it empty.
        /// </summary>
        private void Parse(MITuple tuple)
        {
            MIResult[] results = tuple.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string var = results[i].GetVariable();
                MIValue val = results[i].GetMIValue();
                string val_str = "";
                if (val != null && val.GetType().Name == "MIConst")
                {
                    val_str = ((MIConst)val).GetCString();
                }
                if (var.StartsWith("address"))
                {
                    try
                    {
                        // Base-16 Convert accepts an optional 0x prefix, so "0x08000100" parses to
                        // 134217984.
                        address = System.Convert.ToInt64(val_str.Trim(), 16);
                    }
                    catch (Exception)
                    {
                        throw new Exception("invalid hex format: " + val_str);
                    }
                }
                else if (var.StartsWith("func-name"))
                {
                    function = val_str;
                }
                else if (var.StartsWith("offset"))
                {
                    try
                    {
                        // The offset is parsed as decimal, so "12" gives 12.
                        offset = Convert.ToInt64(val_str.Trim());
                    }
                    catch (Exception)
                    {
                        throw new Exception("invalid hex format: " + val_str);
                    }
                }
                else if (var.StartsWith("opcode"))
                {
                    val_str = ((MIConst)val).GetString();
                    // Each space-separated token is cut into two-character hex bytes, so "558b e5"
                    // yields 0x55, 0x8b, 0xe5. An odd-length token such as "abc" leaves its last
                    // single digit as its own byte, giving 0xab and 0x0c.
                    string[] opcodes = val_str.Split(' ');
                    List<byte> opcode_list = new List<byte>();
                    foreach (string one in opcodes)
                    {
                        if (one.Trim() != "")
                        {
                            string str = one;
                            while (str.Length > 2)
                            {
                                opcode_list.Add(Convert.ToByte(str.Substring(0, 2), 16));
                                str = str.Substring(2);
                            }
                            opcode_list.Add(Convert.ToByte(str, 16));
                        }
                    }
                    raw_codes = opcode_list;
                }
                else if (var.StartsWith("inst"))
                {
                    val_str = ((MIConst)val).GetString();
                    char[] codes = val_str.ToCharArray();
                    int it;
                    // The mnemonic is the run of characters above ASCII 32 (space). The second
                    // loop skips the whitespace and control characters after it, and whatever
                    // remains is args, so "mov r0, r1" gives "mov" and "r0, r1".
                    for (it = 0; it < codes.Length && codes[it] > 32; it++)
                    {
                        ;
                    }
                    opcode = val_str.Substring(0, it);
                    for (; it < codes.Length && ((codes[it] >= 0 && codes[it] <= 32)); it++)
                    {
                        ;
                    }

                    // If the text has no arguments, args keeps its empty default.
                    if (it < codes.Length)
                    {
                        args = val_str.Substring(it);
                    }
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
    }
}
