/*
 * Holds a variable object's name, child count, type, expression and value. It is built either
 * directly from a name, child count and type, or from a result tuple whose keys are matched by
 * prefix. The tuple path stores raw, undecoded text, unlike MIVariable, which decodes its values.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class MIVar
    {
        private string name = "";
        private int numchild = 0;
        private string type_info = "";
        private string exp = "";
        /// <summary>
        /// Stays at this initial marker when no value key was seen, which includes every object
        /// made by the three-argument constructor.
        /// </summary>
        private string value = "##$$";

        public MIVar(string n, int num, string t)
        {
            name = n;
            numchild = num;
            type_info = t;
        }
        public MIVar(MITuple tuple)
        {
            Parse(tuple);
        }

        public string GetVarName()
        {
            return name;
        }

        public string GetTypeInfo()
        {
            return type_info;
        }

        public int GetNumChild()
        {
            return numchild;
        }

        public string GetExp()
        {
            return exp;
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
                // A missing or non-constant value leaves tmpValue empty, so a matching key then
                // stores an empty string.
                if (val != null && val.GetType().Name == "MIConst")
                {
                    tmpValue = ((MIConst)val).GetCString();
                }
                if (var.StartsWith("numchild"))
                {
                    try
                    {
                        // A count that does not parse as a number leaves the previous count in
                        // place, which is 0 for a new object.
                        numchild = Convert.ToInt32(tmpValue.Trim());
                    }
                    catch (Exception) { }
                }
                else if (var.StartsWith("name"))
                {
                    name = tmpValue;
                }
                else if (var.StartsWith("type"))
                {
                    type_info = tmpValue;
                }
                else if (var.StartsWith("exp"))
                {
                    exp = tmpValue;
                }
                else if (var.StartsWith("value"))
                {
                    value = tmpValue;
                }
            }
        }
    }
}
