/*
 * Builds an "info reg" command, optionally for one register name in lower case, and parses the
 * reply with MIInfoRegEx.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MICmd
{
    class InfoRegEx : Command
    {
        /// <summary>
        /// Generate sets this from key 22 and only Check reads it, so Generate must run first; the
        /// previous map is kept when key 22 is absent.
        /// </summary>
        Dictionary<string, int> csr_map;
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
            string reg_param = "";
            object var = cmd_para.GetVal(21);
            if (var != null)
            {
                // Without key 21 the command is "info reg " with a trailing space and no register
                // name.
                reg_param += " " + ((string)var).ToLower();
            }
            var = cmd_para.GetVal(22);
            if (var != null)
            {
                csr_map = var as Dictionary<string, int>;
            }
            return "info reg " + reg_param;
        }
        public override bool Check(MI.MIOutput output)
        {
            my_mi_output = output;
            my_mi_info = new MI.MIInfoRegEx(output, csr_map);
            return my_mi_info.IsDone();
        }
    }
}
