/*
 * Builds the command that lists global variables and parses its reply with MIInfoVariables, which
 * groups them by file.
 */
using System;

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

            string opt = "";
            String cmd = "" + "info variables " + opt;

            return cmd;
        }

        /// <summary>
        /// Stores the reply, parses it at once, and reports done from the parsed wrapper.
        /// </summary>
        public override Boolean Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIInfoVariables(output);
            return my_mi_info.IsDone();
        }
    }
}
