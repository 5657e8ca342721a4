/*
 * Builds the reset command, whose text never depends on the given parameters. Its reply is checked
 * with the same MIInfoReg wrapper that InfoReg uses, and done is read from that wrapper.
 */
using System;

namespace draleLia.iDebugger32.MICmd
{
    class Reset : Command
    {
        public Reset(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        public override String Generate(CmdPara cmd_para)
        {

            string opt = "";
            String cmd = "" + "reset " + opt;

            return cmd;
        }

        public override Boolean Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIInfoReg(output);
            return my_mi_info.IsDone();
        }
    }
}
