/*
 * Holds everything parsed from one GDB/MI reply: the out-of-band records in arrival order, the
 * result record or null, and the raw text. toString prints the records back in that order.
 * GetMIOOBRecordsToString turns the stream records into plain text lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// This class encapsulates the result of GDB/MI command execution.
    /// </summary>
    public class MIOutput
    {
        public const string K_Terminator = "(gdb)";		/// 停止的标志
        public const string K_Quit = "&\"quit  \\n\"";	/// 退出J-Tlink命令的时候返回的值

        private MIResultRecord rr = null;
        /// <summary>
        /// Starts as a shared empty array, so toString and the loops work before SetMIOOBRecords is
        /// called.
        /// </summary>
        private MIOOBRecord[] oobs = null_OOBrecord;
        private string ori_txt = "";

        private static MIOOBRecord[] null_OOBrecord = new MIOOBRecord[0];

        /// <summary>
        /// 返回处理结果.
        /// </summary>
        /// <returns>the GDB/MI result record.</returns>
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
            if (rr != null)
            {
                rr.Reindex();
            }
        }

        public string toString()
        {
            string str = "";

            for (int i = 0; i < oobs.Length; i++)
            {
                str += oobs[i].toString();
            }
            if (rr != null)
            {
                str += rr.toString();
            }

            return str;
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
            List<string> list = new List<string>();
            int i = 0;
            // Starts at index 2, so the first two out-of-band records are never included; records
            // containing ); are also skipped.
            for (int k = 2; k < oobs.Count(); k++)
            {
                var dd = oobs[k];
                var str = dd.toString();
                if (str.Contains(");"))
                    continue;
                if (str.StartsWith("~\""))
                    str = str.Substring(2);
                if (str.EndsWith("\"\n"))
                    str = str.Substring(0, str.Length - 2);
                if (str.EndsWith("\\n"))
                    str = str.Substring(0, str.Length - 2);

                // Removes the first [with _Tp ...] clause through its closing bracket, e.g. f<int>
                // [with _Tp = int] becomes f<int> after Trim.
                if (str.Contains("[with _Tp"))
                {
                    int Index = str.IndexOf("[with _Tp");
                    var New=str.Substring(Index);
                    if (New.Contains("]"))
                    {
                        int get = New.IndexOf("]");
                        str = str.Remove(Index, get+1);
                    }
                
                }

                // The empty check runs before Trim, so a line of only spaces is added as an empty
                // string.
                if(str!="")
                list.Add(str.Trim());
            }
            return list.ToArray();
        }
    }
}
