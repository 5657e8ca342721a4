/*
 * Produces the CLI command detach with no arguments and checks completion through a generic
 * MIInfo.
 */
using draleLia.iDebugger32.MI;


namespace draleLia.iDebugger32.MICmd
{
    internal class Detach: Command
    {
        public Detach(CmdPara cmd_para)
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
            // The text is always "detach " with a trailing space, and the CmdPara is never read.
            return "detach " + para;
        }

        override public bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);

            return my_mi_info.IsDone();
        }
    }
}
