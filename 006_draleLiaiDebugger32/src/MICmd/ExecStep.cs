/*
 * Builds a plain -exec-step command that ignores its parameters. The reply counts as success when
 * it reports the target running, not done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class ExecStep : Command
    {
        public ExecStep(CmdPara cmd_para)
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
            return "-exec-step " + ext;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsRunning();
        }
    }
}
