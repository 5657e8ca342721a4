/*
 * Reads whether a variable update changed type and whether the variable is in scope, by searching
 * the reply's raw text for fixed key-value substrings.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    class MIVarUpdateInfo : MIInfo
    {
        private Boolean type_changed = false;
        private int in_scope = 0;

        public MIVarUpdateInfo(MIOutput record)
        {
            miOutput = record;
            type_changed = false;
            in_scope = 0;
            Parse();
        }

        public Boolean GetTypeChanged()
        {
            return type_changed;
        }

        public int GetInScope()
        {
            return in_scope;
        }

        private void Parse()
        {
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                string ori_txt = output.GetOriTxt();

                if (ori_txt.IndexOf("type_changed=\"true\"") != -1)
                {
                    type_changed = true;
                }
                if (ori_txt.IndexOf("in_scope=\"true\"") != -1)
                {
                    in_scope = 1;
                }
                // This check runs last, so if the text contains both in_scope="true" and a false
                // or invalid entry, for example for several variables, the result is -1. With none
                // of them, the value stays 0.
                if (ori_txt.IndexOf("in_scope=\"false\"") != -1 ||
                    ori_txt.IndexOf("in_scope=\"invalid\"") != -1)
                {
                    in_scope = -1;
                }
            }
        }
    }
}
