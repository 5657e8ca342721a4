/*
 * Reads the lang and exp results from a completed reply's result record into two strings. Each
 * stays empty when absent or when its value is not a constant.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIVarInfoExpressionInfo : MIInfo
    {
        private string lang = "";
        private string exp = "";

        public MIVarInfoExpressionInfo(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public string GetLanguage()
        {
            return lang;
        }

        public string GetExpression()
        {
            return exp;
        }

        private void Parse()
        {
            if (IsDone())
            {
                MIOutput ori_output = GetMIOutput();

                MIResultRecord result_record = ori_output.GetMIResultRecord();
                if (result_record != null)
                {
                    MIResult[] results = result_record.GetMIResults();

                    // Variables are matched by prefix, so "lang" and "exp" also match longer names
                    // that start with them. A later match overwrites an earlier one.
                    for(int i = 0;i < results.Length;i++)
                    {
                        string var = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();
                        string val_str = "";
                        // Non-constant values such as tuples or lists leave val_str empty.
                        if (val.GetType().Name == "MIConst")
                        {
                            val_str = ((MIConst)val).GetString();
                        }

                        if (var.StartsWith("lang"))
                        {
                            lang = val_str;
                        }
                        else if (var.StartsWith("exp"))
                        {
                            exp = val_str;
                        }

                    }

                }

            }
        }
    }
}
