/*
 * Asks for stack frames 0 through 100 with the fixed line "-stack-list-frames 0 100 ", ignoring
 * parameters, so deeper levels are never listed; MIStackListFramesInfo parses the frame list.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class StackListFrames : Command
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
            string strCmd = "";
            return ("-stack-list-frames 0 100 " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIStackListFramesInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
