/*
 * Holds one parsed GDB/MI response: the out-of-band records, an optional result record, and the
 * raw text. toString joins the out-of-band records and then the result record.
 * GetMIOOBRecordsToString turns out-of-band records into display lines by stripping MI quoting,
 * trailing newlines and "[with _Tp ...]" annotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    public class MIOutput
    {
        //0or1 result record as one cycle wrapped by gdb prompt
        private MIResultRecord rr;

        public MIResultRecord GetMIResultRecord()
        {
            return rr;
        }
        public void SetMIResultRecord(MIResultRecord res)
        {
            rr = res;
        }

        public MIOOBRecord[] GetMIOOBRecords()
        {
            return oobs;
        }
        public void SetMIOOBRecords(MIOOBRecord[] bands)
        {
            oobs = bands;
        }
        public void Reindex()
        {
            if(rr != null)
                rr.Reindex();
        }
        public string toString()
        {
            string res = "";
            for(int i = 0; i < oobs.Length; i++)
                res += oobs[i].toString();
            if(rr != null)
                res += rr.toString();
            return res;
        }

        public string GetOriTxt()
        {
            return ori_txt;
        }

        public void SetOriTxt(string str)
        {
            ori_txt = str;
        }
        public string[] GetMIOOBRecordsToString()
        {
            List<string> result = new List<string>();
            // Reading starts at index 2, so the first two out-of-band records are never returned;
            // records containing ");" are skipped too.
            int index = 2;
            while(index < oobs.Count())
            {
                string str = oobs[index++].toString();
                if(str.Contains(");"))
                    continue;
                // For example, record text ~"x = 5\n" followed by a newline becomes x = 5: first
                // the ~" prefix goes, then the closing quote and newline, then the escaped \n.
                if(str.StartsWith("~\"")) str = str.Substring(2);
                if(str.EndsWith("\"\n")) str = str.Substring(0, str.Length - 2);
                if(str.EndsWith("\\n")) str = str.Substring(0, str.Length - 2);
                if(str.Contains("[with _Tp")) //external from MI, will break the display structure of string
                {
                    int index1 = str.IndexOf("[with _Tp");
                    string printstr = str.Substring(index1);
                    if(printstr.Contains("]"))
                    {
                        int index2 = printstr.IndexOf("]");
                        // Removes everything from "[with _Tp" through the first "]" after it, so
                        // "f() [with _Tp = int]" becomes "f() " before trimming.
                        str = str.Remove(index1, index2 + 1);
                    }
                }
                if(str != "")
                    result.Add(str.Trim());
            }
            return result.ToArray();
        }

        /// <summary>
        /// Starts as a shared empty array, so toString and the record loops have something to walk
        /// before any records are set.
        /// </summary>
        private MIOOBRecord[] oobs = null_OOBrecord;
        private string ori_txt = "";
        private static readonly MIOOBRecord[] null_OOBrecord = new MIOOBRecord[0];

        //-----------------------------------------------------------------------

        public const string K_Terminator = "(gdb)";
        public const string K_Quit = "&\"quit  \\n\"";
    }
}
