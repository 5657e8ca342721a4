/*
 * Builds a -break-insert command with -h, which requests a hardware breakpoint, from parameters 13
 * and 0. The reply is checked by parsing it as break-insert info that must report done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    public class BreakInsert : Command
    {
        public BreakInsert(CmdPara cmd_para)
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
            // Parameter 13, when set, goes before the location followed by a space.
            object val = cmd_para.GetVal(13u);
            if (val != null)
            {
                ext += (string)val + ' ';
            }

            // The location in parameter 0 is required; without it the method throws instead of
            // returning a command.
            val = cmd_para.GetVal(0u);
            if (val != null)
            {
                ext += (string)val;
            }
            else
            {
                throw new Exception("-break-insert: location is invalid");
            }

            return "-break-insert -h " + ext;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIBreakInsertInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
