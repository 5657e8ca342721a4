/*
 * Builds "-var-set-g-format" from a required format string and checks the reply with
 * MIVarSetGFormatInfo.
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

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string strCmd = "";
            object obj = cmd_para.GetVal(CmdPara.K_VarFormat);
            if (obj != null)
            {
                strCmd += ((string)obj);
            }
            else
            {
                throw new Exception("-var-set-g-format: var full name is invalid");
            }
            // A whitespace-only format is reduced to nothing, leaving "-var-set-g-format " with no
            // argument; an empty string passes the null check and ends up the same way.
            if (strCmd.Trim() == "")
            {
                strCmd = "";
            }
            return "-var-set-g-format " + strCmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarSetGFormatInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
