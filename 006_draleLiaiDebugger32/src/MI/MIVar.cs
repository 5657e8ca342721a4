/*
 * Represents one GDB variable object. It is built either directly from a name, child count and
 * type, or from an MI tuple whose name, exp, numchild, type and value results fill the matching
 * fields. Text is taken raw from MIConst values through GetCString, and results with other names
 * are ignored.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class MIVar
    {
        private int numchild = 0;//number of children
        private String name = "";
        private String type_info = "";
        private String exp = "";//expression
        /// <summary>
        /// GetValue returns this initial marker when no value result was parsed, which tells an
        /// absent value apart from an empty one.
        /// </summary>
        private String value = "##$$";

        public MIVar(String n, int num, String t)
        {
            name = n;
            numchild = num;
            type_info = t;
        }

        public MIVar(MITuple tuple)
        {
            Parse(tuple);
        }

        public String GetVarName()
        {
            return name;
        }

        public String GetTypeInfo()
        {
            return type_info;
        }

        public int GetNumChild()
        {
            return numchild;
        }

        public String GetExp()
        {
            return exp;
        }

        public String GetValue()
        {
            return value;
        }

        private void Parse(MITuple tuple)
        {
            MIResult[] results = tuple.GetMIResults();

            for (int i = 0; i < results.Length; i++)
            {
                String var = results[i].GetVariable();
                MIValue val = results[i].GetMIValue();
                String content = "";

                // A tuple or list value gives an empty string, so a matching field is overwritten
                // with empty text rather than left at its default.
                if (val != null && val.GetType().Name == "MIConst")
                {
                    content = ((MIConst)val).GetCString();
                }

                if (var.StartsWith("numchild"))
                {
                    try
                    {
                        // A numchild text that does not convert leaves the count at its previous
                        // value.
                        numchild = Convert.ToInt32(content.Trim());
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                else if (var.StartsWith("name"))
                {
                    name = content;
                    continue;
                }
                else if (var.StartsWith("type"))
                {
                    type_info = content;
                    continue;
                }
                else if (var.StartsWith("exp"))
                {
                    exp = content;
                    continue;
                }
                else if (var.StartsWith("value"))
                {
                    value = content;
                    continue;
                }
            }
        }
    }
}
