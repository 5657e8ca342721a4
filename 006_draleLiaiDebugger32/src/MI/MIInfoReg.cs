/*
 * Extracts register values from the console stream records of a completed reply. Each record's
 * text is stripped of its stream quoting and matched to a register id through
 * CoreRegInfo.IsStartWithReg. Its value token is then appended to a flat byte array. Ids 14, 13
 * and 0 are also kept in their own fields for the getters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    class MIInfoReg : MIInfo
    {
        /// <summary>
        /// Five bytes per register: one id byte followed by the four value bytes from BitConverter,
        /// in the machine's byte order.
        /// </summary>
        private byte[] reg_values;
        private uint lr_reset_value;
        private uint r0_value;
        private uint sp_value;

        public MIInfoReg(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public byte[] GetRegValues()
        {
            return reg_values;
        }

        public uint GetLrResetValue()
        {
            return lr_reset_value;
        }

        public uint GetR0Value()
        {
            return r0_value;
        }

        public uint GetSpValue()
        {
            return sp_value;
        }

        private void Parse()
        {
            // If the reply is not done, nothing is parsed and reg_values stays null.
            if (IsDone())
            {
                MIOutput ori_output = GetMIOutput();

                MIOOBRecord[] oob_records = ori_output.GetMIOOBRecords() ;
                List<byte> value_list = new List<byte>();
                if (oob_records != null)
                {
                    foreach (MIOOBRecord r in oob_records)
                    {
                        // Relies on the record's text form starting with ~" and ending with a
                        // quote and a newline, which are removed before matching.
                        string res = r.toString();
                        if (res.StartsWith("~\""))
                        {
                            res = res.Substring(2);
                        }

                        if (res.EndsWith("\"\n"))
                        {
                            res = res.Substring(0, res.Length - 2);
                        }

                        if (res.EndsWith("\""))
                        {
                            res = res.Substring(0, res.Length - 1);
                        }

                        int id = CoreRegInfo.IsStartWithReg(res);
                        uint value = 0;

                        if (id != -1)
                        {
                            res = res.Trim();
                            // Removes a trailing literal backslash-n, which TranslateCString
                            // leaves as two characters, and then any real newline.
                            if (res.EndsWith("\\n"))
                            {
                                res = res.Substring(0, res.Length - 2);
                            }
                            if(res.EndsWith("\n"))
                            {
                                res = res.Substring(0, res.Length - 1);
                            }

                            string[] result = res.Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Tokens are tried from the last to the second; the first token, the
                            // register name, is never parsed. The first token that converts wins,
                            // so "r0 0x1 1" gives decimal 1 from its last token.
                            for (int i = result.Length - 1; i > 0; i--)
                            {
                                try
                                {
                                    // Tokens longer than 10 characters are cut to their first 10
                                    // and read as hex, which fits "0x" plus eight digits.
                                    if (result[i].Length > 10)
                                    {
                                        value = Convert.ToUInt32(result[i].Substring(0, 10), 16);
                                    }
                                    else
                                    {
                                        int base_value = 10;
                                        // Shorter tokens are read as hex only when they contain a
                                        // 0x or 0X marker; otherwise they are read as decimal.
                                        if(result[i].Contains("0x") || result[i].Contains("0X"))
                                        {
                                            base_value = 16;
                                        }
                                        value = Convert.ToUInt32(result[i], base_value);
                                    }
                                    value_list.Add((byte)id);
                                    value_list.AddRange(BitConverter.GetBytes(value));
                                    if (id == 14)
                                    {
                                        lr_reset_value = value;
                                    }
                                    else if (id == 13)
                                    {
                                        sp_value = value;
                                    }
                                    else if (id == 0)
                                    {
                                        r0_value = value;
                                    }
                                    break;
                                }
                                catch (Exception)
                                {
                                    // A token that fails to convert moves the scan one token to
                                    // the left. If no token converts, the register is left out.
                                    continue;
                                }
                            }

                        }
                    }
                }

                reg_values = value_list.ToArray();
            }

        }
    }
}
