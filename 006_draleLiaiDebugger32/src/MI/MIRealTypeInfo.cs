/*
 * Pulls type text out of a finished GDB/MI reply from the first console record that starts with
 * "type = ". For a struct that spans several records, it drops the opening brace and appends
 * whatever follows the closing brace in the last record. If the reply is not done or has no such
 * record, the type stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    public class MIRealTypeInfo : MIInfo
    {
        public MIRealTypeInfo(MIOutput record)
        {
            type = "";
            this.miOutput = record;
            Parse();
        }
        public string GetTypeInfo()
        {
            return type;
        }
        private void Parse()
        {
            if(IsDone())
            {
                MIOutput out_put = GetMIOutput();

                MIOOBRecord[] oob = out_put.GetMIOOBRecords();
                string txt;
                int index;
                foreach(MIOOBRecord rec in oob)
                {
                    txt = rec.toString();
                    if(txt.StartsWith("~\"type = "))
                    {
                        // Keeps the text after "=" and cuts at the first backslash, which drops
                        // the escaped newline and closing quote of the record.
                        txt = txt.Substring(txt.IndexOf('=') + 1);
                        index = txt.IndexOf('\\');
                        if(index != -1)
                        {
                            txt = txt.Substring(0, index);
                            type = txt.Trim();
                        }
                        // Only the first "{" is removed.
                        if(type.Contains("{"))
                            type = type.Remove(type.IndexOf("{"), 1).Trim();
                        // For example, "type = struct point {" with a last record of "} *" yields
                        // "struct point *".
                        txt = oob[oob.Count() - 1].toString();
                        index = txt.IndexOf('\\');
                        if(index != -1)
                        {
                            txt = txt.Substring(0, index);
                        }
                        if(txt.StartsWith("~\"}")) //some struct
                        {
                            type = (type + txt.Substring(3)).Trim();
                        }
                        break;
                    }
                }
            }
        }

        private string type;
    }
}
