/*
 * Builds a ptype console command from the K_VarObjName parameter and counts it as successful once
 * the reply parsed by MIRealTypeInfo is done.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    class Ptype : Command
    {
        public Ptype(CmdPara cmd_para)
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

            object var_obj = cmd_para.GetVal(CmdPara.K_VarObjName);
            // Without a name, the command is just "ptype " with nothing after it, rather than an
            // error.
            if (var_obj != null)
            {
                cmd_str = (string)var_obj;
            }

            return "ptype " + cmd_str;
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIRealTypeInfo(output);
            return my_mi_info.IsDone();
        }
    }
}
