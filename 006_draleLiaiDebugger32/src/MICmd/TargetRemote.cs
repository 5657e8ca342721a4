/*
 * Builds the command that connects GDB to a remote target. When slot 16 is set, its value becomes
 * a port after a colon with no host: 2331 gives target remote  :2331, with two spaces before the
 * colon and a trailing space. Without slot 16 the command carries no address.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class TargetRemote:Command
    {
        public TargetRemote(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        public override String Generate(CmdPara cmd_para)
        {
            String option = "";

            Object val = cmd_para.GetVal(16);
            if (val != null)
            {
                option += " :" + (String)val + " ";
            }

            String cmd = "target remote " + option;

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
