/*
 * Pulls the value out of the result record of an expression-evaluation reply, parsing once in the
 * constructor.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    class MIVarEvaluateExpressionInfo : MIInfo
    {
        private string value = "";

        public MIVarEvaluateExpressionInfo(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public string GetValue()
        {
            return value;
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
                        if (variable.StartsWith("value"))
                        {
                            MIValue val = results[i].GetMIValue();
                            if (val.GetType().Name == "MIConst")
                            {
                                // Keeps the raw text with its escapes, unlike the type and
                                // expression readers here, which decode theirs. The value stays
                                // empty if no constant value result was found.
                                value = ((MIConst)val).GetCString();
                            }
                        }
                    }
                }
            }
        }
    }
}
