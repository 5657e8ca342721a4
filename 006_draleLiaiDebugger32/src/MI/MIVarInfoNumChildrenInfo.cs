/*
 * Reads the child count from a variable-object reply. Parsing runs once in the constructor, and
 * the count stays 0 when the reply is not done, has no numchild result, or its text is not an
 * integer.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    class MIVarInfoNumChildrenInfo:MIInfo
    {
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
            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIResultRecord rr = output.GetMIResultRecord();
                if (rr != null)
                {
                    //结果记录的内容
                    MIResult[] results = rr.GetMIResults();

                    for (int i = 0; i < results.Length; i++)
                    {
                        String var = results[i].GetVariable();

                        if (var.StartsWith("numchild"))
                        {
                            MIValue val = results[i].GetMIValue();

                            if (val.GetType().Name == "MIConst")
                            {
                                // Uses GetString rather than the raw GetCString that MIVar reads,
                                // then trims the text before converting it.
                                String content = ((MIConst)val).GetString();
                                try
                                {
                                    children = Convert.ToInt32(content.Trim());
                                }
                                catch (Exception)
                                {
                                }
                                // The loop goes on, so a later numchild result, if present,
                                // overwrites the count.
                                continue;
                            }
                        }
                    }
                }
            }
        }
    }
}
