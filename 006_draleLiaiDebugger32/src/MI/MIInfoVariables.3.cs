/*
 * Reads the console text of a global-variables listing and groups the declared variables by source
 * file. MIInfoVariables.Parse runs a small state machine over the stream records: a File header
 * makes the next record the file name, the records after that are declaration lines for that file,
 * and assembly files are skipped until the next header. Each declaration line goes to
 * MIGlobalVariable, whose regular expression pulls out the name, type and static flag; lines it
 * cannot match are dropped.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    // ファイル毎のグローバル変数を管理をするクラス
    class MIGlobalVariable
    {
        private string name = "";
        private string type;
        private bool is_static;
        private string file;
        /// <summary>
        /// Matches one escaped declaration line ending in ;\n. The line may start with static and
        /// volatile, then has a type ending in a space, star or parenthesis, an identifier, and an
        /// optional [N] array size.
        /// </summary>
        private static System.Text.RegularExpressions.Regex regex
            = new System.Text.RegularExpressions.Regex(
                @"(?<static>(static )?)(?<volatile>(volatile )?)(?<type>.+[ ( *)]{1})((?<name>[_a-zA-Z]+\w*)" +
                @"(?<array>(\[\d+\])?)){1};\\n");

        public MIGlobalVariable(string str)
        {
            parse(str);
        }

        public string GetName()
        {
            return name;
        }
        /// <summary>
        /// Hides object.GetType, so on a MIGlobalVariable reference this returns the declared type
        /// text, not the runtime type.
        /// </summary>
        public string GetType()
        {
            return type;
        }
        public bool IsStatic()
        {
            return is_static;
        }
        public string GetFile()
        {
            return file;
        }
        public void SetFile(string file)
        {
            this.file = file;
        }

        /// <summary>
        /// If the line does not match, the name stays empty and the caller drops the object.
        /// Example: int buf[16];\n gives name buf, and its type is int followed by two spaces and
        /// [16], because the type group keeps its closing space.
        /// </summary>
        private void parse(string str)
        {
            System.Text.RegularExpressions.Match m = regex.Match(str);
            if (m.Success)
            {
                string ret;
                ret = m.Result("${static}");
                if (ret == "static ")
                    is_static = true;
                else
                    is_static = false;

                this.name = m.Result("${name}");
                ret = m.Result("${type}");
                string array = m.Result("${array}");
                if (array != "")
                    this.type = ret + " " + array;
                else
                    this.type = ret;
            }
        }
    }

    class MIInfoVariables : MIInfo
    {
        /// <summary>
        /// File name mapped to its variables. It is created before the done check, so it is never
        /// null after construction, only possibly empty.
        /// </summary>
        private Dictionary<string, List<MIGlobalVariable>> globals;

        public MIInfoVariables(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public Dictionary<string, List<MIGlobalVariable>> GetVariables()
        {
            return globals;
        }

        private void Parse()
        {
            globals = new Dictionary<string, List<MIGlobalVariable>>();
            if (IsDone())
            {
                MIOutput output = GetMIOutput();
                MIOOBRecord[] outputs = output.GetMIOOBRecords();
                if (outputs != null)
                {
                    // 0 before any file header, 1 while expecting the file name, 2 while reading
                    // declarations, 3 while skipping an assembly file until the next header.
                    int state = 0;
                    string fileName = "";
                    // Net count of open braces across declaration lines. It is carried from record
                    // to record so that the body of a multi-line struct or union is not parsed
                    // line by line.
                    int bracketCount = 0;
                    foreach (MIOOBRecord rec in outputs)
                    {
                        string s = rec.toString();
                        if (s.StartsWith("~\""))
                            s = s.Substring(2);
                        if (s.EndsWith("\"\n"))
                            s = s.Substring(0, s.Length - 2);
                        if (s.EndsWith(@""""))
                            s = s.Substring(0, s.Length - 1);
                        // The non-debugging symbols section ends the scan, and nothing after it is
                        // read.
                        if (s.StartsWith("\\nNon"))
                        {
                            state = 0;
                            break;
                        }
                        if (s.StartsWith("\nFile") || s.StartsWith("\\nFile"))
                        {
                            state = 1;
                        }
                        else if (state == 1)
                        {
                            // The name runs up to the last colon, so foo.c: gives foo.c. A file
                            // seen before reuses its list instead of adding a second key.
                            fileName = s.Substring(0, s.LastIndexOf(':'));
                            string ext = System.IO.Path.GetExtension(fileName).ToUpper();
                            // Upper-casing first makes both .s and .S count as assembly.
                            if (ext == ".S")
                            {
                                state = 3;  // skip
                            }
                            else
                            {
                                // add it in
                                if (!globals.ContainsKey(fileName))
                                {
                                    List<MIGlobalVariable> val = new List<MIGlobalVariable>();
                                    globals.Add(fileName, val);
                                }
                                state = 2;
                            }
                        }
                        else if (state == 2)
                        {
                            // GDB puts the line number first, as in "3:\tstatic int s_static;\n"; it
                            // goes before the declaration is read, so "static " starts the line.
                            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\d+:\\t", "");
                            // A line is parsed only when the running count is zero. A line like
                            // struct { raises the count to 1 and is skipped, the inner lines stay
                            // skipped, and the line that closes the brace is the one that gets
                            // parsed.
                            bracketCount += GetBracketCount(s);
                            if (bracketCount == 0)
                            {
                                MIGlobalVariable val = new MIGlobalVariable(s);
                                if (val.GetName() != "")
                                {
                                    val.SetFile(fileName);
                                    globals[fileName].Add(val);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the number of opening minus closing braces in one line, e.g. 1 for struct s {,
        /// -1 for };, and 0 for {}.
        /// </summary>
        private int GetBracketCount(string s)
        {
            int ret = 0;
            foreach (char c in s)
            {
                if (c == '{')
                {
                    ret++;
                }
                else if (c == '}')
                {
                    ret--;
                }
            }
            return ret;
        }
    }
}
