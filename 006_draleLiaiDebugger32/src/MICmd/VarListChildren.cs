/*
 * Builds -var-list-children from two CmdPara slots: slot 6 supplies an option placed before the
 * name, and slot 5 supplies the variable object name. The reply is parsed into
 * MIVarListChildrenInfo.
 */
using System;


using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    internal class VarListChildren: Command
    {
        public VarListChildren(CmdPara cmd_para)
        {
            my_cmd_para = cmd_para;
        }

        override public string Generate()
        {
            return Generate(my_cmd_para);
        }

        override public string Generate(CmdPara cmd_para)
        {
            string para = "";
            object oval = cmd_para.GetVal(6);
            if (oval != null)
            {
                para += oval + " ";
            }
            else
            {
                // Without slot 6 the command asks for no values. For example, slot 5 = variable_3
                // gives "-var-list-children  --no-values variable_3", with two spaces after the
                // command name.
                para += "--no-values ";
            }
            oval = cmd_para.GetVal(5);
            if (oval != null)
            {
                para += oval;
            }
            else
            {
                // Slot 5 is required, so a null there aborts generation with an exception.
                throw new Exception("-var-list-children : var full name is invalid");
            }
            return "-var-list-children  " + para;
        }

        override public bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarListChildrenInfo(output);

            return my_mi_info.IsDone();
        }
    }
}
