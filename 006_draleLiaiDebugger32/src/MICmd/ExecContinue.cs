/*
 * Builds the continue command, which uses no parameters, and treats a reply reporting the target
 * as running as success.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class ExecContinue : Command
    {
        public ExecContinue(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string cmd_str = "";

            // cmd_para is ignored, and the text always ends with a space.
            return "-exec-continue " + cmd_str;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsRunning();
        }
    }
}
