/*
 * Reads a debugger MI response as the answer to a line-information query. When the base class
 * reports completion, it scans the out-of-band records for a line/file/address description or a
 * no-line-number message; on an error it looks for an undefined-function message. The constructor
 * stores the record and parses at once, so the flags and GetLineInfo are ready right after
 * construction. ParseFile cuts out the fields using GetNumber to find token ends.
 */
using System;
namespace draleLia.iDebugger32.MI
{
    class MIInfoLine : MIInfo
    {
        bool has_return = false;
        bool no_line = false;
        public static String SourceFolder;
        Line line_info = null;

        public MIInfoLine(MIOutput record)
        {
            miOutput = record;
            Parse();
        }


        public Line GetLineInfo()
        {
            return line_info;
        }


        /// <summary>
        /// Overrides the base completion test: a no-line-number reply leaves this false, so callers
        /// must check IsNoLine separately.
        /// </summary>
        public override bool IsDone() {
            return has_return;
        }

        public bool IsNoLine()
        {
            return no_line;
        }

        public void Parse()
        {
            if (base.IsDone())
            {
                MIOutput record = GetMIOutput();
                MIOOBRecord[] oobRecords = record.GetMIOOBRecords();

                Line line = new Line();
                //parse line information
                if (oobRecords != null)
                {
                    // The scan stops at the first record that parses or that reports no line
                    // number; a matching record whose ParseFile fails is skipped and scanning
                    // continues.
                    foreach (MIOOBRecord oobr in oobRecords)
                    {
                        string str = oobr.toString();
                        if (str.IndexOf("Line") != -1 && str.IndexOf('\"') != -1 && str.IndexOf("starts at address") != -1)
                        {
                            if (ParseFile(str))
                            {
                                has_return = true;
                                break;
                            }
                        }
                        else if(str.IndexOf("No line number information available for address") != -1) {
                            no_line = true;
                            break;
                        }
                    }
                }
            }
            //parse error message
            else if (IsError())
            {
                MIOutput record = GetMIOutput();
                MIOOBRecord[] oobRecords = record.GetMIOOBRecords();

                if (oobRecords != null)
                {
                    foreach (MIOOBRecord oob in oobRecords)
                    {
                        if (oob.toString().IndexOf("function") != -1 && oob.toString().IndexOf("not defined") != -1)
                        {
                            // An undefined function also counts as done, with GetLineInfo
                            // returning null.
                            has_return = true;
                            line_info = null;
                            break;
                        }
                    }
                }
            }
        }

        public bool ParseFile(String value)
        {
            Line line = new Line();
            string number = "";
            // The offsets 5, 18 and 8 below are the lengths of the matched phrases, so each
            // Substring starts just after its phrase.
            int pos = value.IndexOf("Line ");
            if (pos != -1) {
                value = value.Substring(pos + 5);
                number = GetNumber(value, ref pos);
                // An empty or non-numeric token makes Convert throw, which is turned into a false
                // result.
                try {
                    line.LineNo = Convert.ToInt32(number);
                }
                catch (Exception e){
                    return false;
                }
                value = value.Substring(pos);
            }
            else {
                return false;
            }
            pos = value.IndexOf('\"');
            if (pos != -1)
            {
                value = value.Substring(pos+1);
                pos = value.IndexOf('\"');
                if (pos != -1) {
                    line.FileName = value.Substring(0,pos).Trim();
                    value = value.Substring(pos);
                }
                else{
                    return false;
                }
            }
            else {
                return false;
            }
            // Both address phrases are optional: if one is absent that field keeps its default and
            // parsing still succeeds. The base-16 Convert accepts the 0x prefix that GetNumber
            // keeps.
            pos = value.IndexOf("starts at address ");
            if (pos != -1) {
                value = value.Substring(pos + 18);
                number = GetNumber(value, ref pos);
                try {
                    line.StartAddress = Convert.ToInt32(number, 16);
                }
                catch (Exception e){
                    return false;
                }
                value = value.Substring(pos);
            }
            pos = value.IndexOf("ends at ");
            if (pos != -1)
            {
                value = value.Substring(pos + 8);
                number = GetNumber(value, ref pos);
                try
                {
                    line.EndAddress = Convert.ToInt32(number, 16);
                }
                catch (Exception e)
                {
                    return false;
                }
            }
            line_info = line;
            return true;
        }


        /// <summary>
        /// Collects the leading run of letters and digits and sets pos to its length so callers can
        /// skip past it; input that starts with a space yields "" and pos 0.
        /// </summary>
        public String GetNumber(String str, ref int pos) {
            string ret = "";
            pos = 0;
            foreach (Char c in str) {
                if (Char.IsLetterOrDigit(c))
                {
                    ret += c;
                    pos += 1;
                }
                else {
                    break;
                }
            }
            return ret;
        }
    }
}
