/*
 * Collects the children listed in a variable-object reply, parsing once in the constructor. Each
 * child result whose value is an MITuple becomes an MIVar. It is kept in reply order in an array
 * and indexed by its variable-object name for lookup. The children may arrive as an MIList or an
 * MITuple, and both ParseChildren overloads do the same work. When the reply is not done or has no
 * result record, the array is empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    class MIVarListChildrenInfo:MIInfo
    {
        private MIVar[] children;
        private int numchild = 0;//number of children

        private Dictionary<String, MIVar> name_to_var;

        public MIVarListChildrenInfo(MIOutput record)
        {
            // Created before Parse runs, since parsing fills it.
            name_to_var = new Dictionary<string, MIVar>();
            miOutput = record;
            Parse();
        }

        public MIVar[] GetMIVars()
        {
            return children;
        }

        /// <summary>
        /// Returns null for a name that was not in the reply, so callers must check the result
        /// before using it.
        /// </summary>
        public MIVar GetMIVar(String name)
        {
            if (name_to_var.ContainsKey(name))
            {
                return name_to_var[name];
            }
            return null;
        }

        private void Parse()
        {
            List<MIVar> aList = new List<MIVar>();
            
            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIResultRecord rr = output.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] results = rr.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        String var = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();

                        if (var.StartsWith("numchild"))
                        {
                            if (val.GetType().Name == "MIConst")
                            {
                                String content = ((MIConst)val).GetString();
                                try
                                {
                                    // A count that is not an integer leaves numchild at 0.
                                    numchild = Convert.ToInt32(content.Trim());
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        else if (var.StartsWith("children"))
                        {
                            if (val.GetType().Name == "MITuple")
                            {
                                ParseChildren((MITuple)val, aList);
                            }
                            else if (val.GetType().Name == "MIList")
                            {
                                ParseChildren((MIList)val, aList);
                            }
                        }
                    }
                }
            }
            children = aList.ToArray();
        }

        private void ParseChildren(MITuple tuple, List<MIVar> aList) 
        {
            MIResult[] results = tuple.GetMIResults();

            for (int i = 0; i < results.Length; i++)
            {
                String var = results[i].GetVariable();
                // The child prefix matches any name beginning with child, but only results whose
                // value is a tuple are taken.
                if (var.StartsWith("child"))
                {
                    MIValue val = results[i].GetMIValue();
                    if (val.GetType().Name == "MITuple")
                    {
                        MIVar v = new MIVar((MITuple)val);
                        aList.Add(v);
                        // Indexer assignment rather than Add, so a repeated name replaces the
                        // earlier child in the map instead of throwing, while the array keeps
                        // both.
                        name_to_var[v.GetVarName()] = v;
                    }
                }
            }
        }

        private void ParseChildren(MIList list, List<MIVar> aList) 
        {
            MIResult[] results = list.GetMIResults();

            for (int i = 0; i < results.Length; i++)
            {
                String var = results[i].GetVariable();
                if (var.StartsWith("child"))
                {
                    MIValue val = results[i].GetMIValue();
                    if (val.GetType().Name == "MITuple")
                    {
                        MIVar v = new MIVar((MITuple)val);
                        aList.Add(v);
                        name_to_var[v.GetVarName()] = v;
                    }
                }
            }
        }

    }
}
