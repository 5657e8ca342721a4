/*
 * Builds an "info reg" console command for optional register names, and hands a map from register
 * names to numbers to MIInfoRegEx for parsing the reply. Generate captures the map, so Generate
 * must run before Check, or the parser gets null.
 */
using System;
using System.Collections.Generic;
using draleLia.iDebugger32.MI;
namespace draleLia.iDebugger32.MICmd
{
    class InfoRegEx : Command
    {
        public InfoRegEx(CmdPara cmd_para)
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

            obj = cmd_para.GetVal(CmdPara.K_RegNames);

            if (obj != null)
            {
                // Names are lowercased: "PC SP" gives "info reg  pc sp".
                strCmd += " " + ((string)obj).ToLower();
            }

            obj = cmd_para.GetVal(CmdPara.K_CSRMap);
            if (obj != null)
            {
                // A value of another type becomes null through as, not an exception.
                csr_map = obj as Dictionary<string, int>;
            }


            return ("info reg " + strCmd);
        }

        public override bool Check(MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MIInfoRegEx(output, csr_map);
            return my_mi_info.IsDone();
        }

        Dictionary<string, int> csr_map = null;
    }
}
