/*
 * Builds the MI stack-variable listing command with a print option taken from the parameters, and
 * parses the reply into MIVariable objects.
 */
using System;

namespace draleLia.iDebugger32.MICmd
{
    class StackListVariables : Command
    {
        public StackListVariables(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        public override String Generate(CmdPara cmd_para)
        {

            // The Print entry is written with ToString, so a stored 1 gives -stack-list-variables
            // 1.
            object obj = cmd_para.GetVal((uint)CmdPara.Key.Print);
            string opt = obj.ToString();
            String cmd = "" + "-stack-list-variables " + opt;

            return cmd;
        }

        public override Boolean Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIStackListVariablesInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
