/*
 * Issues the CLI command info reg with no arguments and parses the reply into MIInfoReg, whose
 * completion state decides Check.
 */
using draleLia.iDebugger32.MI;
namespace draleLia.iDebugger32.MICmd
{
    internal class InfoReg : Command
    {
        public InfoReg(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        override public string Generate()
        {
            return Generate(my_cmd_para);
        }

        override public string Generate(CmdPara cmd_para)
        {
            string para = "";
            
            return "info reg " + para;
        }

        override public bool Check(MIOutput output)
        {
            my_mi_output = output;
            // After Check returns, my_mi_info holds the parsed MIInfoReg and my_mi_output holds
            // the raw output, ready for the caller to read.
            my_mi_info = new MIInfoReg(output);

            return my_mi_info.IsDone();
        }
    }
}
