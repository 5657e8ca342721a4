/*
 * Builds a "-data-disassemble" line for an address range from two required int parameters, both
 * written in hex, with the mode argument fixed at 2, and parses the reply with
 * MIDataDisassembleInfo.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class DataDisassemble : Command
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
            string strCmd = "";
            object obj = cmd_para.GetVal(CmdPara.K_DasmStart);
            if (obj != null)
            {
                // Convert.ToString with base 16 prints negative ints as two's complement, so
                // -2147483648 becomes 0x80000000.
                strCmd += " -s 0x" + Convert.ToString((int)obj, 16) + " ";
            }
            else
            {
                throw new Exception("-data-disassemble: start address is invalid");
            }
            obj = cmd_para.GetVal(CmdPara.K_DasmEnd);
            if (obj != null)
            {
                strCmd += " -e 0x" + Convert.ToString((int)obj, 16) + " ";
            }
            else
            {
                throw new Exception("-data-disassemble: start address is invalid");
            }
            // Start 0x8000000 and end 0x8000040 give "-data-disassemble  -s 0x8000000  -e
            // 0x8000040  -- 2".
            strCmd += " -- 2";
            return ("-data-disassemble " + strCmd);
        }
        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIDataDisassembleInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
