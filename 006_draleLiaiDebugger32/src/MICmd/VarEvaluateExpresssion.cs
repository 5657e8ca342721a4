/*
 * Builds -var-evaluate-expression from the K_VarFullName parameter and checks the reply with
 * MIVarEvaluateExpressionInfo, reporting success when it is done.
 */
using System;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class VarEvaluateExpresssion : Command
    {
        public VarEvaluateExpresssion(CmdPara cmd_para)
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
            // The name is required: a missing one makes Generate throw, so the error appears when
            // the text is built, not when the command is created.
            if (var_obj != null)
            {
                cmd_str += (string)var_obj;
            }
            else
            {
                throw new Exception("-var-evaluate-expression: var full name is invalid");
            }
            return "-var-evaluate-expression " + cmd_str;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIVarEvaluateExpressionInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
