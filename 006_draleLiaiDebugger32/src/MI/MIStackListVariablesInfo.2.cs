/*
 * Turns the result record of a stack-variable listing into MIVariable objects, parsing once in the
 * constructor. The variables result must be a list. Each tuple among its bare values becomes one
 * MIVariable holding the decoded name, type and value.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIStackListVariablesInfo : MIInfo
    {
        /// <summary>
        /// Null when the reply is not done or has no variables result; an empty list when that
        /// result is not a list.
        /// </summary>
        private List<MIVariable> vars;

        public MIStackListVariablesInfo(MIOutput output)
        {
            miOutput = output;
            Parse();
        }

        public List<MIVariable> GetVariables()
        {
            return vars;
        }

        private void Parse()
        {
            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] results = record.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string var = results[i].GetVariable();
                        if (var.StartsWith("variables"))
                        {
                            MIValue val = results[i].GetMIValue();
                            // A fresh list is made for each matching result, so a later variables
                            // result replaces an earlier one.
                            vars = new List<MIVariable>();
                            if (val.GetType().Name == "MIList")
                            {
                                ParseVariables((MIList)val, ref vars);
                            }
                        }
                    }
                }
            }
        }

        private void ParseVariables(MIList miList, ref List<MIVariable> aList)
        {
            MIValue[] values = miList.GetMIValues();
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i].GetType().Name == "MITuple")
                {
                    aList.Add(new MIVariable((MITuple)values[i]));
                }
            }
        }
    }
}
