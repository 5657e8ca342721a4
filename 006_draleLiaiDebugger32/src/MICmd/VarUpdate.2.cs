/*
 * Builds "-var-update" for a required variable object name and collects the changes through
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

        public override string Generate()
        {
            return Generate(my_cmd_para);
        }

        public override string Generate(CmdPara cmd_para)
        {
            string strCmd = "";
            object obj = cmd_para.GetVal(CmdPara.K_VarFullName);
            if (obj != null)
            {
                strCmd += ((string)obj);
            }
            else
            {
                // Only null reaches this throw; an empty string goes on to the blank check below.
                throw new Exception("-var-update: var full name is invalid");
            }
            // A whitespace-only name is dropped, so "   " yields "-var-update " with no argument,
            // while "var1" gives "-var-update var1".
            if (strCmd.Trim() == "")
            {
                strCmd = "";
            }
            return "-var-update " + strCmd;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarUpdateInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
