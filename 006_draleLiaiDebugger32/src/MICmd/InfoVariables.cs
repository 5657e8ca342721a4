/*
 * Sends the CLI info variables command with no argument, and wraps the reply in MIInfoVariables,
 * whose GetGlobals parses the listed declarations; Check succeeds when the reply is done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class InfoVariables : Command
    {
        public InfoVariables(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        public override String Generate(CmdPara cmd_para)
        {
            String var = "";

            String cmd = "info variables " + var;

            return cmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfoVariables(output);
            return my_mi_info.IsDone();
        }
    }
}
