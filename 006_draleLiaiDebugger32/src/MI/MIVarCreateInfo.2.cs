/*
 * Reads the name, child count and type from the result record of a variable-creation reply,
 * decoding each constant. The constructor parses at once. GetMIVar turns these fields into an
 * MIVar on its first call and returns that same object afterwards. A separate in-scope status
 * starts at 0 and changes only through ChangeInScope.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIVarCreateInfo : MIInfo
    {
        private string name = "";
        private int num_child = 0;
        private string type = "";
        private MIVar child;
        private int in_scope = 0;

        public MIVarCreateInfo(MIOutput record)
        {
            miOutput = record;
            in_scope = 0;
            Parse();
        }

        /// <summary>
        /// Built from the fields on the first call and cached, so every caller shares one MIVar
        /// instance.
        /// </summary>
        public MIVar GetMIVar()
        {
            if (child == null)
            {
                child = new MIVar(name, num_child, type);
            }
            return child;
        }

        public string GetName()
        {
            return name;
        }

        /// <summary>
        /// A nonzero status overwrites the stored one, and zero only reads it. After
        /// ChangeInScope(-1), ChangeInScope(0) returns -1.
        /// </summary>
        public int ChangeInScope(int status)
        {
            if (status != 0)
            {
                in_scope = status;
            }
            return in_scope;
        }

        private void Parse()
        {
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] results = record.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string variable = results[i].GetVariable();
                        MIValue val = results[i].GetMIValue();
                        string tmpString = "";
                        if (val.GetType().Name == "MIConst")
                        {
                            tmpString = ((MIConst)val).GetString();
                        }
                        if (variable.StartsWith("name"))
                        {
                            name = tmpString;
                        }
                        else if (variable.StartsWith("numchild"))
                        {
                            try
                            {
                                // A count that fails to parse leaves num_child at 0.
                                num_child = Convert.ToInt32(tmpString.Trim());
                            }
                            catch (Exception) { }
                        }
                        else if (variable.StartsWith("type"))
                        {
                            type = tmpString;
                        }
                    }
                }
            }
        }
    }
}
