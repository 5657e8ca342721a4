/*
 * Extracts a type string from a finished command's output: the constructor stores the output and
 * parses it at once, and GetTypeInfo returns what was found or an empty string.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIVarInfoTypeInfo : MIInfo
    {
        private string type_info = "";
        public MIVarInfoTypeInfo(MIOutput record)
        {
            miOutput = record;
            parse();
        }
        public string GetTypeInfo()
        {
            return type_info;
        }
        private void parse()
        {
            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIResultRecord rr = output.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] results = rr.GetMIResults();
                    for (int i = 0; i < results.Length; i++)
                    {
                        string var = results[i].GetVariable();
                        // This is a prefix match, so any variable name beginning with "type"
                        // qualifies; when several match, the last constant one wins.
                        if (var.StartsWith("type"))
                        {
                            MIValue val = results[i].GetMIValue();
                            // Compares the runtime type name exactly, so only values whose class
                            // is named MIConst are read.
                            if (val.GetType().Name == "MIConst")
                            {
                                type_info = ((MIConst)val).GetString();
                            }
                        }
                    }
                }
            }
        }
    }
}
