/*
 * Turns the console text of a register listing into a flat byte buffer of register numbers and
 * values. The constructor stores the reply and the name-to-number map, then parses at once, and
 * only register names found in the map are kept. Each kept register adds eight bytes: its number
 * as a 32-bit int, then its value as a 32-bit unsigned int, both in the machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIInfoRegEx : MIInfo
    {
        /// <summary>
        /// Stays null if the reply is not done; otherwise it holds the packed pairs, possibly none.
        /// </summary>
        byte[] values = null;
        Dictionary<string, int> csr_map;

        public MIInfoRegEx(MIOutput record, Dictionary<string, int> map)
        {
            miOutput = record;
            csr_map = map;
            Parse();
        }

        public byte[] GetValues()
        {
            return values;
        }

        private void Parse()
        {
            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIOOBRecord[] outputs = output.GetMIOOBRecords();
                List<byte> buf = new List<byte>();
                if (outputs != null)
                {
                    foreach (MIOOBRecord rec in outputs)
                    {
                        string s = rec.toString();
                        // Strips the ~" prefix and the closing quote and newline that
                        // MIStreamRecord.toString adds, leaving the still-escaped line. A line
                        // that then starts with a backslash, such as a lone escaped newline, is
                        // skipped.
                        if (s.StartsWith("~\""))
                            s = s.Substring(2);
                        if (s.StartsWith(@"\"))
                            continue;

                        if (s.EndsWith("\"\n"))
                            s = s.Substring(0, s.Length - 2);
                        if (s.EndsWith(@""""))
                            s = s.Substring(0, s.Length - 1);
                        s = s.Trim();
                        if (s == "")
                            continue;

                        int split = s.IndexOf(' ');
                        if (split == -1)
                            continue;
                        string key = s.Substring(0, split);
                        int csrNum = -1;
                        // Names are compared without regard to case, and the first matching map
                        // key supplies the register number.
                        foreach (string k in csr_map.Keys)
                        {
                            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                            {
                                csrNum = csr_map[k];
                                break;
                            }
                        }
                        if (csrNum == -1)
                            continue;

                        s = s.Substring(split).Trim();
                        UInt32 val = 0;
                        try
                        {

                            // Example: after the name, 0x1880\t6272\n is cut at its first
                            // backslash to 0x1880, which parses as hex to 6272 because the 0x
                            // prefix is accepted. Longer text is cut to its first ten characters,
                            // enough for 0x plus eight digits.
                            split = s.IndexOf('\\');
                            if( split>=0)
                                s = s.Substring(0,split);
                            if (s.Length > 10)
                                val = Convert.ToUInt32(s.Substring(0, 10),16);
                            else
                                val = Convert.ToUInt32(s,16);

                            // Both parts are added only after the value has parsed, so a failed
                            // line adds no bytes and the buffer always stays in whole eight-byte
                            // pairs.
                            buf.AddRange(BitConverter.GetBytes(csrNum));
                            buf.AddRange(BitConverter.GetBytes(val));
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("csr解析错误");
                            Logger.Log(ex.Message + ex.StackTrace);
                        }
                    }
                }
                values = buf.ToArray();
            }
        }
    }
}
