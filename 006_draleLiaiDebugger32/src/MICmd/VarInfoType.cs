/*
 * Builds -var-info-type for the K_VarFullName parameter and checks the reply through
 * MIVarInfoTypeInfo, succeeding when it is done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// Print the type of var_full_name.
    /// </summary>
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
            string cmd_str = "";

            object var_obj = cmd_para.GetVal(CmdPara.K_VarFullName);
            // Unlike Ptype, a missing name is an error: Generate throws instead of producing a
            // command with an empty name.
            if (var_obj != null)
            {
                cmd_str += (string)var_obj;
            }
            else
            {
                throw new Exception("-var-info-type: var full name is invalid");
            }
            return "-var-info-type " + cmd_str;
        }

        public override bool Check(MIOutput output)
        {
            // Check keeps both the raw output and the parsed info on the command, replacing any
            // from an earlier Check.
            my_mi_output = output;
            my_mi_info = new MIVarInfoTypeInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
