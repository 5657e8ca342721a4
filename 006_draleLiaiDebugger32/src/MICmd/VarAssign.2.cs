/*
 * Builds a "-var-assign" line from a variable object name and a new-value expression, both
 * required, and judges the reply by MIInfo.IsDone.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarAssign : Command
    {
        public VarAssign(CmdPara cmd_para)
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

            obj = cmd_para.GetVal(CmdPara.K_VarFullName);
            if (obj != null)
            {
                strCmd += " " + (string)obj;
            }
            else
            {
                // The name is checked first, so a missing name is reported even when the
                // expression is also missing.
                throw new Exception("-var-assign: var full name is invalid");
            }


            obj = cmd_para.GetVal(CmdPara.K_VarExpr);
            if (obj != null)
            {
                // Neither part is quoted or escaped; "var1" and "5" give "-var-assign  var1 5".
                strCmd += " " + (string)obj;
            }
            else
            {
                throw new Exception("-var-assign: expression is invalid");
            }
            return ("-var-assign " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
