/*
 * Extracts variable declarations from the text GDB prints for the info variables command. Parse
 * reads the stream records of a done reply and scans each record's C-string with ParseSymbols.
 * ParseSymbols tracks the current quoted file name, skips brace-enclosed bodies, and cuts a
 * declaration at each top-level semicolon into a name and a type. Declarations without a real
 * source file go to a globals list, and the rest are grouped per file name in MIVarEntry objects.
 * GetGlobals reparses on every call, while GetTypedVars only returns what the last GetGlobals call
 * built, so GetGlobals must be called first.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    //内部类， 用于复杂数据类型的信息的存储
    public class MIVarEntry {
        private String type = "";
        /// <summary>
        /// Stays null until the first AddVar, so GetMIVars returns null for an entry that never
        /// received a variable.
        /// </summary>
        private List<MIVar> vars = null;

        public String GetVarType()
        {
            return type;
        }

        public List<MIVar> GetMIVars()
        {
            return vars;
        }

        public void SetVarType(String tp)
        {
            type = tp;
        }

        public void AddVar(MIVar var)
        {
            if (vars == null)
            {
                vars = new List<MIVar>();
            }
            vars.Add(var);
        }
    };

    class MIInfoVariables : MIInfo
    {
        private List<MIVar> globals;
        private Dictionary<String, MIVarEntry> t2v_table = null;

        public MIInfoVariables(MIOutput record)
        {
            miOutput = record;
        }

        public List<MIVar> GetGlobals()
        {
            Parse();
            return globals;
        }

        public Dictionary<String, MIVarEntry> GetTypedVars()
        {
            return t2v_table;
        }

        private void Parse()
        {
            MIOutput output = GetMIOutput();
            if (output == null)
            {
                return;
            }

            MIResultRecord rr = output.GetMIResultRecord();
            if (rr == null)
            {
                return; //general error
            }

            if (!IsDone())
            {
                return;
            }

            MIResult[] results = rr.GetMIResults();

            IList<MIOOBRecord> oobs = output.GetMIOOBRecords();
            if (oobs == null || oobs.Count == 0)
            {
                return;
            }

            // Both collections are reset only after every early return has passed, so a failed or
            // not-done reply leaves the previous results in place, and records with no
            // declarations leave both collections null.
            globals = null;
            t2v_table = null;

            for (int i = 0; i < oobs.Count; i++)
            {
                MIOOBRecord oob = oobs[i];
                if (oob is MIStreamRecord)
                {
                    MIStreamRecord sr = (MIStreamRecord)oob;
                    ParseSymbols(sr.GetCString());
                }
            }
        }

        private void ParseSymbols(String symbol)
        {
            int i = 0;
            int brace = 0;
            bool start_match = false;
            String content = symbol;
            String filename = "";

            int len = content.Length;
            int pos = 0;
            String var;
            String vartype;

            for (i = 0; i < len; i++)
            {
                // The first quote starts a file name and the second ends it; pos marks where the
                // next declaration text begins.
                if (!start_match && content[i] == '"')
                { //start match
                    start_match = true;
                    pos = i;
                    continue;
                }
                else if (start_match && content[i] == '"')
                {  //find second ", match done
                    filename = content.Substring(pos + 1, i - pos - 1);
                    start_match = false;

                    // After a name ending in .h, three characters are skipped. After a name ending
                    // in .hh, five are skipped, but only when a backslash, n and a quote follow
                    // it. The loop's own increment then advances one character more.
                    if (filename.EndsWith(".h"))
                    {
                        i = i + 3;
                        pos = i;
                    } // special for C++ STL code
                    else if (filename.EndsWith(".hh") && content[i + 1] == '\\' && content[i + 2] == 'n' && content[i + 3] == '"')
                    {
                        i = i + 5;   // " n"
                        pos = i;
                    }
                    else
                    {
                        pos = i;
                    }

                    continue;
                }
                else if (content[i] == '{')
                {
                    // Only the outermost brace moves pos, and semicolons inside braces are
                    // ignored, so the members of a struct body are not reported as variables.
                    if (brace == 0)
                    {
                        pos = i;
                    }
                    brace++;
                    continue;
                }
                else if (content[i] == '}')
                {
                    brace--;
                    // Closing the outermost brace moves pos past it, so only the text after the
                    // body is taken at the next semicolon.
                    if (brace == 0)
                    {    // something, like `int a;'
                        pos = i + 1;
                        continue;
                    }
                    continue;
                }
                else if (content[i] == ';')
                {
                    if (brace != 0)
                    {
                        continue;
                    }

                    // Worked example: "static int counter;" has its last space at 10, so var is
                    // "counter" (the trailing ; is dropped) and vartype is "static int". GDB puts the
                    // line number first ("3:\tstatic int counter;"); it goes before the split.
                    String tmp = System.Text.RegularExpressions.Regex.Replace(content.Substring(pos, i - pos + 1).Trim(), @"^\d+:\\t", "");
                    int mm = tmp.LastIndexOf(' ');
                    if (mm != -1)
                    {
                        var = tmp.Substring(mm + 1, tmp.Length - mm - 2);
                        vartype = tmp.Substring(0, mm);
                        // A leading "struct" and the space after it are removed, so "struct point"
                        // becomes "point".
                        if (vartype.StartsWith("struct"))
                        {
                            vartype = vartype.Substring(7);
                        }
                    }
                    else
                    {
                        // Text with no space, such as a lone name, is dropped, and scanning
                        // resumes after the semicolon.
                        pos = i + 1;
                        continue;
                    }

                    MIVar v = new MIVar(var, 0, vartype);
                    // A file name of <built-in> or <command-line>, a name ending in .o, or no name
                    // at all counts as global. Any other name, such as main.c, becomes a key in
                    // t2v_table, and repeated names add to the same entry.
                    if (filename.Equals("<built-in>") || filename.EndsWith(".o") || filename.Equals("<command-line>") || filename == "")
                    {
                        if (globals == null)
                        {
                            globals = new List<MIVar>();
                        }
                        globals.Add(v);
                    }
                    else
                    {
                        if (t2v_table == null)
                        {
                            t2v_table = new Dictionary<string, MIVarEntry>();
                        }

                        if (!t2v_table.ContainsKey(filename))
                        {
                            t2v_table.Add(filename, new MIVarEntry());
                        }
                        t2v_table[filename].AddVar(v);
                    }

                    pos = i + 1;

                    continue;
                }
            }
        }
    }
}
