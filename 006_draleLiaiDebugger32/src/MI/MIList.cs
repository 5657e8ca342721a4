/*
 * Represents an MI list value, which can hold named results, bare values, or both. Both arrays
 * start as shared empty arrays, so loops over them need no null checks until a setter stores
 * something else. Reindex fills a name-to-result map from the current results, and toString
 * rebuilds bracketed MI text.
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    class MIList : MIValue
    {
        private static MIResult[] null_results = new MIResult[0];
        private static MIValue[] null_values = new MIValue[0];

        private MIResult[] results = null_results;
        private MIValue[] values = null_values;
        private Dictionary<string, MIResult> results_map = new Dictionary<string, MIResult>();

        public MIList()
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

        public MIValue[] GetMIValues()
        {
            return values;
        }

        public void SetMIValues(MIValue[] vals)
        {
            values = vals;
        }

        /// <summary>
        /// Call again after SetMIResults. A repeated name keeps the later result, and entries from
        /// earlier arrays are never removed.
        /// </summary>
        public void Reindex()
        {
            for (int i = 0; i < results.Length; i++)
            {
                string variable = results[i].GetVariable();
                results_map[variable] = results[i];
            }
        }

        /// <summary>
        /// Results are written before values, each one through its own toString.
        /// </summary>
        public string toString()
        {
            string s = "";
            s += @"[";
            for (int i = 0; i < results.Length; i++)
            {
                if (i != 0)
                {
                    s += @",";
                }
                s += (results[i].toString());
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (i != 0)
                {
                    s += @",";
                }
                s += (values[i].toString());
            }
            s += @"]";
            return (s);
        }
    }
}
