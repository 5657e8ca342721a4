/*
 * Reads how many variable objects a deletion reply reports as removed. The constructor parses the
 * result record once, and the count comes from the decoded ndeleted constant.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIVarDeleteInfo : MIInfo
    {
        /// <summary>
        /// Stays 0 when the reply is not done, has no ndeleted result, or holds text that is not a
        /// whole number. A later ndeleted result overwrites an earlier one.
        /// </summary>
        private int ndeleted = 0;

        public MIVarDeleteInfo(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public int getNumberDeleted()
        {
            return ndeleted;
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
                        if (variable.StartsWith("ndeleted"))
                        {
                            MIValue val = results[i].GetMIValue();
                            // A value that is not a constant is ignored rather than read.
                            if (val.GetType().Name == "MIConst")
                            {
                                string tmpString = ((MIConst)val).GetString();
                                try
                                {
                                    ndeleted = Convert.ToInt32(tmpString.Trim());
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
