/*
 * Represents an MI tuple, an ordered set of named results with no bare values. results starts as a
 * shared empty array, and Reindex builds a name-to-result map from it, with a later duplicate name
 * replacing an earlier one.
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MITuple : MIValue
    {
        private static MIResult[] null_results = new MIResult[0];

        private MIResult[] results = null_results;
        private Dictionary<string, MIResult> results_map = new Dictionary<string, MIResult>();

        public MITuple()
        {
        }
        public MIResult[] GetMIResults()
        {
            return results;
        }

        public void SetMIResults(MIResult[] res)
        {
            results = res;
        }

        public void Reindex()
        {
            for (int i = 0; i < results.Length; i++)
            {
                string variable = results[i].GetVariable();
                results_map[variable] = results[i];
            }
        }

        /// <summary>
        /// Two results render as {first,second}, and no results as {}.
        /// </summary>
        public string toString()
        {
            string s = "";
            s += @"{";
            for (int i = 0; i < results.Length; i++)
            {
                if (i != 0)
                {
                    s += @",";
                }
                s += (results[i].toString());
            }
            s += @"}";
            return (s);
        }
    }
}
