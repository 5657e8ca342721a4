/*
 * Builds "-exec-next-instruction " with no arguments, reading no parameters, and judges success by
 * MIInfo.IsRunning rather than by a done reply.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class ExecNextInstruction : Command
    {
        public ExecNextInstruction(CmdPara cmd_para)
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
            return ("-exec-next-instruction " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsRunning();
        }
    }
}
