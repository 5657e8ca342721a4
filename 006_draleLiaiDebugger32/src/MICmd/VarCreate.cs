using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarCreate : Command
    {
        public VarCreate(CmdPara cmd_para)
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

            // The variable object is created in the current frame ("@").
            obj = cmd_para.GetVal(CmdPara.K_VarObjName);
            if (obj != null)
            {
                strCmd += ((string)obj) + " @ ";
            }
            else
            {
                throw new Exception("-var-create: var object name is invalid");
            }

            obj = cmd_para.GetVal(CmdPara.K_VarName);
            if (obj != null)
            {
                // Names starting with "(" are quoted so that cast expressions reach the server as
                // a single argument.
                if(((string)obj).StartsWith("("))
                    strCmd += "\"" + (string)obj + "\" ";
                else
                    strCmd += ((string)obj) + " ";
            }
            else
            {
                throw new Exception("-var-create: var name is invalid");
            }
            return ("-var-create " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarCreateInfo(output);
            return my_mi_info.IsDone();
        }
    }

}
