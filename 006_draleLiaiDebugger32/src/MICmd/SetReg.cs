/*
 * Wraps the whole assignment text from K_RegValue in a "set" console command and judges the reply
 * with MIInfo.IsDone.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class SetReg : Command
    {
        public SetReg(CmdPara cmd_para)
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

            obj = cmd_para.GetVal(CmdPara.K_RegValue);
            if (obj != null)
            {
                // The text is used as given, so "$pc=0x8000000" yields "set   $pc=0x8000000 ";
                // without it, only "set  " is sent.
                strCmd += " " + (string)obj + " ";
            }


            return ("set  " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
