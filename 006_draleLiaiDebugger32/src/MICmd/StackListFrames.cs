/*
 * Builds -stack-list-frames for frames 0 through 100 and ignores its parameters. The reply is
 * checked by parsing it as stack frame info that must report done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class StackListFrames : Command
    {
        public StackListFrames(CmdPara cmd_para)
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

            return "-stack-list-frames 0 100 " + ext;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIStackListFramesInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
