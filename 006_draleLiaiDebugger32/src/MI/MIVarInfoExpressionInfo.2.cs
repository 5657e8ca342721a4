/*
 * Reads the language and expression of a variable object from its result record, decoding both
 * constants in the constructor. Keys are matched by prefix, so the last result starting with lang
 * or exp sets each field.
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
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] results = record.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string variable = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();
                        // A value that is not a constant leaves tmpString empty, and a matching
                        // key then clears its field.
                        string tmpString = "";
                        if (val.GetType().Name == "MIConst")
                        {
                            tmpString = ((MIConst)val).GetString();
                        }
                        if (variable.StartsWith("lang"))
                        {
                            lang = tmpString;
                        }
                        else if (variable.StartsWith("exp"))
                        {
                            exp = tmpString;
                        }
                    }
                }
            }
        }
    }
}
