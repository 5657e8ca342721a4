/*
 * Builds "-var-list-children" for a required variable object name, preceded by a value-listing
 * option that defaults to "--no-values" when none is given, and parses the children with
 * MIVarListChildrenInfo.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarListChildren : Command
    {
        public VarListChildren(CmdPara cmd_para)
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

            obj = cmd_para.GetVal(CmdPara.K_ListMode);
            if (obj != null)
            {
                // The mode text goes before the name as given, followed by one space.
                strCmd += ((string)obj) + " ";
            }
            else
            {
                strCmd += "--no-values ";
            }
            obj = cmd_para.GetVal(CmdPara.K_VarFullName);
            if (obj != null)
            {
                strCmd += ((string)obj);
            }
            else
            {
                throw new Exception("-var-list-children : var full name is invalid");
            }
            // No mode with "var1" gives "-var-list-children  --no-values var1".
            return ("-var-list-children  " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarListChildrenInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
