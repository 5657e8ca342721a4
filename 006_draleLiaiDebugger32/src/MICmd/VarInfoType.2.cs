/*
 * Builds "-var-info-type" for a required variable object name, throws when the name is absent, and
 * reads the type from the reply through MIVarInfoTypeInfo.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarInfoType : Command
    {
        public VarInfoType(CmdPara cmd_para)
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
                // The name is not quoted; "var1" gives "-var-info-type var1".
                strCmd += ((string)obj);
            }
            else
            {
                throw new Exception("-var-info-type: var full name is invalid");
            }
            return ("-var-info-type " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarInfoTypeInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
