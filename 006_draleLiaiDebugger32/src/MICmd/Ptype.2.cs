/*
 * Builds a "ptype" console command for the expression stored under K_VarObjName, and parses the
 * type text from the reply with MIRealTypeInfo.
 */
using draleLia.iDebugger32.MI;
namespace draleLia.iDebugger32.MICmd
{
    class Ptype : Command
    {
        public Ptype(CmdPara cmd_para)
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

            obj = cmd_para.GetVal(CmdPara.K_VarObjName);
            if (obj != null)
            {
                // Without the key, the line is "ptype " with nothing to look up.
                strCmd = (string)obj;
            }

            return ("ptype " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIRealTypeInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
