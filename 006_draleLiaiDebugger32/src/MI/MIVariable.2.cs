/*
 * Holds the name, type and value of one variable from a result tuple, each decoded from its C
 * string escapes.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIVariable
    {
        private string name = "";
        private string type = "";
        private string value = "";

        public MIVariable(MITuple tuple)
        {
            Parse(tuple);
        }

        public string GetName()
        {
            return name;
        }

        /// <summary>
        /// Hides object.GetType, so on an MIVariable reference it returns the type text, not the
        /// runtime type.
        /// </summary>
        public string GetType()
        {
            return type;
        }

        public string GetValue()
        {
            return value;
        }

        private void Parse(MITuple tuple)
        {
            MIResult[] results = tuple.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string var = results[i].GetVariable();
                MIValue val = results[i].GetMIValue();
                string tmpValue = "";
                // A non-constant value leaves tmpValue empty, so a matching key stores an empty
                // string. Keys are matched by prefix.
                if (val.GetType().Name == "MIConst")
                {
                    tmpValue = ((MIConst)val).GetString();
                }
                if (var.StartsWith("name"))
                {
                    name = tmpValue;
                }
                else if (var.StartsWith("type"))
                {
                    type = tmpValue;
                }
                else if (var.StartsWith("value"))
                {
                    value = tmpValue;
                }
            }
        }
    }
}
