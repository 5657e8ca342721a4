/*
 * Reads a variable object's child count from the numchild constant of its result record, parsing
 * once in the constructor.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIVarInfoNumChildrenInfo : MIInfo
    {
        /// <summary>
        /// Stays 0 if the reply is not done, lacks numchild, or holds text that is not a whole
        /// number, since conversion errors are swallowed.
        /// </summary>
        private int children = 0;

        public MIVarInfoNumChildrenInfo(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public int GetChildNumber()
        {
            return children;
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
                        if (variable.StartsWith("numchild"))
                        {
                            MIValue val = results[i].GetMIValue();
                            if (val.GetType().Name == "MIConst")
                            {
                                // The text is decoded first and then trimmed, so surrounding
                                // spaces, as in " 3 ", still give 3.
                                string tmpString = ((MIConst)val).GetString();
                                try
                                {
                                    children = Convert.ToInt32(tmpString.Trim());
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                }
            }
        }
    }
}
