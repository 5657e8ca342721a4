/*
 * Reads the decoded type text of a variable object from its result record, parsing once in the
 * constructor.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIVarInfoTypeInfo : MIInfo
    {
        /// <summary>
        /// Empty until a type result with a constant value is seen; later such results overwrite
        /// earlier ones.
        /// </summary>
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
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] result = record.GetMIResults();
                    for (int i = 0; i < result.Length; i++)
                    {
                        string variable = result[i].GetVariable();
                        // Because of prefix matching, any result whose name begins with type is
                        // read here.
                        if (variable.StartsWith("type"))
                        {
                            MIValue val = result[i].GetMIValue();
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
