/*
 * Holds the name, type and value text of one variable, read from a GDB/MI tuple by Parse.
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
        /// Hides object.GetType with a string-returning method, so on an MIVariable reference it
        /// gives the variable's type text.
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
                string val_str = "";
                // Non-constant values leave val_str empty. Fields are matched by prefix, so a
                // later matching entry overwrites an earlier one, and absent entries stay empty.
                if (val.GetType().Name == "MIConst")
                    val_str = ((MIConst)val).GetString();

                if (var.StartsWith("name"))
                    name = val_str;
                else if (var.StartsWith("type"))
                    type = val_str;
                else if (var.StartsWith("value"))
                    value = val_str;
            }
        }
    }
}
