/*
 * Holds one MI constant as its raw, still-escaped C string text and decodes it on request.
 * GetString walks the text once, with a flag for a pending backslash, and passes each escaped
 * character to IsoC, which turns it into the real character. The static GetString is also what
 * MIStreamRecord uses to decode stream text, so both kinds of record share one escape rule.
 */
namespace draleLia.iDebugger32.MI
{
    public class MIConst : MIValue
    {
        private string cstring = "";

        public MIConst()
        {
        }

        public string GetCString()
        {
            return cstring;
        }

        public void SetCString(string str)
        {
            cstring = str;
        }

        //Decode ISO C string
        public string GetString()
        {
            return GetString(cstring);
        }

        /// <summary>
        /// Example: the raw text say \"hi\"\n becomes say "hi" followed by a real newline. A
        /// doubled backslash yields one backslash.
        /// </summary>
        public static string GetString(string str)
        {
            string result = @"";
            bool escape = false;

            for (int i = 0; i < str.Length; i++)
            {
                char ch = str[i];
                if (ch == '\\')
                {
                    if (escape)
                    {
                        result += (ch.ToString());
                        escape = false;
                    }
                    else
                    {
                        escape = true;
                    }
                }
                else
                {
                    if (escape)
                    {
                        result += IsoC(ch);
                    }
                    else
                    {
                        result += (ch.ToString());
                    }
                    escape = false;
                }
            }
            // A backslash at the very end has nothing to escape, so it is written out as a plain
            // backslash.
            if (escape)
            {
                result += @"\";
            }
            return (result);
        }

        /// <summary>
        /// Maps the letter after a backslash to the C escape it names. Any character not listed
        /// comes back unchanged, so \q decodes to q and \" to a plain quote.
        /// </summary>
        private static string IsoC(char c)
        {
            string output = @"";
            output += c;
            if (c == '"')
            {
                output = @"""";
            }
            else if (c == '\'')
            {
                output = @"'";
            }
            else if (c == '?')
            {
                output = @"?";
            }
            else if (c == 'a')
            {
                output = "\a";
            }
            else if (c == 'b')
            {
                output = "\b";
            }
            else if (c == 'f')
            {
                output = "\f";
            }
            else if (c == 'n')
            {
                output = "\n";
            }
            else if (c == 'r')
            {
                output = "\r";
            }
            else if (c == 't')
            {
                output = "\t";
            }
            else if (c == 'v')
            {
                output = "\v";
            }

            return (output);
        }

        public void Reindex()
        {
            //nothing to do for MIConst
        }

        /// <summary>
        /// Returns the raw, undecoded text rather than the GetString result.
        /// </summary>
        public string toString()
        {
            return GetCString();
        }
    }
}
