/*
 * Builds the parameterless MI command that interrupts the running target, ignoring any CmdPara
 * content, and treats a done reply as success; the command text ends with a space.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class ExecInterrupt:Command
    {
        public ExecInterrupt(CmdPara cmd_para)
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

            String cmd = "-exec-interrupt " + option;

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
