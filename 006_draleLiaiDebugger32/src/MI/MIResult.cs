/*
 * Holds one named value from a parsed GDB machine-interface result and renders it back to text.
 * toString gives the bare name when the value is null or renders empty, and name=value otherwise.
 */
namespace draleLia.iDebugger32.MI
{
    public class MIResult
    {
        string variable = "";
        MIValue value = null;

        public string GetVariable()
        {
            return variable;
        }

        public void SetVariable(string var)
        {
            variable = var;
        }

        public MIValue GetMIValue()
        {
            return value;
        }
        public void SetMIValue(MIValue val)
        {
            value = val;
        }

        public void Reindex()
        {
            if (value != null)
            {
                value.Reindex();
            }
        }

        public string toString()
        {
            string results = "";
            results += variable;
            if (value != null && value.toString().Length > 0)
            {
                string sub = value.toString();
                results += '=';
                // Bracketed text is appended as is, and anything else is wrapped in quotes. For
                // example, name bkpt with value {number="1"} gives bkpt={number="1"}, and name
                // func with value main gives func="main".
                if (sub[0] == '[' || sub[0] == '{')
                {
                    results += sub;
                }
                else
                {
                    results += "\"" + value.toString() + "\"";
                }
            }
            return results;
        }
    }
}
