/*
 * Builds the single-instruction step command and accepts the reply when its result class is
 * running.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class ExecNextInstruction : Command
    {
        public ExecNextInstruction(CmdPara cmd_para)
        {
            this.my_cmd_para = cmd_para;
        }

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        /// <summary>
        /// The parameter is ignored. The text is fixed and ends with a space, because skip is
        /// empty.
        /// </summary>
        public override string Generate(CmdPara cmd_para)
        {
            string skip = "";
            return "-exec-next-instruction " + skip;
        }

        public override bool Check(MIOutput output)
        {
            this.my_mi_output = output;
            this.my_mi_info = new MIInfo(output);
            return my_mi_info.IsRunning();
        }
    }
}
