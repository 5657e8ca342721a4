/*
 * Extracts a type's text from the console lines of a type-printing reply. The constructor parses
 * at once. The first line starting ~"type = gives the type, and a multi-line struct body is
 * collapsed by dropping its opening brace and appending whatever follows the closing brace on the
 * last line.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIRealTypeInfo : MIInfo
    {
        private string type = "";

        public MIRealTypeInfo(MIOutput record)
        {
            type = "";
            miOutput = record;
            Parse();
        }

        public string GetTypeInfo()
        {
            return type;
        }

        private void Parse()
        {
            if (IsDone() == true)
            {
                MIOutput output = GetMIOutput();
                MIOOBRecord[] records = output.GetMIOOBRecords();
                foreach (MIOOBRecord record in records)
                {
                    string s = record.toString();
                    // Example: the lines ~"type = struct pt {\n", ~"  int x;\n" and ~"} *\n" give
                    // struct pt, then * from the last line, so the result is struct pt *. Only the
                    // first matching line is used.
                    if (s.StartsWith("~\"type = "))
                    {
                        s = s.Substring(s.IndexOf('=') + 1);
                        int eqIndex = s.IndexOf('\\');
                        if (eqIndex != -1)
                        {
                            s = s.Substring(0, eqIndex);
                            type = s.Trim();
                        }
                        if (type.Contains("{"))
                            type = type.Remove(type.IndexOf("{"), 1).Trim();
                        s = records[records.Length - 1].toString();
                        eqIndex = s.IndexOf('\\');
                        if (eqIndex != -1)
                        {
                            s = s.Substring(0, eqIndex);
                        }
                        if( s .StartsWith( "~\"}"))
                            type = (type + s.Substring(3)).Trim();
                        break;
                    }
                }
            }
        }
    }
}
