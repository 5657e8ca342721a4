/*
 * Builds a -var-set-g-format command from slot 24, which must be present or Generate throws. Its
 * text follows the command name directly, so x gives -var-set-g-format x, and whitespace-only text
 * leaves just the command name and a space. The reply is checked through MIVarSetGFormatInfo.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarSetGFormat : Command
    {
        public VarSetGFormat(CmdPara cmd_para)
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

            val = cmd_para.GetVal(24);
            if (val != null)
            {
                option += (String)val;
            }
            else
            {
                throw new Exception("-var-set-g-format: var full name is invalid");
            }

            if (option.Trim() == "")
                option = "";

            String cmd = "-var-set-g-format " + option;

            return cmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarSetGFormatInfo(output);
            return my_mi_info.IsDone();
        }
    
    }
}
