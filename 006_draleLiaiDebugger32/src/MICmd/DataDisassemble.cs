/*
 * Builds a -data-disassemble command over an address range taken from parameters 7 and 8, with the
 * mode argument fixed at 2. The reply is checked by parsing it as disassembly info that must
 * report done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class DataDisassemble : Command
    {
        public DataDisassemble(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string ext = "";
            object val = cmd_para.GetVal(7u);
            if (val != null)
            {
                // Addresses are boxed ints written in lowercase hex. With 7 = 0x8000 and 8 =
                // 0x8040, the command is "-data-disassemble  -s 0x8000  -e 0x8040  -- 2".
                ext += " -s 0x" + Convert.ToString((int)val, 16) + " ";
            }
            else
            {
                // Either missing address throws before any command text is returned.
                throw new Exception("-data-disassemble: start address is invalid");
            }

            val = cmd_para.GetVal(8u);
            if (val != null)
            {
                ext += " -e 0x" + Convert.ToString((int)val, 16) + " ";
            }
            else
            {
                throw new Exception("-data-disassemble: start address is invalid");
            }

            ext += " -- 2";
            return "-data-disassemble " + ext;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIDataDisassembleInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
