/*
 * Builds a "target remote" console command from an optional port string and judges the connection
 * reply with MIInfo.IsDone.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class TargetRemote : Command
    {
		public TargetRemote(CmdPara cmd_para)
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

            obj = cmd_para.GetVal(CmdPara.K_Port);
            if (obj != null)
            {
                // The port follows a colon with no host before it: "2331" gives "target remote
                // :2331 ". Without a port, only "target remote " is sent.
                strCmd += " :" + (string)obj + " ";
            }
            return ("target remote " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
