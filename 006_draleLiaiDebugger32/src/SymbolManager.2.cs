/*
 * Turns debugger watch expressions into SymbolInfo trees by driving gdb through a
 * DeviceController, and formats the values gdb reports. GetSymbolInfo is the entry point: ParseVar
 * splits an expression into a root and a member path, and CreateVarInfo, UpdateVar and
 * CreateChildInfo create and refresh MI variable objects along that path. EvaluateVar and
 * FormatValue then turn the result into display text. STL containers are expanded instead by print
 * commands from a sourced stl-views.gdb script, and ptype output is parsed into class layouts to
 * size map entries. Dictionaries cache var objects, child lists, types, layouts and built symbols;
 * ClearBuffer drops the per-stop caches and Terminate drops all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeldeLia;
using System.Collections;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;
using System.Windows.Forms;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// One instance serves one DeviceController; the var object counter and the script-loaded flag
    /// are static, so every instance shares them.
    /// </summary>
    class SymbolManager
    {
        /// <summary>
        /// Parsed form of a watch expression: the user's root expression, the gdb var object that
        /// stands for it, and the path of members under it.
        /// </summary>
        internal class VarInfo
        {
            /// <summary>
            /// Text before the first '$', or the whole expression when there is none; this is the
            /// key into var_info_map.
            /// </summary>
            internal string root;
            /// <summary>
            /// After ParseVar, element 0 is always the root and later elements are the member path
            /// segments.
            /// </summary>
            internal List<string> children;
            /// <summary>
            /// The path segments after the root, each with a leading dot: children [obj, items, 2]
            /// give ".items.2". Appended to gdb_root, it names the nested var object.
            /// </summary>
            internal string sub_name;
            /// <summary>
            /// Name of the var object: taken from var_info_map when the root already has one,
            /// otherwise a fresh "var_N" from GetVarObjName.
            /// </summary>
            internal string gdb_root;
            //兼容以前的条件断点！
            internal string alias_name;

            internal VarInfo()
            {
                children = new List<string>();
                root = "";
                sub_name = "";
                gdb_root = "";
            }

            internal string GetRoot()
            {
                return root;
            }

            internal string GetSubName()
            {
                return sub_name;
            }

            internal string GetGDBRoot()
            {
                return gdb_root;
            }

            internal List<string> GetChildren()
            {
                return children;
            }
        }

        /// <summary>
        /// One node of a class layout parsed from ptype output: a member, or a base named
        /// "&lt;Base&gt;", with its type text, access label and nested nodes.
        /// </summary>
        internal class type_struct_info
        {
            internal string member_name;
            internal string type;
            internal string access;

            /// <summary>
            /// Both constructors start this as an empty array, so it can be counted and iterated
            /// without a null check.
            /// </summary>
            internal type_struct_info[] children;

            internal type_struct_info()
            {
                access = "public";
                member_name = null;
                type = null;
                children = new type_struct_info[] { };
            }

            /// <summary>
            /// Used for base classes that ptype did not describe as a class. The name doubles as
            /// the type until GetComplexType rewrites member_name.
            /// </summary>
            internal type_struct_info(string na)
            {
                access = "public";
                member_name = na;
                type = na;
                children = new type_struct_info[] { };
            }

            /// <summary>
            /// Linear search that returns the first child whose member_name matches exactly, or
            /// null when none does.
            /// </summary>
            internal type_struct_info GetTypeStruct(string name)
            {
                foreach (type_struct_info child in children)
                {
                    if (child.member_name == name)
                    {
                        return child;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Set only when the script gets loaded, and passed on in the recursive lookups of pair
        /// members.
        /// </summary>
        internal Metadata _metadata = null;
        private DeviceController my_device = null;
        /// <summary>
        /// Keyed first by var object name, then by member path ("" for the object itself); each
        /// value is the MI child list of that path.
        /// </summary>
        private Dictionary<string, Dictionary<string, MIVarListChildrenInfo>> child_info_map = null;
        private Dictionary<string, string> name_address_info_map = null;
        /// <summary>
        /// Keyed by the user's root expression, so the same expression keeps mapping to the same
        /// var object until Terminate.
        /// </summary>
        private Dictionary<string, MIVarCreateInfo> var_info_map = null;
        /// <summary>
        /// Holds two kinds of replies: evaluate results keyed by var object name, and child lists
        /// keyed by var object name plus parent path plus '#'. The suffix keeps the two kinds
        /// apart.
        /// </summary>
        private Dictionary<string, MIInfo> eval_info_map = null;
        /// <summary>
        /// Maps a type name to the text ptype reported for it; STL and iterator names are never
        /// stored here.
        /// </summary>
        private Dictionary<string, string> realtype_info_map = null;
        /// <summary>
        /// Parsed layouts keyed by the resolved type text from ptype, not by the name that was
        /// asked for.
        /// </summary>
        private Dictionary<string, type_struct_info> typestruct_info_map = null;
        /// <summary>
        /// The var-info-type reply for each var object and path; a root's entry is removed when
        /// UpdateVar sees its type change or the scope check fail.
        /// </summary>
        private Dictionary<string, Dictionary<string, MIVarInfoTypeInfo>> type_info_map = null;
        /// <summary>
        /// Built symbols keyed by expression or FullName. An entry whose Value is null is a
        /// placeholder made while expanding STL or pointer children, and it is filled in on the
        /// next lookup of that key.
        /// </summary>
        private Dictionary<string, SymbolInfo> sym_cache = null;
        /// <summary>
        /// Roots already refreshed with var-update since the last ClearBuffer, so each root is
        /// updated at most once between clears.
        /// </summary>
        private HashSet<string> update_set = null;

        /// <summary>
        /// Counter for var object names; static and never reset, so names stay unique across
        /// instances and across Terminate.
        /// </summary>
        private static uint id = 0;
        /// <summary>
        /// Static: once the script is sourced, no instance sources it again.
        /// </summary>
        internal static bool load_gdb_script = false;
        /// <summary>
        /// Path segments that GetPath drops: the three access labels, base names from parsed
        /// layouts, and symbol names that equal their own type.
        /// </summary>
        private HashSet<string> remove_path_name = null;
        //判断是否是STL类型
        private bool stl = false;
        /// <summary>
        /// Supplies the local, global and static symbol lists, and is cleared together with this
        /// class's caches.
        /// </summary>
        private VariableManager auto_variable_manager = null;
        private WeldeLia.VarFormat var_format = WeldeLia.VarFormat.natural;

        /// <summary>
        /// Only builds empty caches; remove_path_name gets its access labels when the script is
        /// loaded or ClearBuffer runs.
        /// </summary>
        internal SymbolManager(DeviceController device)
        {
            my_device = device;
            name_address_info_map = new Dictionary<string, string>();
            child_info_map = new Dictionary<string, Dictionary<string, MIVarListChildrenInfo>>();
            var_info_map = new Dictionary<string, MIVarCreateInfo>();
            eval_info_map = new Dictionary<string, MIInfo>();
            realtype_info_map = new Dictionary<string, string>();
            type_info_map = new Dictionary<string, Dictionary<string, MIVarInfoTypeInfo>>();
            typestruct_info_map = new Dictionary<string, type_struct_info>();

            update_set = new HashSet<string>();
            sym_cache = new Dictionary<string, SymbolInfo>();

            remove_path_name = new HashSet<string>();

            auto_variable_manager = new VariableManager(this, my_device);
        }

        /// <summary>
        /// Sources the STL print script into gdb and primes remove_path_name with the access
        /// labels. Returns 0 on success and -1 when the device reports a failure.
        /// </summary>
        private int LoadGDBScript()
        {
            // Access labels can appear as path segments, and GetPath skips every name in this set.
            remove_path_name.Add("public");
            remove_path_name.Add("protected");
            remove_path_name.Add("private");

            string cs_name = null;
            cs_name = System.IO.Path.Combine(Application.StartupPath, "Extensions", "Application", "stl-views.gdb");
            // A host started from elsewhere (a test runner) finds it beside this library instead.
            if (!System.IO.File.Exists(cs_name))
                cs_name = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(SymbolManager).Assembly.CodeBase).LocalPath), "Extensions", "Application", "stl-views.gdb");

            Command my_cmd = null;
            CmdPara para = new CmdPara();
            // Sent as a command line; the script defines the print commands that GetSTLCommand
            // later composes.
            para.Add(CmdPara.K_CmdLn, "source " + cs_name);
            my_cmd = CmdGen.Create(CmdKind.CK_other, para);
            if (my_device.SynSend(my_cmd) != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Accepts one optional leading '*', then letters, digits or underscores, starting with a
        /// letter or underscore. "*p_1" and "_x" pass; "2x", "a.b" and an all-blank string fail.
        /// </summary>
        private bool IsIdentifier(string str)
        {
            str = str.Trim();
            if (str.Length <= 0)
            {
                return false;
            }
            // Only the first '*' is dropped, so "**p" fails at the second star.
            if (str[0] == '*')
            {
                str = str.Substring(1);
            }
            foreach (char c in str)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    return false;
                }
            }
            if (!char.IsLetter(str[0]) && str[0] != '_')
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a non-empty run of digits after trimming. A sign, a dot or hex letters
        /// make it false, so "-1" and "0x10" fail.
        /// </summary>
        private bool IsNumber(string str)
        {
            str = str.Trim();
            if (str.Length <= 0)
            {
                return false;
            }
            foreach (char item in str)
            {
                if (!char.IsDigit(item))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns a numeric path segment into index form, so "3" becomes "[3]"; any other text is
        /// returned unchanged.
        /// </summary>
        private string toName(string str)
        {
            if (IsNumber(str))
            {
                return "[" + str + "]";
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// Tries decimal first, then hexadecimal: "10" gives 10, "ff" gives 255, and "z" gives
        /// false with val left at 0.
        /// </summary>
        private bool toNumber(string str, out long val)
        {
            val = 0;
            str = str.Trim();
            try
            {
                val = Convert.ToInt64(str);
            }
            catch
            {
                try
                {
                    // Conversion with base 16 also accepts an "0x" prefix, so "0x1f" yields 31
                    // here once the decimal parse has thrown.
                    val = Convert.ToInt64(str, 16);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the first non-blank character counts, so "*p" and " *a.b" are both star
        /// expressions.
        /// </summary>
        private bool IsStarExpr(string expr)
        {
            return expr.Trim().StartsWith("*");
        }

        /// <summary>
        /// This is a heuristic test for expressions that would modify state when evaluated. It
        /// flags "++" or "--", a lone '=' that is not part of "==", "<=", ">=" or "!=", and any identifier or ')' or
        /// ']' directly before '(' (a call). sizeof is the one allowed exception. A parse exception
        /// counts as no side effect.
        /// </summary>
        private bool HasSideEffect(string expr)
        {
            try
            {
                // Any "++" or "--" anywhere, even inside a literal, is treated as a side effect.
                if (expr.IndexOf("++") != -1 || expr.IndexOf("--") != -1)
                {
                    return true;
                }
                bool assignment = false;
                char prev = '\0';
                char prev2 = '\0';
                foreach (char c in expr)
                {
                    // A '=' that set the flag must be followed directly by another '=' to be read
                    // as "==". In "a==b" the second '=' clears the flag; in "a=b" the 'b' returns
                    // true.
                    if (assignment)
                    {
                        if (c == '=')
                        {
                            assignment = false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // In "x<=y" the '=' follows a '<' whose predecessor differs, so it is a
                        // comparison. In "x<<=y" prev2 equals prev, so it counts as a compound
                        // assignment.
                        if (c == '=' && prev != '!' && !((prev == '<' || prev == '>') && prev2 != prev))
                        {
                            assignment = true;
                        }
                    }
                    prev2 = prev;
                    prev = c;
                }
                // Each piece before a '(' is inspected: "f(x)" yields "f", an identifier, so the
                // result is true; "(a+b)" yields an empty piece, which is skipped.
                string[] names = expr.Split(new char[] { '(' });
                for (int i = 0; i < names.Length - 1; i++)
                {
                    string name = names[i].Trim();
                    if (name == "")
                    {
                        continue;
                    }
                    // Text ending in ']' or ')' before '(' means an indexed or parenthesised
                    // callee, as in "a[1](2)".
                    if (name.EndsWith("]") || name.EndsWith(")"))
                    {
                        return true;
                    }
                    string opname = "";
                    for (int j = name.Length - 1; j >= 0; j--)
                    {
                        if (char.IsLetterOrDigit(name[j]) || name[j] == '_')
                        {
                            opname = name[j] + opname;
                        }
                        else
                        {
                            break;
                        }
                    }
                    opname = opname.Trim();
                    // The identifier is gathered backwards from the end of the piece, so in
                    // "x+foo(1)" it is "foo". A numeric run such as "3" fails IsIdentifier and
                    // does not count.
                    if (opname != "" && IsIdentifier(opname) && opname != "sizeof")
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Splits an expression of the form "root$.a.b" into a VarInfo, or returns null when it has
        /// two '$' signs or the root has a side effect. Without '$' the whole text is the root and
        /// the path is empty: "arr[2].x" gives root "arr[2].x" and sub_name "".
        /// </summary>
        private VarInfo ParseVar(string expr)
        {
            List<string> children = new List<string>();
            int state = 0;
            VarInfo sym = new VarInfo();
            string buf = "";
            bool parse_name = false;
            // Dot parsing is chosen only when text follows the '$'; for "a$" or a plain expression
            // nothing follows the root.
            if (expr.IndexOf('$') != -1 && expr.EndsWith("$") == false)
            {
                parse_name = true;
            }

            //说明输入的是一个"别名"
            if (expr.IndexOf('$') != -1)
            {
                // "obj$.items.2" gives root "obj" and remaining path ".items.2"; a second '$'
                // after that returns null.
                sym.root = expr.Substring(0, expr.IndexOf('$'));
                expr = expr.Substring(expr.IndexOf('$') + 1);
                if (expr.IndexOf('$') != -1)
                {
                    return null;
                }
            }
            else
            {
                sym.root = expr;
                expr = "";
            }

            // Expressions rebuilt from cached placeholders set stl and skip this test. A fresh
            // root that looks like a call or assignment is refused, so gdb never evaluates it.
            if (stl == false && HasSideEffect(sym.root))
            {
                return null;
            }
            // Reusing the stored var object name keeps every later lookup of this root on the same
            // gdb object and its cached children.
            if (var_info_map.ContainsKey(sym.root))
            {
                MIVarCreateInfo info = (MIVarCreateInfo)var_info_map[sym.root];
                sym.gdb_root = info.GetName();
            }
            else
            {
                sym.gdb_root = GetVarObjName();
            }
            if (parse_name == false)
            {
                foreach (char cur_ch in expr)
                {
                    if (state == 0)
                    {
                        if (cur_ch == '.' || cur_ch == '[')
                        {
                            if (IsIdentifier(buf) || IsNumber(buf) || IsStarExpr(buf))
                            {
                                children.Add(buf.Trim());
                                buf = "";
                            }
                        }
                        else
                        {
                            buf += cur_ch;
                        }
                        if (cur_ch == '[')
                        {
                            state = 1;
                        }
                    }
                    else if (state == 1)
                    {
                        if (cur_ch == ']')
                        {
                            long val = 0;
                            if (toNumber(buf, out val))
                            {
                                children.Add(Convert.ToString(val));
                                buf = "";
                                state = 0;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            buf += cur_ch;
                        }
                    }
                }
                if (IsIdentifier(buf) || IsNumber(buf) || IsStarExpr(buf))
                {
                    children.Add(buf.Trim());
                }
                children.Insert(0, sym.root);
            }
            else
            {
                // Empty pieces are dropped, so ".items.2" becomes [items, 2], and with the root
                // inserted first the path is [obj, items, 2].
                string[] names = expr.Split(new char[] { '.' });
                foreach (string name in names)
                {
                    if (name.Trim() != "")
                    {
                        children.Add(name);
                    }
                }
                children.Insert(0, sym.root);
            }
            sym.children = children;
            sym.sub_name = "";
            for (int i = 1; i < sym.children.Count; i++)
            {
                sym.sub_name += "." + sym.children[i];
            }
            return sym;
        }

        private string GetGDBVarName(string root, string child)
        {
            if (var_info_map.ContainsKey(root))
            {
                MIVarCreateInfo info = (MIVarCreateInfo)var_info_map[root];
                return info.GetName() + child;
            }
            else
            {
                return root + child;
            }
        }

        /// <summary>
        /// Refreshes the root var object with var-update at most once between clears. Returns 0
        /// when done or already done, and -1 on a send failure or a failed scope check.
        /// CreateVarInfo must have run first, because var_info_map is indexed here without a check.
        /// </summary>
        private int UpdateVar(VarInfo sym)
        {
            Command my_cmd = null;
            //执行update_var命令！
            CmdPara para = new CmdPara();
            if (update_set.Contains(sym.GetGDBRoot()) == false)
            {
                para.Add(CmdPara.K_VarFullName, sym.GetGDBRoot());
                my_cmd = CmdGen.Create(CmdKind.CK_var_update, para);
                if (my_device.SynSend(my_cmd) != 0)
                {
                    return -1;
                }
                MIVarUpdateInfo update_info = (MIVarUpdateInfo)my_cmd.my_mi_info;
                // A changed type makes the cached child lists and types of this root stale, so
                // both are discarded and rebuilt on demand.
                if (update_info.GetTypeChanged())
                {
                    //得到的类型发生了变化，需要更新！
                    if (child_info_map.ContainsKey(sym.GetGDBRoot()))
                    {
                        child_info_map.Remove(sym.GetGDBRoot());
                    }
                    if (type_info_map.Remove(sym.GetGDBRoot()) == true)
                    {
                        type_info_map.Remove(sym.GetGDBRoot());
                    }
                }
                int ret = update_info.GetInScope();
                // The scope flag from the update is passed to the stored create reply. When that
                // returns -1, the root's caches are dropped and the method fails.
                ret = var_info_map[sym.GetRoot()].ChangeInScope(ret);
                if (ret == -1)
                {
                    if (child_info_map.ContainsKey(sym.GetGDBRoot()))
                    {
                        child_info_map.Remove(sym.GetGDBRoot());
                    }
                    if (type_info_map.Remove(sym.GetGDBRoot()) == true)
                    {
                        type_info_map.Remove(sym.GetGDBRoot());
                    }
                    return -1;
                }
                // A root is marked only on success, so a root that failed is updated again on the
                // next lookup.
                update_set.Add(sym.GetGDBRoot());
            }
            return 0;
        }

        /// <summary>
        /// Both dictionary levels must already exist. CreateChildInfo fills them, and a missing
        /// root or path throws KeyNotFoundException.
        /// </summary>
        private MIVarListChildrenInfo GetChildInfo(VarInfo sym, string subname)
        {
            return child_info_map[sym.GetGDBRoot()][subname];
        }

        /// <summary>
        /// Returns the var-info-type reply for root plus path, asking gdb once and caching the
        /// answer per root. Returns null when the command fails, and nothing is cached then.
        /// </summary>
        private MIVarInfoTypeInfo GetVarType(VarInfo sym, string subname)
        {
            if (type_info_map.ContainsKey(sym.GetGDBRoot()) == false)
            {
                type_info_map[sym.GetGDBRoot()] = new Dictionary<string, MIVarInfoTypeInfo>();
            }
            Dictionary<string, MIVarInfoTypeInfo> subname_type_map = type_info_map[sym.GetGDBRoot()];
            if (subname_type_map.ContainsKey(subname) == false)
            {
                CmdPara para = new CmdPara();
                para.Add(CmdPara.K_VarFullName, sym.GetGDBRoot() + subname);
                Command my_cmd = CmdGen.Create(CmdKind.CK_var_info_type, para);
                if (my_device.SynSend(my_cmd, 10000) == 0)
                {
                    subname_type_map[subname] = (MIVarInfoTypeInfo)my_cmd.my_mi_info;
                }
                else
                {
                    return null;
                }
            }
            return subname_type_map[subname];
        }

        /// <summary>
        /// Returns the value text of root plus path. A path with a dot is read from the parent's
        /// child list with simple values; otherwise the root is evaluated directly. Returns null on
        /// a failed send or an unknown child. With is_buf false the reply is used once and not
        /// cached.
        /// </summary>
        private string EvaluateVar(VarInfo sym, string children, bool is_buf = true)
        {
            Command my_cmd = null;
            CmdPara para = new CmdPara();
            if (children.LastIndexOf('.') != -1)
            {
                MIVarListChildrenInfo children_info = null;
                string mi_children = children.Substring(0, children.LastIndexOf('.'));
                // For root "var_3" and path ".a.b" the parent is ".a": its child list is cached
                // under "var_3.a#", and the child is found by its full name "var_3.a.b".
                if (eval_info_map.ContainsKey(sym.GetGDBRoot() + mi_children + "#") == false)
                {
                    para.Add(CmdPara.K_VarFullName, sym.GetGDBRoot() + mi_children).Add(CmdPara.K_ListMode, "--simple-values ");
                    my_cmd = CmdGen.Create(CmdKind.CK_var_list_children, para);
                    if (my_device.SynSend(my_cmd, 10000) != 0)
                    {
                        return null;
                    }
                    children_info = (MIVarListChildrenInfo)my_cmd.my_mi_info;
                    if (is_buf)
                    {
                        eval_info_map[sym.GetGDBRoot() + mi_children + "#"] = my_cmd.my_mi_info;
                    }
                }
                else
                {
                    children_info = (MIVarListChildrenInfo)eval_info_map[sym.GetGDBRoot() + mi_children + "#"];
                }
                MIVar var = children_info.GetMIVar(sym.GetGDBRoot() + children);
                if (var == null)
                {
                    return null;
                }
                return var.GetValue();
            }
            MIVarEvaluateExpressionInfo evaluate_info = null;
            // Root-level values are cached under the bare var object name. A failed send leaves
            // evaluate_info null, and the method returns null.
            if (eval_info_map.ContainsKey(sym.GetGDBRoot()) == false)
            {
                para.Add(CmdPara.K_VarFullName, sym.GetGDBRoot());
                my_cmd = CmdGen.Create(CmdKind.CK_var_evaluate_expression, para);
                if (my_device.SynSend(my_cmd) == 0)
                {
                    evaluate_info = (MIVarEvaluateExpressionInfo)my_cmd.my_mi_info;
                    if (is_buf)
                    {
                        eval_info_map[sym.GetGDBRoot()] = my_cmd.my_mi_info;
                    }
                }
            }
            else
            {
                evaluate_info = (MIVarEvaluateExpressionInfo)eval_info_map[sym.GetGDBRoot()];
            }
            if (evaluate_info != null)
            {
                return evaluate_info.GetValue();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the children of root plus childname once and caches the reply; "" stands for the
        /// root itself. Returns 0 when the list is present afterwards and -1 when the send fails.
        /// </summary>
        private int CreateChildInfo(VarInfo sym, string childname)
        {
            if (child_info_map.ContainsKey(sym.GetGDBRoot()) == false)
            {
                child_info_map[sym.GetGDBRoot()] = new Dictionary<string, MIVarListChildrenInfo>();
            }
            Dictionary<string, MIVarListChildrenInfo> id_map = child_info_map[sym.GetGDBRoot()];
            if (id_map.ContainsKey(childname) == false)
            {
                CmdPara para = new CmdPara();
                para.Add(CmdPara.K_VarFullName, sym.GetGDBRoot() + childname);
                Command my_cmd = CmdGen.Create(CmdKind.CK_var_list_children, para);
                if (my_device.SynSend(my_cmd) == 0)
                {
                    id_map[childname] = (MIVarListChildrenInfo)my_cmd.my_mi_info;
                }
                else
                {
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Pre-increments the shared counter, so the first name is "var_1".
        /// </summary>
        private string GetVarObjName()
        {
            return "var_" + (++id);
        }

        /// <summary>
        /// Creates the gdb var object for sym's root under the name in gdb_root, once per root.
        /// Returns -1 only when var-create fails.
        /// </summary>
        private int CreateVarInfo(VarInfo sym)
        {
            if (var_info_map.ContainsKey(sym.GetRoot()) == false)
            {
                CmdPara para = new CmdPara();
                para.Add(CmdPara.K_VarName, sym.GetRoot()).Add(CmdPara.K_VarObjName, sym.GetGDBRoot());
                Command my_cmd = CmdGen.Create(CmdKind.CK_var_create, para);
                if (my_device.SynSend(my_cmd) == 0)
                {
                    var_info_map[sym.GetRoot()] = (MIVarCreateInfo)my_cmd.my_mi_info;
                }
                else
                {
                    return -1;
                }
            }
            return 0;
        }

        //打印字符串
        internal bool IsString(string type)
        {
            if (type == "std::__cxx11::string" || type.StartsWith("std::__cxx11::basic_string<")||type.StartsWith("std::__cxx11::string<"))
            {
                return true;
            }
            return false;
        }

        //std::basic_string为身份的STL类型
        internal bool IsSTL(string type)
        {
            string newType = type;
            // "class " and "struct" are both six characters, so Substring(6) skips the keyword,
            // and Trim removes the space left after "struct".
            if (newType.StartsWith("class")) { newType = newType.Substring(6).Trim(); }//去class和struct关键字
            if (newType.StartsWith("struct")) { newType = newType.Substring(6).Trim(); }
            if (newType.StartsWith("std::__cxx11::list<"))//list
            {
                return true;
            }
            else if (newType.StartsWith("std::vector<"))//vector
            {
                return true;
            }
            else if (// "std::stack<std::vector<int, std::allocator<int> >, std::allocator<std::vector<int, std::allocator<int> > > >"
                    newType.StartsWith("std::stack<"))//std::stack
            {
                return true;
            }
            else if (newType.StartsWith("std::deque<"))//deque
            {
                return true;
            }
            else if (newType.StartsWith("std::set<") || newType.StartsWith("std::multiset<"))
            {
                return true;
            }
            else if (newType.StartsWith("std::map<") || newType.StartsWith("std::multimap<"))
            {
                return true;
            }
            else if (newType.StartsWith("std::queue<"))
            {
                return true;
            }
            else if (newType.StartsWith("std::priority_queue<"))
            {
                return true;
            }
            else
            {
                return IsString(newType);
            }
        }

        /// <summary>
        /// Sets Value to the raw text and, for integer types, HexValue to a fixed-width hex form.
        /// For type "int" and value "-1", the 64-bit pattern of all F bytes is cut to its last 8
        /// digits, giving "0xFFFFFFFF". Types it does not size, and values that fail to parse, keep
        /// the raw text in HexValue.
        /// </summary>
        internal void FormatValue(string value, ref SymbolInfo sym)
        {
            byte[] buffer = null;
            //原生态的值
            sym.Value = value;
            sym.HexValue = value;
            string type = sym.RealType;
            // An empty reply is shown as a fixed placeholder text in both fields instead of being
            // parsed.
            if (value == "")
            {
                sym.Value = "无可用数值";
                sym.HexValue = "无可用数值";
                return;
            }
            string val = value;
            int size = -1;//根据类型去看占用的字节
            // gdb prints chars as a number followed by the quoted character, such as "65 'A'", so
            // only the part before the quote is parsed, giving "0x41".
            if (type.EndsWith("char") || type.EndsWith("unsigned char"))
            {
                if (val.IndexOf('\'') != -1)
                {
                    val = val.Substring(0, val.IndexOf('\''));
                }
                size = 1;
            }
            else if (type.EndsWith("short") || type.EndsWith("unsigned short"))
            {
                size = 2;
            }
            else if (type.EndsWith("long long int") || type.EndsWith("long long unsigned int") || type.EndsWith("long unsigned int"))
            {
                size = 8;
            }
            else if (type.EndsWith("long int") || type.EndsWith("long"))
            {
                size = 4;
            }
            else if (type.EndsWith("int") || type.EndsWith("unsigned int"))
            {
                size = 4;
            }
            // Floating-point, pointer and class types leave HexValue as the raw text.
            if (size == -1)
            {
                return;
            }
            try
            {
                // The sign of the original text picks signed or unsigned parsing, so negatives
                // appear in two's complement and large unsigned values do not overflow.
                if (value.StartsWith("-"))
                {
                    Int64 quad = Convert.ToInt64(val);
                    buffer = BitConverter.GetBytes(quad);
                }
                else
                {
                    UInt64 quad = Convert.ToUInt64(val);
                    buffer = BitConverter.GetBytes(quad);
                }
            }
            catch (System.Exception)
            {
                return;
            }

            if (buffer == null) return;

            string hexvalue = "";
            // Each byte becomes two upper-case hex digits prepended to the result, so on a
            // little-endian machine the most significant byte ends up first.
            foreach (byte t in buffer)
            {
                string h = "00" + Convert.ToString(t, 16).ToUpper();
                h = h.Substring(h.Length - 2);
                hexvalue = h + hexvalue;
            }
            // Zero padding guarantees at least size*2 digits before the right-hand cut keeps
            // exactly the type's width.
            hexvalue = "0000000000000000" + hexvalue;
            if (size != -1 && hexvalue.Length > size * 2)
            {
                hexvalue = hexvalue.Substring(hexvalue.Length - size * 2);
            }
            sym.HexValue = "0x" + hexvalue;
        }

        /// <summary>
        /// gdb names anonymous struct and union members with a placeholder expression, so each such
        /// member gets the last dot segment of its var object name instead.
        /// </summary>
        private string GetExpName(MIVar var)
        {
            string expression = var.GetExp();
            if (expression == "<anonymous struct>" || expression == "<anonymous union>")
            {
                expression = var.GetVarName();
                if (expression.LastIndexOf('.') != -1)
                {
                    expression = expression.Substring(expression.LastIndexOf('.') + 1);
                }
            }
            return expression;
        }

        /// <summary>
        /// Builds a layout from the lines of a ptype reply. The "type =" line gives the base
        /// classes, access label lines set the current access, and every other line is read as a
        /// member "type name;". Scanning ends at a closing brace, after which only a "virtual "
        /// line is looked for.
        /// </summary>
        internal type_struct_info GetComplexType(ref string[] results)
        {
            type_struct_info ts = new type_struct_info();
            List<type_struct_info> _children = new List<type_struct_info>();
            int pos;
            int i = 0;
            int access = 0;

            // A reply of a single line has no body to parse, so the layout is returned with no
            // children.
            while (i < results.Count() && results.Count() > 1)
            {
                //如果this过深会发生截取
                string result = results[i].Trim();
                i++;
                // Past a closing brace or a bare line break, member parsing stops. The remaining
                // lines are only searched for "virtual ", which returns the layout with a vptr
                // member added.
                if (result.StartsWith("\\n") || result.Contains("}"))
                {
                    //因为有嵌套问题，只能找type
                    for (; i < results.Count(); i++)
                    {
                        result = results[i].Trim();
                        if (result.StartsWith("virtual "))
                        {
                            type_struct_info TST = new type_struct_info();
                            TST.member_name = "vptr";//虚拟表
                            TST.type = "vptr";
                            _children.Add(TST);
                            ts.children = _children.ToArray();
                            return ts;
                        }
                    }
                }
                else if (result.Contains("type ="))
                {
                    string next_result = results[i];
                    if (next_result.StartsWith("\\n"))
                    {
                        i++;
                    }
                    // Replacing "::" with two spaces keeps every index unchanged while hiding
                    // scope separators, so the first ':' found is the one that starts the base
                    // list.
                    pos = result.Replace("::", "  ").IndexOf(":");
                    if (pos == -1)
                    {
                        continue;
                    }
                    else
                    {
                        result = result.Substring(pos + 1);
                    }
                    do
                    {

                        string subresult = result;

                        // Each round takes one comma-separated base from result. For " public
                        // Base, private Other {", the first round yields " public Base" and leaves
                        // ", private Other {"; the second strips the comma and yields " private
                        // Other {".
                        if (result.StartsWith(","))
                        {
                            subresult = subresult.Substring(1);
                            pos = subresult.IndexOf(",");
                            if (pos != -1)
                            {
                                result = subresult.Substring(pos);
                                subresult = subresult.Substring(0, pos);
                            }
                            else
                            {
                                result = "";
                            }
                        }
                        else
                        {
                            pos = subresult.IndexOf(",");
                            if (pos != -1)
                            {
                                result = subresult.Substring(pos);
                                subresult = subresult.Substring(0, pos);
                            }
                        }
                        // The label is removed and, for protected or private, remembered; "Other
                        // {" is then cut at '{' to leave "Other".
                        pos = subresult.IndexOf("public");
                        if (pos != -1)
                        {
                            subresult = subresult.Remove(pos, 6).Trim();
                        }
                        pos = subresult.IndexOf("protected");
                        if (pos != -1)
                        {
                            access = 1;
                            subresult = subresult.Remove(pos, 9).Trim();
                        }
                        pos = subresult.IndexOf("private");
                        if (pos != -1)
                        {
                            access = 2;
                            subresult = subresult.Remove(pos, 7).Trim();
                        }
                        pos = subresult.IndexOf("{");
                        if (pos != -1)
                        {
                            subresult = subresult.Substring(0, pos).Trim();
                        }
                        if (subresult != "")
                        {
                            // The base name is added to the segments GetPath drops, then resolved
                            // so that a cached layout of the base can be reused as this child.
                            remove_path_name.Add(subresult);
                            string realtype = GetRealTypeInfo(subresult);
                            // GetRealTypeInfo puts the base into typestruct_info_map under its
                            // resolved name only when ptype reported a class, struct or union;
                            // otherwise a new entry is made. The cached base entry is shared, so
                            // its name and access change in place.
                            type_struct_info my_info;
                            if (!typestruct_info_map.TryGetValue(realtype, out my_info))
                            {
                                my_info = new type_struct_info(realtype);
                            }
                            my_info.member_name = "<" + subresult + ">";
                            switch (access)
                            {
                                case 1:
                                    my_info.access = "protected";
                                    break;
                                case 2:
                                    my_info.access = "private";
                                    break;
                            }
                            _children.Add(my_info);
                        }
                    } while (result.Contains(","));
                }
                else if (result.StartsWith("public:"))
                {
                    access = 0;
                }
                else if (result.StartsWith("protected:"))
                {
                    access = 1;
                }
                else if (result.StartsWith("private:"))
                {
                    access = 2;
                }
                else
                {
                    // A member line such as "int *p;" is split at its last space into type "int"
                    // and name "*p", and the ';' is removed.
                    type_struct_info complex_ts = new type_struct_info();
                    //"类型"
                    pos = result.LastIndexOf(" ");
                    if (pos != -1)
                    {
                        complex_ts.type = result.Substring(0, pos).Trim();
                        complex_ts.member_name = result.Substring(pos + 1).Trim();

                        pos = complex_ts.member_name.LastIndexOf(";");
                        if (pos != -1)
                        {
                            complex_ts.member_name = complex_ts.member_name.Substring(0, pos).Trim();
                        }
                    }

                    // Stars stuck to the name move to the type: "*p" gives type "int *" and name
                    // "p".
                    pos = complex_ts.member_name.LastIndexOf("*");
                    if (pos != -1)
                    {
                        complex_ts.type += " " + complex_ts.member_name.Substring(0, pos + 1);
                        complex_ts.member_name = complex_ts.member_name.Substring(pos + 1);
                    }
                    // Array bounds move to the type as well: "buf[16]" with type "char" gives type
                    // "char [16]" and name "buf".
                    pos = complex_ts.member_name.IndexOf("[");
                    if (pos != -1)
                    {
                        complex_ts.type += " " + complex_ts.member_name.Substring(pos).Trim();
                        complex_ts.member_name = complex_ts.member_name.Substring(0, pos).Trim();
                    }
                    // Members take whichever access the latest label or base keyword set; it
                    // starts as public.
                    switch (access)
                    {
                        case 0:
                            complex_ts.access = "public";
                            break;
                        case 1:
                            complex_ts.access = "protected";
                            break;
                        case 2:
                            complex_ts.access = "private";
                            break;
                    }
                    _children.Add(complex_ts);
                }
            }
            ts.children = _children.ToArray();
            return ts;
        }

        /// <summary>
        /// Returns what ptype says a type name really is, caching the answer; "" gives "" at once.
        /// STL names and names ending in "::iterator" come back unchanged without any command,
        /// because the container printers handle them.
        /// </summary>
        internal string GetRealTypeInfo(string ty)
        {
            if (ty == "") return "";
            if (realtype_info_map.ContainsKey(ty) == false)
            {
                if (IsSTL(ty) || ty.EndsWith("::iterator"))
                {
                    return ty;
                }
                string SS = "";
                //执行ptype命令获得"实际"类型
                CmdPara para = new CmdPara();
                para.Add(CmdPara.K_VarObjName, ty);
                Command my_cmd = CmdGen.Create(CmdKind.CK_ptype, para);
                // The reply holds the resolved text. On a failed send SS stays "" and the name is
                // retried below with a "class " prefix.
                if (my_device.SynSend(my_cmd) == 0)
                {
                    SS = ((MIRealTypeInfo)my_cmd.my_mi_info).GetTypeInfo();
                }
                else
                {
                    //若没有找到类型，应该是不是前面没有添加"class"造成的
                    ty = "class " + ty;
                    para = new CmdPara();
                    para.Add(CmdPara.K_VarObjName, ty);
                    my_cmd = CmdGen.Create(CmdKind.CK_ptype, para);
                    if (my_device.SynSend(my_cmd) == 0)
                    {
                        SS = ((MIRealTypeInfo)my_cmd.my_mi_info).GetTypeInfo();
                    }
                }
                // A failed lookup is cached as "", so the same key is not asked again until the
                // caches are cleared.
                realtype_info_map[ty] = SS;
                // Only replies naming a class, struct or union get a parsed layout, built once per
                // distinct reply text. GetComplexType may call back here for base classes.
                if (SS.Contains("class") || SS.Contains("struct") || SS.Contains("union"))
                {
                    if (typestruct_info_map.ContainsKey(SS) == false)
                    {
                        string[] results;
                        // my_cmd is whichever ptype command ran last, so the layout is parsed from
                        // the reply that produced SS.
                        results = my_cmd.my_mi_output.GetMIOOBRecordsToString();
                        type_struct_info ts = GetComplexType(ref results);
                        ts.type = SS;
                        typestruct_info_map[SS] = ts;
                    }
                }
            }
            return (string)realtype_info_map[ty];
        }

        //用来解决pair类型的
        internal string GetTypeFront(string ty)
        {
            // For "K|V" this returns "K"; a type without '|' is returned whole.
            int pos = ty.IndexOf('|');
            if (pos != -1)
            {
                return ty.Substring(0, pos);
            }
            else
            {
                return ty;
            }
        }

        //用来解决pair类型的
        internal string GetTypeRear(string ty)
        {
            // For "K|V" this returns "V"; without '|' the whole type is returned, the same as
            // GetTypeFront.
            int pos = ty.IndexOf('|');
            if (pos != -1)
            {
                return ty.Substring(pos + 1);
            }
            else
            {
                return ty;
            }
        }

        // 	struct my_struct* const volatile buf->  
        // 	oder volatile struct const my_struct* buf->  
        // 	volatile const struct my_struct* buf  
        // 	const volatile struct my_struct* buf 
        internal string RemoveConstVolatile(string str)
        {
            // Each pass removes one "const" and one "volatile" and closes a space before '*'.
            // "const char *" becomes "char*", and "struct my_struct* const volatile" becomes
            // "struct my_struct*".
            while (str.Contains("const") || str.Contains("volatile"))
            {
                int pos = str.IndexOf("const");
                if (pos != -1)
                {
                    str = str.Remove(pos, 5).Trim();
                }
                pos = str.IndexOf("volatile");
                if (pos != -1)
                {
                    str = str.Remove(pos, 8).Trim();
                }
                // Only the first space is examined, and only while a qualifier was still present,
                // so "char *" with no qualifier keeps its space.
                pos = str.IndexOf(" ");
                if (pos != -1 && str[pos + 1] == '*')
                {
                    str = str.Remove(pos, 1).Trim();
                }
            }
            return str;
        }

        /// <summary>
        /// Prepares a type name for the STL print script: qualifiers are removed, and a type that
        /// is itself a container is passed as "int".
        /// </summary>
        internal string Replace(string str)
        {
            while (true)
            {
                str = RemoveConstVolatile(str);
                if (IsSTL(str))
                { str = "int"; }
                return str;
            }
        }

        /// <summary>
        /// Returns the index of the first comma outside angle brackets, or the length when there is
        /// none. "int, std::allocator&lt;int&gt; &gt;" gives 3; "pair&lt;a,b&gt;, x" skips the
        /// inner comma and gives 9.
        /// </summary>
        internal int GetTypePos(string type)
        {
            int tag = 0;
            int pos = 0;
            foreach (char ch in type)
            {
                pos++;
                if (ch == '<')
                {
                    tag++;
                    continue;
                }
                if (ch == '>')
                {
                    tag--;
                    continue;
                }
                // pos was already advanced for this character, so pos - 1 is the comma's index,
                // and Substring(0, it) stops just before it.
                if (ch == ',' && tag == 0)
                {
                    return pos - 1;
                }
                //"std::map<std::string, size_t,"
                //"pair<std::string, Carrier> > >"
            }
            return pos;
        }

        /// <summary>
        /// Reads the element type, and for maps the value type, from the template arguments of
        /// RealType. "std::map&lt;int, double, ...&gt;" gives ["int", "double"]; for other
        /// containers element 1 stays null.
        /// </summary>
        internal string[] GetSTLInternalType(SymbolInfo sym)
        {
            string[] type = new string[2];
            string s = sym.RealType.Substring(sym.RealType.IndexOf("<") + 1);
            int pos = GetTypePos(s);
            type[0] = s.Substring(0, pos);
            // The map test uses the declared Type, while the arguments come from RealType.
            if (sym.Type.Contains("map"))
            {
                s = s.Substring(pos + 1).Trim();
                pos = GetTypePos(s);
                type[1] = s.Substring(0, pos);
            }
            return type;
        }

        /// <summary>
        /// Sets Name from one line of print output and appends it to FullName. A plain "x = 5"
        /// gives "x"; a "$N = ..." line keeps the text after '=' up to any '{'. A base shown as
        /// "&lt;Base&gt;" is appended as "%Base#".
        /// </summary>
        internal void GetMemberName(string str, ref SymbolInfo sym)
        {
            int pos;
            if (str.StartsWith("$"))
            {
                pos = str.IndexOf("=");
                str = str.Substring(pos + 1).Trim();
                pos = str.IndexOf("{");
                if (pos != -1)
                {
                    str = str.Substring(0, pos).Trim();
                }
            }
            else
            {
                pos = str.IndexOf("=");
                str = str.Substring(0, pos).Trim();
            }
            sym.Name = str;
            if (str.StartsWith("<"))
            {
                str = "%" + str.Substring(1, str.Length - 2) + "#";
            }
            sym.FullName += str;
        }

        /// <summary>
        /// Extracts the value from one print output line: the text after the first '=', cut at an
        /// escaped line break, a comma, or a trailing "&lt;Stack" or "&lt;vtable" annotation. "p =
        /// 0x601040 &lt;vtable for Foo+16&gt;" gives "0x601040", and "a = 1, b = 2" gives "1".
        /// </summary>
        internal string GetMemberValue(string str)
        {

            int pos = str.IndexOf("=");
            str = str.Substring(pos + 1).Trim();
            pos = str.IndexOf("\\n");
            if (pos != -1)
            {
                str = str.Substring(0, pos).Trim();
            }
            pos = str.IndexOf(",");
            if (pos != -1)
            {
                str = str.Substring(0, pos).Trim();
            }
            pos = str.LastIndexOf("<Stack");
            if (pos != -1)
            {
                str = str.Substring(0, pos).Trim();
            }
            pos = str.LastIndexOf("<vtable");
            if (pos != -1)
            {
                str = str.Substring(0, pos).Trim();
            }
            return str;
        }

        //标准化路径！
        internal string GetPath(string name)
        {
            // Only the first '$' is removed, joining the root to its dotted path.
            int pos = name.IndexOf("$");
            if (pos != -1)
            {
                name = name.Remove(pos, 1);
            }
            List<string> names = new List<string>();
            // Splits on every dot, so "obj.public.items.2.name" becomes [obj, public, items, 2,
            // name].
            while (name.Contains("."))
            {
                string word = name.Substring(0, name.IndexOf("."));
                name = name.Substring(name.IndexOf(".") + 1);
                names.Add(word);
            }
            names.Add(name);

            name = null;
            // The first segment is kept as written. Names in remove_path_name and digit-led
            // non-numeric segments are dropped, numbers become indexes, and bracketed text is
            // appended directly, so the example gives "obj.items[2].name".
            foreach (string n in names)
            {
                if (n == names.First())
                {
                    name = n;
                }
                else if (remove_path_name.Contains(n) || (IsNumber(n.Substring(0, 1)) && !IsNumber(n)))
                {
                    continue;
                }
                else if (IsNumber(n))
                {
                    name += "[" + n + "]";
                }
                else if (n.Contains("["))
                {
                    name += n;
                }
                else
                {
                    name += "." + n;
                }
            }
            return name.Trim();
        }

        /// <summary>
        /// Byte sizes used only for alignment: char 1, short 2, double and long long 8; int, float,
        /// long, STL objects and vptr 4; anything else 0. A null type gives 0.
        /// </summary>
        internal uint BasicSize(string type)
        {
            if (type == null)
            { return 0; }
            else if (type.EndsWith("char"))
            { return 1; }
            else if (type.EndsWith("short"))
            { return 2; }
            else if (type.EndsWith("double") || type.EndsWith("long long")
                    || type.EndsWith("long long int") || type.EndsWith("long long unsigned int"))
            { return 8; }
            else if (type.EndsWith("int") || type.EndsWith("float") || type.EndsWith("long")
                    || IsSTL(type) || type.StartsWith("vptr"))
            { return 4; }
            return 0;
        }

        /// <summary>
        /// Largest BasicSize found in a layout and all its nested members, used as the alignment of
        /// a struct. For {char c; double d;} the result is 8.
        /// </summary>
        internal uint FindMaxTypeSize(type_struct_info ts)
        {
            int p = 0;
            uint pre_size = BasicSize(ts.type);
            uint temp_size = 0;

            while (p < ts.children.Count())
            {
                if (ts.children.Count() == 0)
                {
                    temp_size = BasicSize(ts.children[p].type);
                }
                else
                {
                    temp_size = FindMaxTypeSize(ts.children[p]);
                }

                if (temp_size > pre_size)
                {
                    pre_size = temp_size;
                }
                p++;
            }

            return pre_size;
        }

        /// <summary>
        /// Alignment of a type: 4 for STL objects and pointers, and the largest member size for
        /// classes, structs and unions, parsing the layout through GetRealTypeInfo when it is not
        /// cached. Anything else uses BasicSize.
        /// </summary>
        internal uint MaxTypeSize(string type)
        {
            if (IsSTL(type) || IsPointer(type))
            {
                return 4;
            }
            string rty;
            if (IsClassStructUnion(type, out rty) || type.StartsWith("union"))
            {
                type_struct_info ts = null;
                typestruct_info_map.TryGetValue(type, out ts);
                if (ts == null) 
                {
                    GetRealTypeInfo(type);
                    typestruct_info_map.TryGetValue(type, out ts);
                }
                return FindMaxTypeSize(ts);
            }
            else
            {
                return BasicSize(type);
            }
        }
        //type 0map 1list 2vector 4queue 15priority_queue
        internal uint MemoryOffset(string[] internaltype)
        {

            // Element 0 holds sizeof the key type, and element 1 the alignment of the value type.
            uint[] memory_range = new uint[2];

            // Asks gdb for sizeof the key and reads the number after '=' in the reply; returns 0
            // when the command fails.
            string sizeof_cmd = "p sizeof(" + internaltype[0] + ")";
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_CmdLn, sizeof_cmd);
            Command my_cmd = CmdGen.Create(CmdKind.CK_other, para);

            if (my_device.SynSend(my_cmd, 10000) == 0)
            {
                string[] results = my_cmd.my_mi_output.GetMIOOBRecordsToString();

                int i = 0;
                while (i < results.Count())
                {
                    string result = results[i];
                    if (result.Contains("="))
                    {
                        result = result.Substring(result.IndexOf("=") + 1).Trim();
                        memory_range[0] = Convert.ToUInt32(result);
                    }
                    i++;
                }
            }
            else
            {
                return 0;
            }

            // A zero alignment would divide by zero below, so it yields 0.
            memory_range[1] = MaxTypeSize(internaltype[1]);

            if (memory_range[1] == 0)
            {
                return 0;
            }

            // Rounds the key size up to the value alignment: key 12 with alignment 8 gives 16, and
            // key 8 with alignment 4 stays 8. GetSTLCommand passes the result as the last argument
            // of the map print command.
            if (memory_range[0] % memory_range[1] == 0)
            {
                return memory_range[0];
            }
            else
            {
                return memory_range[0] + (memory_range[1] - memory_range[0] % memory_range[1]);
            }
        }

        /// <summary>
        /// Builds the script command that prints a container. The object is first bound to the gdb
        /// variable $a through its GetPath expression. The command is "p" or "pi" followed by the
        /// container kind and the quoted element types, so a vector of int gives pvector $a "int".
        /// Sets itr for iterators and map for map kinds, and throws when setting $a returns -1.
        /// </summary>
        internal string GetSTLCommand(ref SymbolInfo parent, ref bool itr, ref bool map, string[] internaltype)
        {
            string realneed = "set $a = " + GetPath(parent.FullName);
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_CmdLn, realneed);
            Command my_cmd = CmdGen.Create(CmdKind.CK_other, para);
            if (my_device.SynSend(my_cmd, 10000) == -1)
            {
                throw new Exception("Can not set $a!\n ");
            }

            // Iterator types take the "pi" form and set itr, so CreateSTLChildren takes the value
            // from the last element.
            if (parent.RealType.EndsWith("::iterator"))
            {
                realneed = "pi";
                itr = true;
            }
            else
            {
                realneed = "p";
            }
            string type = parent.Type;
            // A type with a "class" prefix has the prefix removed before the container is matched.
            if (type.StartsWith("class"))
            {
                type = parent.Type.Substring(6).Trim();//去class和struct关键字
            }
            if (type.StartsWith("std::__cxx11::list<"))//list
            {
                realneed += "list $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (type.StartsWith("std::vector<"))//vector
            {
                realneed += "vector $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (type.StartsWith("std::stack<"))//std::stack
            {
                realneed += "stack $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (type.StartsWith("std::deque<"))//deque
            {
                realneed += "deque $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (type.StartsWith("std::set<") || type.StartsWith("std::multiset<"))
            {
                realneed += "set $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (type.StartsWith("std::map<") || type.StartsWith("std::multimap<"))
            {
                // Maps also need a size from MemoryOffset, computed from the resolved, unqualified
                // key and value types. An int key with a double value gives 4 rounded to 8: pmap
                // $a "int" "double" 8.
                map = true;
                string[] Treal_internaltype = new string[2];
                Treal_internaltype[0] = RemoveConstVolatile(GetRealTypeInfo(internaltype[0]));
                Treal_internaltype[1] = RemoveConstVolatile(GetRealTypeInfo(internaltype[1]));

                uint size = MemoryOffset(Treal_internaltype);

                realneed += "map $a \"" + Replace(internaltype[0]) + "\" \"" + Replace(internaltype[1]) + "\" " + size.ToString();
            }
            else if (type.StartsWith("std::queue<"))
            {
                realneed += "queue $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (type.StartsWith("std::priority_queue<"))
            {
                realneed += "pqueue $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (IsString(type))
            {
                realneed += "string $a";
            }
            return realneed;
        }

        //获得变量的地址
        internal string ObtainAddress(SymbolInfo sym)
        {
            // Prints the GetPath form of the symbol and returns the first "0x..." word of the
            // first line holding '='. Returns null when the command fails or no such line comes
            // back.
            string start = "p " + GetPath(sym.FullName);
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_CmdLn, start);
            Command my_cmd = CmdGen.Create(CmdKind.CK_other, para);

            if (my_device.SynSend(my_cmd, 10000) == 0)
            {
                string[] results = my_cmd.my_mi_output.GetMIOOBRecordsToString();

                int i = 0;
                while (i < results.Count())
                {
                    string result = results[i].Trim();
                    i++;
                    if (!result.Contains("="))
                    {
                        continue;
                    }
                    // For "$3 = (Foo *) 0x601040 <obj>", the text from "0x" up to the next space
                    // is kept: "0x601040".
                    int pos = result.IndexOf("0x");
                    result = result.Substring(pos).Trim();
                    pos = result.IndexOf(" ");
                    if (pos != -1)
                    {
                        result = result.Substring(0, pos);
                    }
                    return result;
                }
            }
            return null;
        }

        //不是pair类型的指针
        internal SymbolInfo CreatePointerChildren(ref SymbolInfo parent)
        {
            // A pointer without a value is shown by its address.
            if (parent.Value == null)
            {
                parent.Value = ObtainAddress(parent);
                parent.HexValue = parent.Value;
            }
            List<SymbolInfo> syms = new List<SymbolInfo>();
            SymbolInfo sym = new SymbolInfo();
            // The child is a dereference cast: a parent "p" of type "std::vector<int> *" gives
            // "(*(std::vector<int> *)p)", Name "*p" and type "std::vector<int>".
            sym.FullName = "(*(" + parent.RealType + ")" + parent.FullName + ")";
            sym.Name = "*" + ObtainName(parent.Name);
            sym.Type = GetPointertype(parent.Type);//此处得到指针所指向的部分类型
            sym.RealType = GetPointertype(parent.RealType);
            sym.Access = parent.Access;
            sym.Children = new SymbolInfo[] { };
            sym.ByteValue = new byte[] { };
            sym.Value = null;
            sym.HexValue = null;
            syms.Add(sym);
            parent.Children = syms.ToArray();
            // The child goes in as a placeholder with a null Value, so the next GetSymbolInfo on
            // its FullName expands it.
            sym_cache[sym.FullName] = sym;  //进入sym缓存
            return parent;
        }

        internal bool IsExpression(string str)//和表达式相同
        {
            if (str.StartsWith("&") || str.StartsWith("*"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any '[' counts; GetSymbolInfo uses this to keep arrays of containers off the container
        /// path.
        /// </summary>
        internal bool IsArrary(string str)//和数组相同
        {
            if (str.Contains("["))
            {
                return true;
            }
            return false;
        }

        //判断是否是指针
        internal bool IsPointer(string str)
        {
            // Qualifiers are removed first, so "int * const" still counts as a pointer.
            str = RemoveConstVolatile(str).Trim();
            if (str.EndsWith("*"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes qualifiers and the last '*': "int * const" becomes "int*" and then "int". A
        /// non-pointer comes back with only its qualifiers removed.
        /// </summary>
        internal string GetPointertype(string str)
        {
            str = RemoveConstVolatile(str).Trim();
            if (str.EndsWith("*"))
            {
                str = str.Substring(0, str.LastIndexOf("*")).Trim();
            }
            return str;
        }
        //由于char*与别的指针不同之处有待解决。该类型的指针很难判断。
        internal void CreateCharStar(ref SymbolInfo parent)
        {
            // Prints the int stored at the element's address and turns the number into a "(char*)"
            // cast. That cast becomes Name, and with a trailing '$' also FullName, so ParseVar
            // later takes it as a root. On a failed send the symbol is left unchanged.
            string order = "p *(int*)" + parent.FullName;
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_CmdLn, order);
            Command my_cmd = CmdGen.Create(CmdKind.CK_other, para);

            if (my_device.SynSend(my_cmd, 10000) == 0)
            {
                string[] results = my_cmd.my_mi_output.GetMIOOBRecordsToString();

                // Only the first record of the reply is used.
                string result = results[0].Trim();
                parent.Name = "(char*)" + GetMemberValue(result);
                parent.FullName = parent.Name + "$";
            }
        }

        /// <summary>
        /// Expands an STL container into child symbols from the script's print output, one record
        /// holding '=' per element. Maps give two records per entry, grouped into "[k]" pairs of
        /// first and second. Non-string elements are cached as placeholders for a later lookup.
        /// Returns 0, or -1 when the command fails or a line starts with "!error!".
        /// </summary>
        internal int CreateSTLChildren(ref SymbolInfo parent)
        {
            parent.Children = new SymbolInfo[] { };
            List<SymbolInfo> syms = new List<SymbolInfo>();
            List<SymbolInfo> temp = null;
            SymbolInfo middle_sym = null;
            SymbolInfo sym = null;
            bool middle_flag = false;
            bool isPair = false;
            int i = 0;
            int j = 0;
            bool is_map = false;
            //"std::map<std::string, size_t, std::less<std::string>,
            //std::allocator<std::pair<const
            //std::string, size_t> > >"

            //0,类型获取
            string[] internaltype = GetSTLInternalType(parent);
            //1,发命令
            string ks = GetSTLCommand(ref parent, ref middle_flag, ref isPair, internaltype);

            // ks comes from GetSTLCommand, which has already bound $a and set middle_flag and
            // isPair.
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_CmdLn, ks);
            Command my_cmd = CmdGen.Create(CmdKind.CK_other, para);

            if (my_device.SynSend(my_cmd, 10000) == 0)
            {
                string[] results = my_cmd.my_mi_output.GetMIOOBRecordsToString();

                //2,解析结果
                while (i < results.Count())
                {
                    string result = results[i].Trim();
                    i++;
                    // The script reports an error with a line carrying this marker, and the whole
                    // expansion fails even if some elements were already read.
                    if (result.StartsWith("!error!"))
                    {
                        return -1;
                    }
                    if (!result.Contains("="))
                    {
                        continue;
                    }

                    //3，解析子节点每个结点
                    if (isPair && j % 2 == 0)
                    {
                        // Every even record starts a new pair: records 0 and 1 become "[0]",
                        // records 2 and 3 become "[1]", and so on.
                        middle_sym = new SymbolInfo();
                        temp = new List<SymbolInfo>();
                        middle_sym.FullName = parent.FullName + ".[" + (j / 2) + "]";
                        middle_sym.Name = "[" + (j / 2) + "]";
                        middle_sym.ByteValue = new byte[] { };
                        middle_sym.Children = new SymbolInfo[] { };
                        middle_sym.Type = "pair<" + internaltype[0] + "," + internaltype[1] + ">";
                        middle_sym.RealType = "pair<" + internaltype[0] + "," + internaltype[1] + ">";
                    }

                    sym = new SymbolInfo();
                    sym.ByteValue = new byte[] { };
                    sym.Children = new SymbolInfo[] { };
                    if (isPair)
                    {
                        string str = j % 2 == 0 ? "first" : "second";
                        sym.Name = str;
                        sym.Type = internaltype[j % 2];
                    }
                    else
                    {
                        sym.Type = internaltype[0];
                        sym.Name = "[" + j + "]";
                    }
                    // For strings the reply is the text itself. Because i was already advanced,
                    // results[i - 2] is the record before the current one, and both the element
                    // and the container take the value.
                    if (IsString(parent.Type))
                    {
                        sym.Type = parent.Type;
                        sym.RealType = parent.RealType;
                        sym.FullName = results[i - 2];
                        sym.Value = GetMemberValue(result);
                        sym.FullName = sym.Value + sym.FullName;//把不要的"=副本"扔了。
                        sym.HexValue = sym.Value;


                        parent.Value = sym.Value;
                        parent.HexValue = sym.HexValue;
                    }
                    else
                    {
                        // For other containers the value printed for each element is used as its
                        // address: a value text of 0x602010 for an int element gives
                        // "(*(int*)0x602010)$".
                        sym.FullName = GetMemberValue(result);
                        sym.RealType = GetRealTypeInfo(sym.Type);
                        sym.Value = null;
                        sym.HexValue = null;
                        // Elements whose type is char* go through CreateCharStar instead of the
                        // cast below.
                        if (RemoveConstVolatile(sym.RealType).IndexOf("char*") != -1)
                        {
                            CreateCharStar(ref sym);
                        }
                        else
                        {
                            sym.FullName = "(*(" + RemoveConstVolatile(sym.RealType) + "*)" + sym.FullName + ")$";
                        }

                    }
                    // A pair is added only after its second record, so a trailing odd record is
                    // not shown.
                    if (isPair)
                    {
                        temp.Add(sym);
                        if (j % 2 == 1)
                        {
                            middle_sym.Children = temp.ToArray();
                            syms.Add(middle_sym);
                            sym_cache[middle_sym.FullName] = middle_sym;
                            temp.Clear();
                        }
                    }
                    else
                    {
                        syms.Add(sym);
                    }
                    sym_cache[sym.FullName] = sym;
                    j++;
                }
            }
            else
            {
                return -1;
            }
            // For iterators the value is the expression of the last element without its '$'; a
            // pair iterator shows a fixed "[1]{...}".
            if (middle_flag)
            {
                if (isPair)
                {
                    parent.Value = "[1]{...}";
                    parent.HexValue = "[1]{...}";
                }
                else
                {
                    parent.Value = sym.FullName.Substring(0, sym.FullName.IndexOf("$"));
                    parent.HexValue = parent.Value;
                }
            }
            else
            {
                // Otherwise the value shows the element count, halved for maps, so six records of
                // a map give "[3]{...}". Strings keep the text set in the loop.
                if (isPair)
                {
                    j = j / 2;
                }
                if (!IsString(parent.Type))
                {
                    parent.Value = "[" + j + "]{...}";
                    parent.HexValue = "[" + j + "]{...}";
                }
            }
            if (syms.Count() != 0)
            {
                parent.Children = syms.ToArray();
            }
            // The parent is cached under its FullName with a value set, so the next lookup returns
            // it directly.
            sym_cache[parent.FullName] = parent;
            return 0;
        }

        /// <summary>
        /// Resolves type through GetRealTypeInfo, which may run ptype, and returns the result
        /// through rty. True when that result starts with class, struct or union.
        /// </summary>
        internal bool IsClassStructUnion(string type, out string rty)
        {
            rty = GetRealTypeInfo(type);
            if (rty.StartsWith("class") || rty.StartsWith("struct") || rty.StartsWith("union"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Short display name from an expression: the last dot segment, starred when the expression
        /// starts with "(*", and cut at the first ')'. "obj.ptr" gives "ptr", and "(*(T*)a.b)"
        /// gives "*b".
        /// </summary>
        internal string ObtainName(string str)
        {
            string earnname = str;
            int pos = str.LastIndexOf(".");
            if (pos != -1)
            {
                earnname = str.Substring(pos + 1);
            }
            if (str.StartsWith("(*"))
            {
                earnname = "*" + earnname;
            }
            pos = earnname.IndexOf(")");
            if (pos != -1)
            {
                earnname = earnname.Substring(0, pos);
            }
            return earnname;//简单的方法解决指针问题
        }

        internal int STLArrary(ref SymbolInfo parent)
        {
            return 244;
        }

        /// <summary>
        /// Returns the SymbolInfo for an expression, or null on failure. Cached entries with a
        /// value come back at once, and placeholders for containers, pointers and pairs are
        /// expanded. Anything else goes through var objects: parse, create, update, list children
        /// along the path, read the type, then build children or a value. The first call sources
        /// the script and throws if that fails.
        /// </summary>
        internal SymbolInfo GetSymbolInfo(string expr, Metadata my_metadata)
        {
            if (load_gdb_script == false)
            {
                _metadata = my_metadata;
                if (LoadGDBScript() != 0)
                {
                    throw new Exception("Can not load gdb script!\n ");
                }
                load_gdb_script = true;
            }
            SymbolInfo S = null;
            // Reset on every call. Only a cached non-pair placeholder sets it, which lets ParseVar
            // skip the side-effect test for the cast expressions such placeholders hold.
            stl = false;//true代表是stl类型
            bool t = sym_cache.ContainsKey(expr);//表明第一次时已经被放进去了
            if (t)
            {
                S = sym_cache[expr];
                // A non-null Value marks a finished symbol; null marks a placeholder still to be
                // expanded.
                if (S.Value != null)
                {
                    return S;
                }
                // Container placeholders are expanded here and return without reaching the var
                // object path.
                if (this.IsSTL(S.RealType))
                {
                    if (IsPointer(S.RealType))
                    {
                        return CreatePointerChildren(ref S);
                    }
                    else
                    {
                        if (CreateSTLChildren(ref S) == 0)
                        {
                            return S;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                // A pair's two children are looked up first, recursively, and then the value reads
                // like "[0](key,value)".
                if (S.Type.StartsWith("pair<"))
                {
                    if (S.Children[0].Value == null)
                    {
                        GetSymbolInfo(S.Children[0].FullName, _metadata);
                    }
                    if (S.Children[1].Value == null)
                    {
                        GetSymbolInfo(S.Children[1].FullName, _metadata);
                    }
                    S.Value = S.Name + "(" + S.Children[0].Value + "," + S.Children[1].Value + ")";
                    S.HexValue = S.Name + "(" + S.Children[0].HexValue + "," + S.Children[1].HexValue + ")";
                    return S;
                }
                else
                {
                    // Other placeholders continue below but keep their Name, Type and RealType.
                    stl = true;//说明是stl类型
                }
            }
            else
            {
                S = new SymbolInfo();
            }

            VarInfo sym = ParseVar(expr);//解析字符串格式
            if (sym == null)
            {
                return null;
            }
            List<string> children = sym.GetChildren();
            // Children always hold at least the root, so the last element names the symbol, with
            // indexes shown as "[n]".
            string name = children.Count == 0 ? sym.GetRoot() : toName(children[children.Count - 1]);

            // The order matters: the var object must exist before UpdateVar reads its stored
            // reply, and child lists must be created from the root outward before GetChildInfo
            // reads the last one.
            if (CreateVarInfo(sym) == -1)
            {
                return null;
            }
            if (UpdateVar(sym) == -1)
            {
                return null;
            }
            if (CreateChildInfo(sym, "") == -1)
            {
                return null;
            }
            string newsubname = "";
            for (int i = 1; i < children.Count; i++)
            {
                newsubname += "." + children[i];
                // A failed step along the path only aborts a fresh lookup. For a placeholder the
                // loop carries on, and the lookup stops if the last step has no cached child list.
                if (CreateChildInfo(sym, newsubname) == -1)
                {
                    if (S.Name == null)
                    {
                        return null;
                    }
                }
            }

            // The last path needs a cached child list; without one there is nothing to build
            // children or a value from.
            if (child_info_map[sym.GetGDBRoot()].ContainsKey(newsubname) == false)
            {
                return null;
            }
            MIVarListChildrenInfo children_info = GetChildInfo(sym, newsubname);//获得表达式的所有子节点
            MIVarInfoTypeInfo type_info = GetVarType(sym, newsubname);
            if (type_info == null)
            {
                return null;
            }
            //把这点转换成本机类型
            S.FullName = sym.GetRoot() + "$" + sym.GetSubName();
            // Only a fresh symbol takes its name and type from gdb; a placeholder keeps the ones
            // set when it was created. FullName is now "root$path", such as "obj$.items".
            if (S.Name == null)
            {
                S.Name = name;
                S.Type = type_info.GetTypeInfo();
                // A symbol named like its own type is added to the segments that GetPath drops.
                if (S.Name == S.Type)
                {
                    remove_path_name.Add(S.Name);
                }
                S.RealType = GetRealTypeInfo(S.Type);
            }

            // Containers take the script path unless their type is an array; pointers to
            // containers get a dereference child.
            if (IsSTL(S.RealType) && !IsArrary(S.RealType))
            {
                if (IsPointer(S.RealType))
                {
                    return CreatePointerChildren(ref S);
                }
                else
                {
                    if (CreateSTLChildren(ref S) == 0)
                    {
                        return S;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                //SymbolInfo 信息
                S.Children = new SymbolInfo[] { };
                S.ByteValue = new byte[] { };

                // Each MI child becomes a SymbolInfo under this FullName. Container children get a
                // null Value and are expanded when their FullName is looked up; others show
                // "{...}" until then.
                if (children_info.GetMIVars().Count() != 0)
                {
                    List<SymbolInfo> syms = new List<SymbolInfo>();
                    foreach (MIVar var in children_info.GetMIVars())
                    {
                        SymbolInfo sym2 = new SymbolInfo();
                        string Nam = GetExpName(var);
                        sym2.FullName = S.FullName + "." + Nam;
                        sym2.Name = toName(GetExpName(var));
                        sym2.Type = var.GetTypeInfo();
                        sym2.RealType = GetRealTypeInfo(sym2.Type);
                        if (IsSTL(sym2.RealType))
                        {
                            sym2.Value = null;
                            sym2.HexValue = null;
                        }
                        else
                        {
                            sym2.Value = "{...}";
                            sym2.HexValue = "{...}";
                        }
                        sym2.Children = new SymbolInfo[] { };
                        sym2.ByteValue = new byte[] { };
                        syms.Add(sym2);
                    }
                    S.Children = syms.ToArray();//赋值成孩子结点
                }

                // A symbol with no children is a leaf, and an empty or missing value fails the
                // whole lookup.
                if (S.Children.Length == 0)
                {
                    string value = EvaluateVar(sym, sym.GetSubName());//没有孩子结点则获得它的值。
                    if (value == null || value.Trim() == "")
                    {
                        return null;
                    }
                    this.FormatValue(value, ref S);//格式化下使不同形式的值统一
                }
                //获得指针的值
                else if (!(S.Type.IndexOf('*') == -1))
                {
                    // Pointers with children show their own value followed by "{...}"; the reply
                    // is not cached, since is_buf is false.
                    string Value = EvaluateVar(sym, sym.GetSubName(), false);
                    if (Value == null || Value.Trim() == "")
                    {
                        return null;
                    }
                    S.HexValue = Value + "{...}";
                    S.Value = Value + "{...}";
                }
                else
                {
                    S.Value = "{...}";
                    S.HexValue = "{...}";
                }

                // A root with no path ends in '$', such as "x$", which is trimmed to "x".
                if (S.FullName.EndsWith("$"))
                {
                    S.FullName = S.FullName.Substring(0, S.FullName.Length - 1);
                }

                // Cached under the expression as given, which can differ from FullName.
                sym_cache[expr] = S;
                return S;
            }
        }

        //使用gdb:set var命令设置某个变量值
        internal int SetSymbolInfo(string sym_name, string value, int radix)
        {
            // Parses the name and walks the path like GetSymbolInfo, but without a var-update. A
            // name ParseVar rejects returns -1.
            VarInfo sym = ParseVar(sym_name);
            if (sym != null)
            {
                string root = sym.GetRoot();
                List<string> children = sym.GetChildren();
                if (CreateVarInfo(sym) == -1)
                {
                    return -1;
                }
                if (CreateChildInfo(sym, "") == -1)
                {
                    return -1;
                }
                string newsubname = "";
                for (int i = 1; i < children.Count; i++)
                {
                    newsubname += "." + children[i];
                    if (CreateChildInfo(sym, newsubname) == -1)
                    {
                        return -1;
                    }
                }
                // Runs var-assign on the var object for the full path, with value passed as the
                // new expression text.
                CmdPara para = new CmdPara();
                para.Add(CmdPara.K_VarFullName, sym.GetGDBRoot() + newsubname).Add(CmdPara.K_VarExpr, value);
                Command my_cmd = CmdGen.Create(CmdKind.CK_var_assign, para);
                if (my_device.SynSend(my_cmd) == 0)
                {
                    // Any cached value or type may now be stale, so the per-stop caches are
                    // cleared.
                    ClearBuffer();
                    return 0;
                }
            }
            return -1;
        }

        //得到当前栈帧的局部变量.自动变量
        internal List<SymbolInfo> GetLocalSymbols()
        {
            // These symbol lists come from the VariableManager built in the constructor, which
            // ClearBuffer and Terminate also clear.
            return auto_variable_manager.GetLocalSymbols();
        }

        internal List<SymbolInfo> GetGlobalSymbols()
        {
            return auto_variable_manager.GetGlobalSymbols();
        }

        internal List<SymbolInfo> GetGlobalStaticSymbols(string file)
        {
            return auto_variable_manager.GetGlobalStaticSymbols(file);
        }

        //采取何种格式输出值，改变输出格式
        internal int SetVarFormat(WeldeLia.VarFormat format)
        {
            // Maps the format to its MI name; natural and any value not listed stay "natural".
            string fm = "natural";
            switch (format)
            {
                case VarFormat.binary:
                    fm = "binary";
                    break;
                case VarFormat.dec:
                    fm = "decimal";
                    break;
                case VarFormat.hex:
                    fm = "hexadecimal";
                    break;
                case VarFormat.octal:
                    fm = "octal";
                    break;

            }
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_VarFormat, fm);
            Command my_cmd = CmdGen.Create(CmdKind.CK_var_set_g_format, para);
            if (my_device.SynSend(my_cmd) == 0)
            {
                // The format is recorded only when gdb accepts it, and the caches are cleared
                // because cached values were printed in the previous format.
                var_format = format;
                ClearBuffer();
                return 0;
            }
            return -1;
        }
//清空所有缓存。变量重新补登
        internal void Terminate()
        {
            // Beyond ClearBuffer, this drops the var object, child list and type caches, so every
            // root gets a new var object on its next lookup. The static name counter and the
            // script flag are left as they are.
            ClearBuffer();
            child_info_map.Clear();
            var_info_map.Clear();
            realtype_info_map.Clear();
            eval_info_map.Clear();
            type_info_map.Clear();
            typestruct_info_map.Clear();
            update_set.Clear();

            auto_variable_manager.Clear();
        }

        //清空变量缓存
        internal void ClearBuffer()
        {
            // Keeps var_info_map, child_info_map and type_info_map, so var objects are reused
            // between clears; only values, resolved types, layouts and built symbols are dropped.
            name_address_info_map.Clear();
            eval_info_map.Clear();
            update_set.Clear();
            sym_cache.Clear();
            realtype_info_map.Clear();
            typestruct_info_map.Clear();
            // The access labels are put back because GetPath relies on them after the set is
            // emptied.
            remove_path_name.Clear();
            remove_path_name.Add("public");
            remove_path_name.Add("protected");
            remove_path_name.Add("private");
            auto_variable_manager.Clear();
        }
    }
}
