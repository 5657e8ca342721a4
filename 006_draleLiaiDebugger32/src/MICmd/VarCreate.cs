/*
 * Builds a "-var-create" line from a variable object name and an expression, both required, with
 * "@" as the frame argument between them, and parses the new object from the reply with
 * MIVarCreateInfo.
 */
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
                // Names starting with "(", and expressions with spaces, are quoted so that they
                // reach GDB as a single argument.
                string expr = (string)obj;
                // Backslashes are doubled before quotes are escaped, so the backslashes added for
                // quotes are not doubled again. Example: "x + 1" under the name "var1" gives
                // -var-create var1 @ "x + 1" plus a trailing space, while a plain "count" stays
                // unquoted.
                if (expr.StartsWith("(") || expr.IndexOf(' ') != -1)
                    strCmd += "\"" + expr.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" ";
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
