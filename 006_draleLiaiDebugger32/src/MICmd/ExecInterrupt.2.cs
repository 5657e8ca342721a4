/*
 * Builds "-exec-interrupt " with no arguments; unlike the other exec commands here, success is
 * judged by MIInfo.IsDone rather than IsRunning.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class ExecInterrupt : Command
    {
        public ExecInterrupt(CmdPara cmd_para)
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
            return ("-exec-interrupt " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
