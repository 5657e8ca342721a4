/*
 * Builds the parameterless command that runs the target to the end of the current function. Check
 * succeeds on a running reply rather than a done reply, since the target resumes.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class ExecFinish : Command
    {
        public ExecFinish(CmdPara cmd_para)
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
            String cmd = "-exec-finish " + option;

            return cmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsRunning();
        }
    }
}
