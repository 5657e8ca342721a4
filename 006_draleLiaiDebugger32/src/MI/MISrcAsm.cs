/*
 * Reads one src_and_asm_line tuple from a mixed source and disassembly listing: the source line,
 * the file, and the line_asm_insn instructions as MIAsm objects. After the loop, every kept
 * instruction is tagged with this line and file and keyed by GetAddress() in addr_to_asm. toString
 * prints the block back as MI text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MISrcAsm
    {
        public MISrcAsm(MITuple tuple)
        {
            Parse(tuple);
        }

        public int GetLine()
        {
            return line;
        }

        public string GetFile()
        {
            return file;
        }

        public MIAsm[] GetMIAsms()
        {
            return asm;
        }

        public string toString()
        {
            StringBuilder buf = new StringBuilder();

            buf.Append("src_and_asm_line={");
            buf.Append("line=\"" + line + "\"");
            buf.Append(",file=\"" + file + "\"");
            buf.Append(",line_asm_insn=[");
            for (int i = 0; i < asm.Length; i++)
            {
                if (i != 0)
                {
                    buf.Append(',');
                }
                buf.Append(asm[i].toString());
            }
            buf.Append(']');
            buf.Append('}');

            return buf.ToString();
        }

        private void Parse(MITuple tuple)
        {
            List<MIAsm> list = new List<MIAsm>();
            this.addr_to_asm = new Dictionary<long, MIAsm>();

            MIResult[] res = tuple.GetMIResults();
            for (int i = 0; i < res.Length; i++)
            {
                string var = res[i].GetVariable();
                MIValue val = res[i].GetMIValue();

                string cstr = "";
                if (val != null && val.GetType().Name == "MIConst")
                {
                    cstr = ((MIConst)val).GetCString();
                }

                if (var.StartsWith("line_asm_insn"))
                {
                    if (val.GetType().Name == "MIList")
                    {
                        MIList l = (MIList)val;
                        MIValue[] vals = l.GetMIValues();
                        for (int j = 0; j < vals.Length; j++)
                        {
                            if (vals[j].GetType().Name == "MITuple")
                            {
                                list.Add(new MIAsm((MITuple)vals[j]));
                            }
                        }
                    }
                }

                // line_asm_insn also starts with line, so this branch runs for it too; its empty
                // cstr fails to parse, and the caught exception leaves line unchanged.
                if (var.StartsWith("line"))
                {
                    try
                    {
                        line = Convert.ToInt32(cstr.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (var.StartsWith("file"))
                {
                    file = cstr;
                }
            }

            // With two or more instructions the last one is dropped; a single instruction is kept.
            if (list.Count > 1)
            {
                list.RemoveAt(list.Count - 1);
            }

            // Runs after the loop so file and line are known even if they came after the
            // instruction list; a repeated address keeps the later instruction in addr_to_asm.
            foreach (MIAsm ma in list)
            {
                ma.SetLineInfo(file, line);
                addr_to_asm[ma.GetAddress()] = ma;
            }

            asm = list.ToArray();
        }

        private int line;
        private string file = "";
        private MIAsm[] asm;

        private Dictionary<long, MIAsm> addr_to_asm;
    }
}
