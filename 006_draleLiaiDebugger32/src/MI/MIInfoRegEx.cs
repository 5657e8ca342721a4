/*
 * Parses a completed reply's console lines of the form "name value" into id/value pairs, mapping
 * each name through the dictionary passed to the constructor. Each matching id produces eight
 * bytes: a four-byte id and a four-byte value from BitConverter. Unknown names, lines without a
 * space and unparsable values are skipped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIInfoRegEx : MIInfo
    {
        /// <summary>
        /// Name-to-id lookup. Names are compared case-insensitively by scanning every key.
        /// </summary>
        private Dictionary<string, int> csr_map;
        private byte[] values;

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
            // values stays null when the reply is not done.
            if (IsDone())
            {
                MIOutput ori_output = GetMIOutput();

                MIOOBRecord[] oob_records = ori_output.GetMIOOBRecords();
                List<byte> value_list = new List<byte>();
                if (oob_records != null)
                {
                    foreach (MIOOBRecord r in oob_records)
                    {
                        string res = r.toString();
                        if (res.StartsWith("~\""))
                        {
                            res = res.Substring(2);
                        }

                        // Records whose text begins with a backslash right after the stream prefix
                        // are skipped.
                        if (res.StartsWith("\\")) //continue
                        {
                            continue;
                        }

                        if (res.EndsWith("\"\n"))
                        {
                            res = res.Substring(0, res.Length - 2);
                        }

                        if (res.EndsWith("\""))
                        {
                            res = res.Substring(0, res.Length - 1);
                        }
                        res = res.Trim();
                        if (res == "") //继续
                        {
                            continue;
                        }
                        // The first space separates the register name from its value.
                        int loc = res.IndexOf(' ');
                        if (loc != -1)
                        {
                            string regid = res.Substring(0, loc);
                            int id = -1;
                            foreach (string new_key in csr_map.Keys)
                            {
                                if (String.Equals(new_key, regid, StringComparison.OrdinalIgnoreCase))
                                {
                                    id = csr_map[new_key];
                                    break;
                                }
                            }
                            if (id != -1)//是csr
                            {
                                // The value is everything after the first space, trimmed. Text
                                // from the first backslash on, such as a literal \t or \n escape,
                                // is cut off.
                                res = res.Substring(loc).Trim();
                                UInt32 value = 0;
                                try
                                {
                                    loc = res.IndexOf('\\');
                                    if (loc >= 0)
                                    {
                                        res = res.Substring(0, loc);
                                    }
                                    if (res.Length > 10)
                                    {
                                        value = Convert.ToUInt32(res.Substring(0, 10), 16);//fix:旧的调试器返回的值长为:0x0169000f,,有0x开头且偶尔是10个字符
                                    }
                                    else
                                    {
                                        // The value is read as hex whether or not it has a 0x
                                        // prefix, so "0x1800" and "1800" both give 6144.
                                        value = Convert.ToUInt32(res, 16);
                                    }
                                    value_list.AddRange(BitConverter.GetBytes(id));
                                    value_list.AddRange(BitConverter.GetBytes(value));
                                }
                                catch (Exception e)
                                {
                                    // A failed conversion is logged and the line dropped; parsing
                                    // continues with the next record.
                                    Logger.Log("csr解析错误");
                                    Logger.Log(e.Message + e.StackTrace);
                                    continue;
                                }
                            }
                        }
                    }
                }

                values = value_list.ToArray();
            }

        }
    }
}
