/*
 * Builds a "-data-read-memory-bytes" line from a start address given as text and a byte count
 * given as an int, then parses the reply into MIMemoryBytes.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class DataReadMemoryBytes : Command
    {
        public DataReadMemoryBytes(CmdPara cmd_para)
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
            object obj = cmd_para.GetVal(CmdPara.K_ProcMemoryStart);
            if (obj != null)
            {
                // The address string is passed verbatim, so any form the debugger accepts works; a
                // value that is not a string makes the cast throw.
                strCmd += ((string)obj) + " ";
            }
            else
            {
                throw new Exception("-data-read-memory-bytes: start address is invalid");
            }
            obj = cmd_para.GetVal(CmdPara.k_ProcMemorySize);
            if (obj != null)
            {
                // Start "0x20000000" with count 16 gives "-data-read-memory-bytes 0x20000000 16 ".
                strCmd += Convert.ToString((int)obj) + " ";
            }
            else
            {
                throw new Exception("-data-read-memory-bytes: count is invalid");
            }
            return ("-data-read-memory-bytes " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIMemoryBytes(output);
            return my_mi_info.IsDone();
        }
    }
}
