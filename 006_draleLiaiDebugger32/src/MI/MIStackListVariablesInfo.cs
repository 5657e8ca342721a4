/*
 * Extracts the variable list from a finished stack-variables reply. The constructor parses right
 * away, and Parse turns each tuple in the variables list into an MIVariable.
 */
using System;
using System.Collections.Generic;


namespace draleLia.iDebugger32.MI
{
    public class MIStackListVariablesInfo : MIInfo
    {
        List<MIVariable> vars;

        public MIStackListVariablesInfo(MIOutput output)
        {
            this.miOutput = output;
            Parse();
        }

        /// <summary>
        /// Returns null when the reply was not done or had no variables result. Returns an empty
        /// list when that result's value was not a list.
        /// </summary>
        public List<MIVariable> GetVariables()
        {
            return vars;
        }

        private void Parse()
        {
            if (IsDone())
            {
                MIOutput output = this.GetMIOutput();
                MIResultRecord r = output.GetMIResultRecord();
                if (r != null)
                {
                    MIResult[] results = r.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string var = results[i].GetVariable();
                        if (var.StartsWith("variables"))
                        {
                            MIValue val = results[i].GetMIValue();
                            // A new list is made for each matching result, so if more than one
                            // matches, the last one wins.
                            vars = new List<MIVariable>();
                            if (val.GetType().Name == "MIList")
                                ParseVariables(((MIList)val), ref vars);
                        }
                    }
                }
            }
        }

        private void ParseVariables(MIList miList, ref List<MIVariable> aList)
        {
            MIValue[] vals = miList.GetMIValues();
            for (int i = 0; i < vals.Length; i++)
            {
                // Only tuple entries become variables; other values in the list are skipped.
                if (vals[i].GetType().Name == "MITuple")
                {
                    aList.Add(new MIVariable((MITuple)vals[i]));
                }
            }
        }
    }
}
