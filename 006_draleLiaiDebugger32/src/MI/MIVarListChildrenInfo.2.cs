/*
 * Turns the result record of a child-listing reply into MIVar objects, one for each child of a
 * variable object. Parse runs in the constructor: it reads the numchild constant and walks the
 * children result, which may be a tuple or a list, through one of two matching ParseChildren
 * overloads. Each child tuple becomes an MIVar that goes both into the ordered array and into the
 * name lookup used by GetMIVar.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIVarListChildrenInfo : MIInfo
    {
        /// <summary>
        /// Never null after construction; empty when the reply is not done or lists no children.
        /// </summary>
        private MIVar[] children;
        private int numchild = 0;
        // MIVar's Name --> MIVar
        private Dictionary<string, MIVar> name_to_var = null;

        public MIVarListChildrenInfo(MIOutput record)
        {
            // Created before Parse so that the ParseChildren overloads can fill it.
            name_to_var = new Dictionary<string, MIVar>();
            miOutput = record;
            Parse();
        }

        public MIVar[] GetMIVars()
        {
            return children;
        }

        /// <summary>
        /// Returns null for an unknown name. If two children share a name, both stay in the array,
        /// but the lookup keeps only the later one.
        /// </summary>
        public MIVar GetMIVar(string name)
        {
            if (name_to_var.ContainsKey(name))
            {
                return name_to_var[name];
            }
            return null;
        }

        private void Parse()
        {
            List<MIVar> varlist = new List<MIVar>();
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] results = record.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        String variable = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();
                        if (variable.StartsWith("numchild"))
                        {
                            if (val.GetType().Name == "MIConst")
                            {
                                // A count that does not parse leaves numchild at 0.
                                string tmpString = ((MIConst)val).GetString();
                                try
                                {
                                    numchild = Convert.ToInt32(tmpString.Trim());
                                }
                                catch (Exception) { }
                            }
                        }
                        else if (variable.StartsWith("children"))
                        {
                            if (val.GetType().Name == "MITuple")
                            {
                                ParseChildren((MITuple)val, varlist);
                            }
                            else if (val.GetType().Name == "MIList")
                            {
                                ParseChildren((MIList)val, varlist);
                            }
                        }
                    }
                }
            }
            children = varlist.ToArray();
        }

        /// <summary>
        /// Takes only results whose names start with child and whose values are tuples. Each one is
        /// parsed by MIVar's tuple constructor, so its fields are stored undecoded.
        /// </summary>
        private void ParseChildren(MITuple tuple, List<MIVar> aList)
        {
            MIResult[] results = tuple.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string variable = results[i].GetVariable();
                if (variable.StartsWith("child"))
                {
                    MIValue val = results[i].GetMIValue();
                    if (val.GetType().Name == "MITuple")
                    {
                        MIVar var = new MIVar((MITuple)val);
                        aList.Add(var);
                        name_to_var[var.GetVarName()] = var;
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as the tuple overload, over the list's named results; bare values in the list
        /// are not read.
        /// </summary>
        private void ParseChildren(MIList list, List<MIVar> aList)
        {
            MIResult[] results = list.GetMIResults();
            for (int i = 0; i < results.Length; i++)
            {
                string variable = results[i].GetVariable();
                if (variable.StartsWith("child"))
                {
                    MIValue val = results[i].GetMIValue();
                    if (val.GetType().Name == "MITuple")
                    {
                        MIVar var = new MIVar((MITuple)val);
                        aList.Add(var);
                        name_to_var[var.GetVarName()] = var;
                    }
                }
            }
        }
    }
}
