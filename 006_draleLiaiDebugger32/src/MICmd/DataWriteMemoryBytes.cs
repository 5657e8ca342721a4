/*
 * Builds a GDB/MI memory-write command from two required CmdPara slots and accepts the reply once
 * it is done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class DataWriteMemoryBytes : Command
    {
        public DataWriteMemoryBytes(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        /// <summary>
        /// Slot 1 is written as given and slot 17 inside double quotes, each followed by a space.
        /// For example, 0x20000000 and 0102 give -data-write-memory-bytes 0x20000000 "0102" with a
        /// trailing space. A missing slot throws before any text is returned.
        /// </summary>
        public override String Generate(CmdPara cmd_para)
        {
            String option = "";
            Object val = null;

            val = cmd_para.GetVal(1);
            if (val != null)
            {
                option += (String)val + " ";
            }
            else
            {
                throw new Exception("-data-write-memory-bytes: start address is invalid");
            }

            val = cmd_para.GetVal(17);
            if (val != null)
            {
                option += "\"" + (String)val + "\" ";
            }
            else
            {
                throw new Exception("-data-write-memory-bytes: count is invalid");
            }

            String cmd = "-data-write-memory-bytes " + option;

            return cmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
