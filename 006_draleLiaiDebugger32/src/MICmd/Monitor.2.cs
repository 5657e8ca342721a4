/*
 * Wraps optional target-specific text in a "monitor" console command and judges the reply with
 * MIInfo.IsDone.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class Monitor : Command
    {
		public Monitor(CmdPara cmd_para)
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
            object obj;

            obj = cmd_para.GetVal(CmdPara.K_TargetCmd);
            if (obj != null)
            {
                // The text is neither quoted nor checked; "reset halt" gives "monitor  reset
                // halt", and with no text the line is just "monitor ".
                strCmd += " " + (string)obj;
            }

            return ("monitor " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
