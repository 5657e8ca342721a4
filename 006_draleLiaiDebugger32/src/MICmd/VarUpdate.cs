/*
 * Builds a -var-update command naming the variable object in slot 5, which must be present or
 * Generate throws. For example, var1 gives -var-update var1, and whitespace-only text leaves just
 * the command name and a space. A done reply counts as success, and the reply is wrapped in
 * MIVarUpdateInfo.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarUpdate : Command
    {
        public VarUpdate(CmdPara cmd_para)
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
                option += (String)val;
            }
            else
            {
                throw new Exception("-var-update: var full name is invalid");
            }

            if (option.Trim() == "")
                option = "";

            String cmd = "-var-update " + option;

            return cmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarUpdateInfo(output);
            return my_mi_info.IsDone();
        }
    
    }
}
