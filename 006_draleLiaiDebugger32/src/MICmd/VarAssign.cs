/*
 * Builds a variable-object assignment from two required slots: the object name from slot 5 and the
 * expression from slot 15, each prefixed by a space. For example, var1 and 10 give -var-assign
 * var1 10, with two spaces after the command name. A missing slot throws, and a done reply counts
 * as success.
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

        public override String Generate()
        {
            return Generate(my_cmd_para);
        }

        public override String Generate(CmdPara cmd_para)
        {
            String option = "";
            Object val = null;

            val = cmd_para.GetVal(5);
            if (val != null)
            {
                option += " " + (String)val;
            }
            else
            {
                throw new Exception("-var-assign: var full name is invalid");
            }

            val = cmd_para.GetVal(15);
            if (val != null)
            {
                option += " " + (String)val;
            }
            else
            {
                throw new Exception("-var-assign: expression is invalid");
            }


            String cmd = "-var-assign " + option;

            return cmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
