/*
 * Passes a caller-written command line through unchanged apart from added spaces, with no command
 * name put in front, and judges the reply by MIInfo.IsDone.
 */
using draleLia.iDebugger32.MI;
namespace draleLia.iDebugger32.MICmd
{
    class Other : Command
    {
        public Other(CmdPara cmd_para)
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
            string backcmd = "";
            object obj;

            obj = cmd_para.GetVal(CmdPara.K_CmdLn);
            if (obj != null)
            {
                strCmd += " " + (string)obj + " ";
            }

            // backcmd is always empty here; "info frame" becomes " info frame  ", and a missing
            // line leaves a single space.
            return strCmd + " " + backcmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
