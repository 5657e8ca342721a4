/*
 * Turns one GDB/MI frame tuple into typed fields and can print it back in MI-like form. Parse
 * walks the tuple's results, takes the C-string text of each constant value, and matches the
 * result name by prefix to level, addr, func, file or line. A number that fails to parse leaves
 * its field at 0, and a function name starting with "??" is stored as empty.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIFrame
    {
        public MIFrame(MITuple tuple)
        {
            Parse(tuple);
        }
        public string GetFile()
        {
            return file;
        }
        public string GetFunction()
        {
            return func;
        }
        public int GetLine()
        {
            return line;
        }
        public long GetAddress()
        {
            return addr;
        }
        public int GetLevel()
        {
            return level;
        }
        /// <summary>
        /// The address is printed in lowercase hex without a 0x prefix, so 0x8000ABC becomes
        /// addr="8000abc".
        /// </summary>
        public string toString()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("level=\"" + level + "\"");
            buffer.Append(",addr=\"" + Convert.ToString(addr, 16) + "\"");
            buffer.Append(",func=\"" + func + "\"");
            buffer.Append(",file=\"" + file + "\"");
            buffer.Append(",line=\"").Append(line).Append('"');
            return buffer.ToString();
        }

        private void Parse(MITuple tuple)
        {
            MIResult[] results = tuple.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string var = results[i].GetVariable();
                MIValue val = results[i].GetMIValue();
                string val_str = "";
                // Only MIConst values give text; any other value kind leaves val_str empty, so
                // numeric fields keep their values and text fields become empty.
                if (val != null && val.GetType().Name == "MIConst")
                    val_str = ((MIConst)val).GetCString();
                // Matching is by prefix, and a later matching result overwrites an earlier one.
                if(var.StartsWith("level"))
                {
                    try
                    {
                        level = Convert.ToInt32(val_str.Trim());
                    }
                    catch(Exception)
                    {
                    }
                }
                else if(var.StartsWith("addr"))
                {
                    try
                    {
                        // Parsed as base 16, and Convert accepts an optional 0x prefix, so
                        // "0x08000134" gives 0x8000134.
                        addr = Convert.ToInt64(val_str.Trim(), 16);
                    }
                    catch(Exception)
                    {
                    }
                }
                else if(var.StartsWith("func"))
                {
                    // A function shown as "??" is treated as unknown and stored as an empty name.
                    func = (val_str != null && val_str.StartsWith("??")) ? "" : val_str;
                }
                else if(var.StartsWith("file"))
                {
                    file = val_str;
                }
                else if(var.StartsWith("line"))
                {
                    try
                    {
                        line = Convert.ToInt32(val_str.Trim());
                    }
                    catch(Exception)
                    {
                    }
                }
            }
        }

        private int level;
        private long addr;
        private int line;
        private string func = "";
        private string file = "";
    }
}
