/*
 * Turns debugger watch expressions into GDB variable objects and commands, and turns the replies
 * into SymbolInfo trees that carry a value, a hex value and child nodes. GetSymbolInfo is the main
 * path. It sources the container-printing script once and checks sym_cache. It then splits the
 * expression with ParseVar, creates or refreshes the variable object (CreateVarInfo, UpdateVar),
 * lists children one level at a time (CreateChildInfo) and resolves types (GetVarType,
 * GetRealTypeInfo). Containers are expanded through script commands (CreateSTLChildren); other
 * nodes get values from EvaluateVar and FormatValue. Dictionaries keyed by expression text, GDB
 * object name or type text keep replies across calls, and ClearBuffer drops most of them after an
 * assignment or a format change so later reads ask GDB again. Local and global symbol lists are
 * handed to a VariableManager built over this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WeldeLia;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32
{
    //处理内存与GDB交互
    internal class SymbolManager
    {
        #region variable declaration
        /// <summary>
        /// Parsed form of a watch expression. root is the text before '$' (or the whole expression
        /// when there is none), and children holds root followed by each later segment. sub_name is
        /// those segments joined with leading dots, and gdb_root is the GDB variable object name.
        /// Appending sub_name to gdb_root gives the GDB name of the child object, e.g. root "s",
        /// children [s, a, 0], sub_name ".a.0", object "var_1.a.0".
        /// </summary>
        internal class VarInfo
        {
            /// <summary>
            /// Strings start empty rather than null so sub_name and root can be concatenated into
            /// object names without checks.
            /// </summary>
            internal VarInfo()
            {
                children = new List<string>();
                root = "";
                sub_name = "";
                gdb_root = "";
            }
            internal string GetRoot() { return root; }
            internal string GetSubName() { return sub_name; }
            internal string GetGDBRoot() { return gdb_root; }
            internal List<string> GetChildren() { return children; }
            internal string root;
            internal List<string> children;
            
            internal string sub_name;
            internal string gdb_root;

            internal string alias_name;
        }

        /// <summary>
        /// Stored on the first GetSymbolInfo call, when the script is loaded, and passed back in
        /// the recursive calls that fill pair children.
        /// </summary>
        internal WeldeLia.Metadata _metadata;
        /// <summary>
        /// Static, so the script is sourced at most once per process across all instances; it is
        /// set only after LoadGDBScript succeeds, so a failed load is retried on the next call.
        /// </summary>
        internal static bool load_gdb_script=false;
        

        private DeviceController my_device;
        /// <summary>
        /// GDB root object name, then child path ("" for the root itself, ".a", ".a.0" and so on),
        /// mapping to the plain -var-list-children reply for that path.
        /// </summary>
        private Dictionary<string, Dictionary<string, MIVarListChildrenInfo>> child_info_map;
        private Dictionary<string, string> name_address_info_map;
        /// <summary>
        /// Keyed by the root expression text, not by the GDB name; the stored create reply supplies
        /// the object name that ParseVar reuses, so one expression maps to one GDB object until
        /// Terminate.
        /// </summary>
        private Dictionary<string, MIVarCreateInfo> var_info_map;
        /// <summary>
        /// Holds two key shapes: a bare GDB root name for -var-evaluate-expression replies, and a
        /// parent object path with a trailing '.' for --simple-values child listings used to read
        /// member values.
        /// </summary>
        private Dictionary<string, MIInfo> eval_info_map;
        /// <summary>
        /// Type text mapping to the ptype result text; a lookup that needed the "class " retry is
        /// stored under the prefixed key, and a lookup that failed both ways stores "".
        /// </summary>
        private Dictionary<string, string> realtype_info_map;
        /// <summary>
        /// Keyed by the full ptype result text (not the short type name) and holds the parsed
        /// member layout used for alignment in MaxTypeSize.
        /// </summary>
        private Dictionary<string, type_struct_info> typestruct_info_map;
        /// <summary>
        /// GDB root name, then child path, mapping to the -var-info-type reply for that path.
        /// </summary>
        private Dictionary<string, Dictionary<string, MIVarInfoTypeInfo>> type_info_map;
        /// <summary>
        /// Records the format last accepted by GDB through SetVarFormat.
        /// </summary>
        private WeldeLia.VarFormat var_format = WeldeLia.VarFormat.Natural;

        /// <summary>
        /// Keyed both by expressions passed to GetSymbolInfo and by the FullName of generated child
        /// nodes, so asking for a child's FullName later finds the node built when its parent was
        /// expanded.
        /// </summary>
        private Dictionary<string, SymbolInfo> sym_cache;
        /// <summary>
        /// GDB roots already refreshed with -var-update since the last ClearBuffer, so each root is
        /// updated at most once per cycle.
        /// </summary>
        private HashSet<string> update_set;
        /// <summary>
        /// Path segments GetPath leaves out: the three access keywords, base-class names found by
        /// GetComplexType, and node names that equal their own type.
        /// </summary>
        private HashSet<string> remove_path_name;
        /// <summary>
        /// One node of a parsed type layout. children holds data members and base classes;
        /// base-class entries get member_name wrapped in angle brackets, e.g. "&lt;Base&gt;".
        /// </summary>
        internal class type_struct_info
        {
            /// <summary>
            /// Defaults to public access and an empty children array so lookups and size walks need
            /// no null checks on children.
            /// </summary>
            internal type_struct_info()
            {
                access = "public";
                member_name = null;
                type = null;
                children = new type_struct_info[0];
            }
            /// <summary>
            /// Sets both name and type to na; GetComplexType builds base-class entries this way and
            /// then replaces member_name with the bracketed form.
            /// </summary>
            internal type_struct_info(string na)
            {
                access = "public";
                member_name = na;
                type = na;
                children = new type_struct_info[0];
            }
            /// <summary>
            /// Linear search that returns the first child whose member_name matches exactly, or
            /// null when none does.
            /// </summary>
            internal type_struct_info GetTypeStruct(string name)
            {
                foreach (var chd in children)
                {
                    if (chd.member_name == name)
                    {
                        return chd;
                    }
                }
                return null;
            }
            internal string member_name;//成员名字
            internal string type;// 成员类型        
            internal string access;
            internal type_struct_info[] children;//包含的成员
        }
        /// <summary>
        /// Static counter behind GetVarObjName, shared by all instances and never reset, not even
        /// by Terminate, so object names stay unique for the whole process.
        /// </summary>
        private static uint id = 0;
        /// <summary>
        /// Set true in GetSymbolInfo when a cached node without a value is neither a container nor
        /// a pair; while true, ParseVar skips the side-effect check on the cached FullName.
        /// </summary>
        private bool stl;
        private VariableManager auto_variable_manager;
        #endregion

        #region basic interface implementation
        /// <summary>
        /// Every cache starts empty. remove_path_name stays empty until LoadGDBScript or
        /// ClearBuffer seeds the access keywords.
        /// </summary>
        internal SymbolManager(DeviceController device)
        {
            this.my_device = device;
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
            this.auto_variable_manager = new VariableManager(this, device);
        }

        /// <summary>
        /// Seeds the access keywords for GetPath and then sends "source" for stl-views.gdb under
        /// the application's Extensions\Application folder. The commands GetSTLCommand builds rely
        /// on that script. Returns -1 when SynSend reports failure, which GetSymbolInfo turns into
        /// an exception.
        /// </summary>
        private int LoadGDBScript()
        {
            remove_path_name.Add("public");
            remove_path_name.Add("protected");
            remove_path_name.Add("private");
            
            String fullfilename;
            string fullpath;
            fullpath = Application.StartupPath + "\\Extensions\\Application\\";
            fullfilename = fullpath  + "stl-views.gdb";

            Command the_command = null;
            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_other, "source " + fullfilename);
            the_command = CmdGen.Create(CmdKind.CK_other, cp);
            if (my_device.SynSend(the_command, -1) != 0)
            {
                return -1;
            }
            return 0;
        }
        #endregion

        #region sytax analysis
        /// <summary>
        /// After trimming, allows one leading '*'. The rest must be letters, digits or '_', and its
        /// first character a letter or '_'. So "*p_1" and "_x" pass, while "1a", "a.b" and "" fail.
        /// </summary>
        bool IsIdentifier(string str)
        {
            str = str.Trim();
            if (str.Length <= 0) { return false; }
            if (str[0] == '*') { str = str.Substring(1); }
            foreach (char ch in str)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_') { return false; }
            }
            if (!char.IsLetter(str[0]) && (str[0] != '_')) { return false; }
            return true;
        }
        /// <summary>
        /// Decimal digits only after trimming, so "0x10", "-1" and "" all return false; toName and
        /// GetPath use this to spot index segments.
        /// </summary>
        bool IsNumber(string str)
        {
            str = str.Trim();
            if (str.Length <= 0) { return false; }
            foreach (char ch in str)
            {
                if (!char.IsDigit(ch)) { return false; }
            }

            return true;
        }
        /// <summary>
        /// Wraps a purely numeric segment in brackets so it reads as an index, e.g. "3" becomes
        /// "[3]" and "x" stays "x".
        /// </summary>
        string toName(string str)
        {
            if (IsNumber(str))
            {
                return "[" + str + "]";
            }
            return str;
        }
        /// <summary>
        /// Tries decimal first, then base 16 (Convert accepts an optional 0x prefix there), so "12"
        /// gives 12, "ff" gives 255 and "i+1" gives false with val left at 0.
        /// </summary>
        bool toNumber(string str, out long val)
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
        /// True when the trimmed text starts with '*', letting ParseVar accept dereference segments
        /// such as "*p".
        /// </summary>
        bool IsStarExpr(string expr)
        {
            return expr.Trim().StartsWith("*");

        }
        /// <summary>
        /// Treats these as side effects: "++" or "--"; any '=' not directly followed by another '='
        /// nor part of "<=", ">=" or "!=" (so "a==b" passes but "a=b" does not); and any '(' preceded by ']', ')' or an identifier
        /// other than sizeof. Example: "f(x)" is rejected and "sizeof(int)" passes. Any exception
        /// counts as no side effect.
        /// </summary>
        bool HasSideEffect(string expr)
        {
            try
            {
                if (expr.IndexOf("++") != -1 || expr.IndexOf("--") != -1)
                {
                    return true;
                }
                // assign_ops marks a pending '=': the next character must be '=' (clearing the
                // flag), otherwise a side effect is reported. With "a<<=b" the '=' follows '<'
                // preceded by '<', so it is flagged and 'b' returns true.
                bool assign_ops = false;
                char prev = '\0';
                char prev2 = '\0';
                foreach (char var in expr)
                {
                    if (assign_ops)
                    {
                        if (var == '=')
                        {
                            assign_ops = false;
                continue;
            }
                        return true;
                    }
                    // An '=' after '!' is part of "!=", and one after a single '<' or '>' is a
                    // comparison; a doubled '<' or '>' before it makes it a compound assignment.
                    if (var == '=' && prev != '!' && !((prev == '<' || prev == '>') && prev2 != prev))
                    {
                        assign_ops = true;
                    }
                    prev2 = prev;
                    prev = var;
                }

                // Each piece but the last is the text that stood before a '('. "buf[2](x)" splits
                // into "buf[2]" and "x)", and the first ends with ']', so it counts as a call.
                string[] names = expr.Split(new char[] { '(' });
                for (int i = 0; i < names.Length - 1; i++)
                {
                    string part = names[i].Trim();
                    if (part == "")
                    {
                        continue;
                    }
                    if (part.EndsWith("]") || part.EndsWith(")"))//usb_globals.config_table[2](
                    {
                        return true;
                    }
                    string tmp = "";
                    // Collects the trailing run of identifier characters, so for "a + f" the
                    // candidate name is "f".
                    for (int j = part.Length - 1; j >= 0; j--) // back find
                    {
                        if (!char.IsLetterOrDigit(part[j]) && part[j] != '_')
                        {
                            break;
                        }
                        tmp = part[j] + tmp;
                    }
                    tmp = tmp.Trim();
                    if ((tmp != "") && IsIdentifier(tmp) && tmp != "sizeof")
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
        /// <summary>
        /// Returns null when the expression has more than one '$', when an index cannot be read as
        /// a number, or when the root looks like it has a side effect (unless stl is set). It does
        /// not contact GDB; the only state it reads is var_info_map, and the only state it changes
        /// is the name counter.
        /// </summary>
        VarInfo ParseVar(string expr)
        {
            List<string> part_lst = new List<string>();//存放expr中各成分
            int stat = 0;
            VarInfo var = new VarInfo();
            string tmp = "";
            bool no_index = false;
            // A '$' with text after it means the tail is a dot-separated child path already in
            // GDB's naming, so it is split on '.' instead of being scanned for brackets.
            if (expr.IndexOf('$') != -1 && !expr.EndsWith("$"))
            {
                no_index = true;
            }
            
            if (expr.IndexOf('$') != -1)
            {
                var.root = expr.Substring(0, expr.IndexOf('$'));
                expr = expr.Substring(expr.IndexOf('$') + 1);
                // A second '$' in the tail has no meaning here and rejects the whole expression.
                if (expr.IndexOf('$') != -1)
                {
                    return null;
                }
            }
            else
            {
                var.root = expr;
                expr = "";
            }
            if (!stl && HasSideEffect(var.root))
            {
                return null;//side effect
            }
            // A root already created in GDB keeps its object name; otherwise a fresh "var_N" is
            // taken now and used later by CreateVarInfo.
            if (var_info_map.ContainsKey(var.root))
            {
                MIVarCreateInfo create_inf = var_info_map[var.root];
                var.gdb_root = create_inf.GetName();
            }
            else
            {
                var.gdb_root = GetVarObjName();
            }

            if (!no_index)
            {
                // Character scanner: state 0 gathers a segment until '.' or '[', keeping only
                // identifiers, numbers or star forms; state 1 gathers index text until ']', which
                // must parse through toNumber or the parse fails.
                foreach (char ch in expr)
                {
                    if (stat == 0)
                    {
                        if ((ch == '.') || (ch == '['))
                        {
                            if (IsIdentifier(tmp) || IsNumber(tmp) || IsStarExpr(tmp))
                            {
                                part_lst.Add(tmp.Trim());
                                tmp = "";
                            }
                        }
                        else
                        {
                            tmp += ch;
                        }
                        if (ch == '[')
                        {
                            stat = 1;
                        }
                    }
                    else if (stat == 1)
                    {
                        if (ch == ']')
                        {
                            long idx = 0;
                            if (toNumber(tmp, out idx)) // in case of var[i+1][j+1]
                            {
                                part_lst.Add(Convert.ToString(idx));
                                tmp = "";
                                stat = 0;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            tmp += ch;
                        }
                        continue;
                    }

                }
                if (IsIdentifier(tmp) || IsNumber(tmp) || IsStarExpr(tmp))
                {
                    part_lst.Add(tmp.Trim());
                }
                // The root goes first, so children[0] is always the root and every later entry is
                // one step of the child path.
                part_lst.Insert(0, var.root);
            }
            else
            {
                // Empty pieces are dropped, so ".a.0" yields "a" and "0" and the leading dot of
                // the tail does not create an empty segment.
                var names = expr.Split('.');
                foreach (var name in names)
                {
                    if (name.Trim() == "")
                    {
                        continue;
                    }
                    part_lst.Add(name);
                }
                part_lst.Insert(0, var.root);
            }
            var.children = part_lst;
            // Built from entries after the root, e.g. [s, a, 0] gives ".a.0"; a bare root gives
            // "", which EvaluateVar treats as the root itself.
            var.sub_name = "";// get var child name
            for (int i = 1; i < var.children.Count; i++)
            {
                var.sub_name += ( "." + var.children[i]);
            }
            return var;
        }
        #endregion

        #region create children info
        /// <summary>
        /// Maps a root expression to its GDB object name plus the child suffix; for a root not yet
        /// created it falls back to the raw root text plus the suffix.
        /// </summary>
        string GetGDBVarName(string root, string child)
        {
            if (var_info_map.ContainsKey(root))
            {
                MIVarCreateInfo create_inf = var_info_map[root];
                return create_inf.GetName() + child;
            }
            else
            {
                return root + child;
            }
        }
        /// <summary>
        /// Sends -var-update once per root per ClearBuffer cycle. CreateVarInfo must have run
        /// first, because var_info_map is indexed directly by the root text. A root is only marked
        /// as updated on success, so a failed or out-of-scope update is tried again on the next
        /// request.
        /// </summary>
        int UpdateVar(VarInfo sym)
        {
            //如果 strUpdate 中没有已经有这个变量，才可以进行update
            if (!update_set.Contains(sym.GetGDBRoot()))
            {
                Command cmd = null;
                CmdPara tmp = new CmdPara();
                tmp.Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot());
                cmd = CmdGen.Create(CmdKind.CK_var_update, tmp);
                
                if (my_device.SynSend(cmd, -1) != 0)
                {
                    return -1;
                }
                MIVarUpdateInfo update_inf = (MIVarUpdateInfo)cmd.my_mi_info;
                // A changed type makes the stored child listings and types for this root stale, so
                // they are dropped and listed again by CreateChildInfo and GetVarType.
                if (update_inf.GetTypeChanged())
                {
                    if (child_info_map.ContainsKey(sym.GetGDBRoot()))
                    {
                        child_info_map.Remove(sym.GetGDBRoot());
                    }
                    if (type_info_map.Remove(sym.GetGDBRoot()))
                    {
                        type_info_map.Remove(sym.GetGDBRoot());
                    }
                }
                // The scope flag from the reply is passed to the create reply's ChangeInScope; a
                // result of -1 leads to the same cache drop and makes the whole lookup fail.
                int res = update_inf.GetInScope();
                res = var_info_map[sym.GetRoot()].ChangeInScope(res);
                if (res == -1)
                {
                    if (child_info_map.ContainsKey(sym.GetGDBRoot()))
                    {
                        child_info_map.Remove(sym.GetGDBRoot());
                    }
                    if (type_info_map.Remove(sym.GetGDBRoot()))
                    {
                        type_info_map.Remove(sym.GetGDBRoot());
                    }
                    return -1;
                }
                update_set.Add(sym.GetGDBRoot());
            }
            return 0;
        }
        /// <summary>
        /// Indexes both levels directly, so it throws if the path was never listed; GetSymbolInfo
        /// checks ContainsKey on the final path before calling it.
        /// </summary>
        MIVarListChildrenInfo GetChildInfo(VarInfo sym, string str)
        {
            return child_info_map[sym.GetGDBRoot()][str];
        }
        /// <summary>
        /// Lazily asks -var-info-type for root plus subname and keeps the reply per path; a failed
        /// send returns null without storing anything, so the next call asks again.
        /// </summary>
        MIVarInfoTypeInfo GetVarType(VarInfo sym, string subname)
        {
            if (!type_info_map.ContainsKey(sym.GetGDBRoot()))
            {
                type_info_map[sym.GetGDBRoot()] = new Dictionary<string, MIVarInfoTypeInfo>();
            }
            Dictionary<string, MIVarInfoTypeInfo> type_map = type_info_map[sym.GetGDBRoot()];
            if (!type_map.ContainsKey(subname))
            {
                CmdPara cp = new CmdPara();
                cp.Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot() + subname);
                Command cmd = CmdGen.Create(CmdKind.CK_var_info_type, cp);
                if (my_device.SynSend(cmd, 10000) == 0)
                {
                    type_map[subname] = (MIVarInfoTypeInfo)(cmd.my_mi_info);
                }
                else
                {
                    return null;
                }
            }
            return type_map[subname];
        }
        /// <summary>
        /// For a member path, the value comes from the parent's child listing with simple values,
        /// keyed by the parent's GDB name followed by '.'. For a bare root, -var-evaluate-expression is used. With
        /// is_buf false the answer is not stored, so it is fetched again next time. Returns null on
        /// failure or when the child is not listed.
        /// </summary>
        string EvaluateVar(VarInfo sym, string children, bool is_buf=true)
        {
            Command cmd = null;
            CmdPara cp = new CmdPara();
            
            if (children.LastIndexOf('.') != -1)
            {
                MIVarListChildrenInfo  eval_inf = null;
                // For ".a.b" the parent is ".a" and the cache key is "var_1.a."; the parent is
                // listed with --simple-values and the entry named "var_1.a.b" supplies the value.
                string parent_name = children.Substring(0, children.LastIndexOf('.'));
                string list_key = sym.GetGDBRoot() + parent_name + ".";
                if (!eval_info_map.ContainsKey(list_key))
                {
                    cp.Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot() + parent_name).Add((uint)CmdParaKind.CPK_others, "--simple-values ");
                    cmd = CmdGen.Create(CmdKind.CK_var_list_children, cp);

                    if (my_device.SynSend(cmd, 10000) != 0)
                    {
                        return null;
                    }
                    eval_inf = (MIVarListChildrenInfo)cmd.my_mi_info;
                    if (is_buf)
                    {
                        eval_info_map[list_key] = cmd.my_mi_info;
                    }
                }
                else
                {
                    eval_inf =  (MIVarListChildrenInfo)eval_info_map[list_key];
                }
                MIVar mivar = eval_inf.GetMIVar(sym.GetGDBRoot() + children);
                if (mivar == null)
                {
                    return null;
                }
                return mivar.GetValue();
            }
            else
            {
                // Only reached for an empty child path, since sub_name otherwise starts with '.';
                // the root object is evaluated directly and the reply kept under its bare GDB
                // name.
                MIVarEvaluateExpressionInfo eval_inf = null;
                if (!eval_info_map.ContainsKey(sym.GetGDBRoot()))
                {
                    cp.Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot());
                    cmd = CmdGen.Create(CmdKind.CK_var_evaluate_expression, cp);
                
                    if (my_device.SynSend(cmd, -1) == 0)
                    {
                        eval_inf = (MIVarEvaluateExpressionInfo)cmd.my_mi_info;
                        if (is_buf)
                        {
                            eval_info_map[sym.GetGDBRoot()] = cmd.my_mi_info;
                        }
                    }
                }
                else
                {
                    eval_inf = (MIVarEvaluateExpressionInfo)eval_info_map[sym.GetGDBRoot()];
                }
                if (eval_inf != null)
                {
                    return eval_inf.GetValue();
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Lists the children of root plus childname once per path and keeps the reply. GDB creates
        /// child objects only when their parent is listed, so GetSymbolInfo and SetSymbolInfo list
        /// each prefix in order before naming a deeper child. Returns -1 on a failed send, storing
        /// nothing.
        /// </summary>
        int CreateChildInfo(VarInfo sym, string childname)
        {
            if (!child_info_map.ContainsKey(sym.GetGDBRoot()))
            {
                child_info_map[sym.GetGDBRoot()] = new Dictionary<string, MIVarListChildrenInfo>();
            }
            Dictionary<string, MIVarListChildrenInfo> chd_map = child_info_map[sym.GetGDBRoot()];
            if (!chd_map.ContainsKey(childname))
            {
                CmdPara cp = new CmdPara();
                cp.Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot() + childname);
                Command cmd = CmdGen.Create(CmdKind.CK_var_list_children, cp);
                if (my_device.SynSend(cmd, -1) == 0)
                {
                    chd_map[childname] = (MIVarListChildrenInfo)(cmd.my_mi_info);
                }
                else
                {
                    return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Pre-increments the shared counter, so the first name handed out is "var_1", then
        /// "var_2", and so on.
        /// </summary>
        string GetVarObjName()
        {
            id++;
            return "var_" + id.ToString();
        }
        /// <summary>
        /// Creates the GDB variable object for the root expression under the name chosen by
        /// ParseVar, once per distinct root text; -1 on failure leaves the map unchanged.
        /// </summary>
        int CreateVarInfo(VarInfo sym)
        {
            if (!var_info_map.ContainsKey(sym.GetRoot()))
            {
                CmdPara cp = new CmdPara();
                cp.Add((uint)CmdParaKind.CPK_Expression, sym.GetRoot()).Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot());
                Command cmd = CmdGen.Create(CmdKind.CK_var_create, cp);

                if (my_device.SynSend(cmd, -1) == 0)
                {
                    var_info_map[sym.GetRoot()] = (MIVarCreateInfo)(cmd.my_mi_info);
                }
                else
                {
                    return -1;
                }
            }
            return 0;
        }
        #endregion
        #region new create children info


        /// <summary>
        /// Recognises only the std::__cxx11 spellings of std::string, either the typedef or
        /// basic_string with template arguments.
        /// </summary>
        internal bool IsString(string type)
        {
            if (type == ("std::__cxx11::string") || type.StartsWith("std::__cxx11::basic_string<") || type.StartsWith("std::__cxx11::string<"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Strips a leading "class" or "struct" keyword (skipping the space after "class") before
        /// matching container prefixes. A pointer to a container such as "std::vector&lt;int&gt; *"
        /// also matches, which is why callers test IsPointer afterwards. Strings count as
        /// containers too.
        /// </summary>
        internal bool IsSTL(string type)
        {
            //属于list vector stack deque map queue priority_queue
            string t = type;
            if (t.StartsWith("class"))
            {
                t = t.Substring(6).Trim();
            }
            if (t.StartsWith("struct"))
            {
                t = t.Substring(6).Trim();
            }
            if (t.StartsWith("std::__cxx11::list<"))
            {
                return true;
            }
            if (t.StartsWith("std::vector<"))
            {
                return true;
            }
            if (t.StartsWith("std::stack<"))
            {
                return true;
            }
            if (t.StartsWith("std::deque<"))
            {
                return true;
            }
            if (t.StartsWith("std::set<"))
            {
                return true;
            }
            if (t.StartsWith("std::multiset<"))
            {
                return true;
            }
            if (t.StartsWith("std::map<"))
            {
                return true;
            }
            if (t.StartsWith("std::multimap<"))
            {
                return true;
            }
            if (t.StartsWith("std::queue<"))
            {
                return true;
            }
            if (t.StartsWith("std::priority_queue<"))
            {
                return true;
            }
            if (IsString(t))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Value and HexValue both start as the raw GDB text, and HexValue is rewritten only for
        /// integer types. Width comes from the RealType suffix: char 1, short 2, long long or long
        /// unsigned int 8, other long or int 4. Other types, and text that does not parse as a
        /// decimal integer (for example after switching to hexadecimal format), keep the raw text.
        /// </summary>
        internal void FormatValue(string value, ref SymbolInfo sym)
        {
            byte[] tmp = null;
            sym.Value = value;
            sym.HexValue = value;
            string type = sym.RealType;
            // An empty reply is replaced by a fixed placeholder message in both fields, and no hex
            // conversion is tried.
            if (value == "")
            {
                sym.Value = "无可用数值";
                sym.HexValue = "无可用数值";
                return;
            }
            string num = value;
            int sz = -1;
            if (type.EndsWith("char") || type.EndsWith("unsigned char"))
            {
                // Char values arrive as a number followed by the quoted character, e.g. "65 'A'";
                // cutting at the quote leaves "65 ", which Convert accepts with its trailing
                // space.
                if (num.IndexOf('\'') != -1)
                {
                    num = num.Substring(0, num.IndexOf('\''));
                }
                sz = 1;
            }
            else if (type.EndsWith("short") || type.EndsWith("unsigned short"))
            {
                sz = 2;
            }
            else if (type.EndsWith("long long int") || type.EndsWith("long long unsigned int") || type.EndsWith("long unsigned int"))
            {
                sz = 8;
            }
            else if (type.EndsWith("long int") || type.EndsWith("long"))
            {
                sz = 4;
            }
            else if (type.EndsWith("int") || type.EndsWith("unsigned int"))
            {
                sz = 4;
            }
            if (sz == -1)
            {
                return;
            }
            try
            {
                // A leading '-' selects the signed parse so that, for example, "-1" becomes eight
                // 0xFF bytes, which the width step later trims.
                if (value.StartsWith("-"))
                {
                    long val = Convert.ToInt64(num);
                    tmp = BitConverter.GetBytes(val);
                }
                else
                {
                    ulong val = Convert.ToUInt64(num);
                    tmp = BitConverter.GetBytes(val);
                }

            }
            catch (Exception)
            {
                return;
            }
            if (tmp != null)
            {
                string hexvalue = "";
                // Each byte is prepended, so on a little-endian host the most significant byte
                // comes first in the hex text.
                foreach (byte ch in tmp)
                {
                    string t = "00" + Convert.ToString(ch, 16).ToUpper();
                    t = t.Substring(t.Length - 2);
                    hexvalue = t + hexvalue;
                }
                // Padding with sixteen zeros and keeping the last sz*2 digits sizes the text to
                // the type: "-1" as int gives "FFFFFFFF", and 300 as short gives "012C".
                hexvalue = "0000000000000000" + hexvalue;
                if (sz != -1 && hexvalue.Length > (sz * 2))
                {
                    hexvalue = hexvalue.Substring(hexvalue.Length - sz * 2);
                }
                sym.HexValue = "0x" + hexvalue;
            }
            return;
        }
        #region 分析变种14-1-7
        /// <summary>
        /// Anonymous struct and union children have a placeholder expression, so the last
        /// dot-separated segment of their GDB object name is used instead, keeping child paths
        /// unique.
        /// </summary>
        string GetExpName(MIVar var)
        {
            string rty = var.GetExp();
            if (rty == "<anonymous struct>" || rty == "<anonymous union>")
            {
                rty = var.GetVarName();
                if (rty.LastIndexOf('.') != -1)
                {
                    rty = rty.Substring(rty.LastIndexOf('.') + 1);
                }
            }
            return rty;
        }

        /// <summary>
        /// Finds the first ':' that is not part of "::", e.g. the colon before the base list in
        /// "class D : public std::B", while "std::x" alone returns -1.
        /// </summary>
        private static int FindSingleColon(string s)
        {
            for (int k = 0; k < s.Length; k++)
            {
                if (s[k] == ':' && (k == 0 || s[k - 1] != ':') && (k + 1 >= s.Length || s[k + 1] != ':'))
                {
                    return k;
                }
            }
            return -1;
        }

        /// <summary>
        /// Parses the lines of a ptype reply into a layout. The first line ("type = ... {") yields
        /// base-class entries, and the lines after it yield data members until a line containing
        /// '}' or starting with literal backslash-n text. Once the body ends, a later line starting
        /// with "virtual " adds one "vptr" entry. Base names are resolved through GetRealTypeInfo,
        /// which may send further ptype commands and fill typestruct_info_map before this layout is
        /// stored.
        /// </summary>
        internal type_struct_info GetComplexType(ref string[] results)
        {
            type_struct_info ts = new type_struct_info();
            List<type_struct_info> arr_elem = new List<type_struct_info>();
            int found;
            int i = 0;
            // Current access level for the entries that follow; the "public:", "protected:" and
            // "private:" label lines reset it.
            int priority = 0;//0:public 1:protected 2:private
            while (i < results.Count())
            {
                string str = results[i].Trim();
                i++;
                // End of the member body: the remaining lines are only scanned for a virtual
                // declaration, which adds a vptr entry and returns at once.
                if (str.StartsWith("\\n") || str.Contains("}"))
                {
                    while (i < results.Count())
                    {
                        str = results[i].Trim();
                        if (str.StartsWith("virtual "))
                        {
                            type_struct_info temp = new type_struct_info();
                            temp.member_name = "vptr";
                            temp.type = "vptr";
                            arr_elem.Add(temp);
                            ts.children = arr_elem.ToArray();
                            return ts;

                        }
                        ++i;
                        if (i >= results.Count())
                        {
                            break;
                        }
                    }

                    ts.children = arr_elem.ToArray();

                    return ts;
                }
                if (str.Contains("type ="))
                {
                    // A header line followed by a line of literal backslash-n text skips that
                    // filler line.
                    string temp_str = results[i];
                    if (temp_str.StartsWith("\\n"))
                    {
                        ++i;
                    }
                    found = FindSingleColon(str);//找到“：”的idx 
                    if (found != -1)
                    {
                        str = str.Substring(found + 1);//去掉冒号前的字段及冒号
                        //找“，”，得到类型的种数
                        string str_temp;
                        // Splits the base list on commas. Each pass after the first sees a leading
                        // ',' from the previous cut, so ": public A, private B {" yields "public
                        // A" and then "private B {".
                        do
                        {
                            str_temp = str;
                            if (str.StartsWith(","))
                            {
                                str_temp = str_temp.Substring(1);
                                found = str_temp.IndexOf(",");
                                if (found != -1)
                                {
                                    str = str_temp.Substring(found);
                                    str_temp = str_temp.Substring(0, found);
                                }
                                else
                                {
                                    str = "";
                                }
                            }
                            else
                            {
                                found = str_temp.IndexOf(",");
                                if (found != -1)
                                {
                                    str = str_temp.Substring(found);
                                    str_temp = str_temp.Substring(0, found);
                                }
                            }
                            //移除类型之前的public，protected private
                            found = str_temp.IndexOf("public");
                            if (found != -1)
                            {
                                str_temp = str_temp.Remove(found, 6).Trim();
                            }
                            found = str_temp.IndexOf("protected");
                            if (found != -1)
                            {
                                priority = 1;
                                str_temp = str_temp.Remove(found, 9).Trim();
                            }
                            found = str_temp.IndexOf("private");
                            if (found != -1)
                            {
                                priority = 2;
                                str_temp = str_temp.Remove(found, 7).Trim();
                            }
                            //最后剩下类型的名字
                            found = str_temp.IndexOf("{");
                            if (found != -1)
                            {
                                str_temp = str_temp.Substring(0, found).Trim();
                            }
                            // The base name is also added to remove_path_name so GetPath skips the
                            // matching child segment; an existing cached layout object is reused,
                            // so its member_name and access are changed in typestruct_info_map as
                            // well.
                            if (str_temp != "")
                            {
                                remove_path_name.Add(str_temp);
                                string type_name = GetRealTypeInfo(str_temp);
                                type_struct_info temp;
                                if (!typestruct_info_map.TryGetValue(type_name, out temp))
                                {
                                    temp = new type_struct_info(type_name);
                                }
                                temp.member_name = "<" + str_temp + ">";  
                                switch (priority)
                                {
                                    case 0:
                                        break;
                                    case 1:
                                        temp.access = "protected";
                                        break;
                                    case 2:
                                        temp.access = "private";
                                        break;
                                }
                              
                                arr_elem.Add(temp);
                            }
                        }
                        while (str.Contains(","));
                    }
                    continue;
                }
                else if (str.StartsWith("public:"))
                {
                    priority = 0;
                    continue;
                }
                else if (str.StartsWith("protected:"))
                {
                    priority = 1;
                    continue;
                }
                else if (str.StartsWith("private:"))
                {
                    priority = 2;
                    continue;
                }
                else
                {
                    // Splits a member line at its last space: "int x;" gives type "int" and name
                    // "x", and "char *p;" first gives "char" and "*p" before the star step moves
                    // it into the type.
                    type_struct_info temp = new type_struct_info();
                    found = str.LastIndexOf(" ");
                    //找出类中的成员
                    if (found != -1)
                    {
                        temp.type = str.Substring(0, found).Trim();
                        temp.member_name = str.Substring(found + 1).Trim();
                        //去掉最后的；
                        found = temp.member_name.LastIndexOf(";");
                        if (found != -1)
                        {
                            temp.member_name = temp.member_name.Substring(0, found).Trim();
                        }
                    }
                    
                    // Pointer stars move from the name to the type ("char" plus "*p" becomes "char
                    // *" and "p"), and an array suffix moves likewise ("int" plus "a[4]" becomes
                    // "int [4]" and "a").
                    found = temp.member_name.LastIndexOf("*");
                    if (found != -1)
                    {
                        temp.type = temp.type + " " + temp.member_name.Substring(0, found + 1);
                        temp.member_name = temp.member_name.Substring(found + 1);
                    }
                    found = temp.member_name.IndexOf("[");
                    if (found != -1)
                    {
                        temp.type = temp.type + " " + temp.member_name.Substring(found).Trim();
                        temp.member_name = temp.member_name.Substring(0, found).Trim();
                    }
                    
                    switch (priority)
                    {
                        case 0:
                            temp.access = "public";
                            break;
                        case 1:
                            temp.access = "protected";
                            break;
                        case 2:
                            temp.access = "private";
                            break;
                    }
                    arr_elem.Add(temp);
                    continue;
                }
            }
            ts.children = arr_elem.ToArray();
            return ts;
        }

        //处理：realtype_info_map 非空的情形下 2013-5-25 调整处理流程
        internal string GetRealTypeInfo(string ty)
        {
            //不用出发GDB命令
            if (ty == "")
            {
                return "";
            }
            if (!realtype_info_map.ContainsKey(ty))
            {
                if (IsSTL(ty) || ty.EndsWith("::iterator"))
                {
                    return ty;//STL不需要获得实际类型
                }
                string info = "";
                CmdPara cp = new CmdPara();
                cp.Add((uint)CmdParaKind.CPK_Expression, ty);
                Command cmd = CmdGen.Create(CmdKind.CK_ptype, cp);

                if (my_device.SynSend(cmd, -1) == 0)
                {
                    info = ((MIRealTypeInfo)cmd.my_mi_info).GetTypeInfo();
                }
                else
                {
                    ty = "class " + ty;
                    cp = new CmdPara();
                    cp.Add((uint)CmdParaKind.CPK_Expression, ty);
                    cmd = CmdGen.Create(CmdKind.CK_ptype, cp);
                    if (my_device.SynSend(cmd, -1) == 0)
                    {
                        info = ((MIRealTypeInfo)cmd.my_mi_info).GetTypeInfo();
                    }
                }
                realtype_info_map[ty] = info;
                //221   struct list_node *prev; type = struct list_node { struct list_head *next; struct list_head *prev; }
                if (info.Contains("class") || info.Contains("struct") || info.Contains("union"))
                {
                    if (!typestruct_info_map.ContainsKey(info))//针对下面几条命令中结果出现的重复问题

                    //var_command = 21  type = struct Person {. . .}
                    //var_command = 20  type = struct Person
                    //var_command = 19  type = struct {. . .}
                    //struct Person {std::list<Person> p_list;... };
                    {
                        string[] results = cmd.my_mi_output.GetMIOOBRecordsToString();
                        type_struct_info stru = GetComplexType(ref results);
                        stru.type = info;
                        typestruct_info_map[info] = stru;
                    }
                }
            }
            return realtype_info_map[ty];
        }
        /// <summary>
        /// Part before the first '|', or the whole string when there is none: "a|b" gives "a".
        /// </summary>
        internal string GetTypeFront(string ty)
        {
            int pos = ty.IndexOf('|');
            if (pos != -1)
            {
                return ty.Substring(0, pos);
            }
            return ty;
        }

        /// <summary>
        /// Part after the first '|', or the whole string when there is none: "a|b" gives "b".
        /// </summary>
        internal string GetTypeRear(string ty)
        {
            int pos = ty.IndexOf('|');
            if (pos != -1)
            {
                return ty.Substring(pos + 1);
            }
            return ty;
        }

        /// <summary>
        /// Removes every "const" and "volatile" and trims; on each pass it also joins the first
        /// space to a following '*'. "const char *" becomes "char *" and then "char*". A string
        /// without either qualifier is returned unchanged, so "char *" keeps its space.
        /// </summary>
        internal string RemoveConstVolatile(string str)
        {
            while (str.Contains("const") || str.Contains("volatile"))
            {
                int found = str.IndexOf("const");
                if (found != -1)
                {
                    str = str.Remove(found, 5).Trim();
                }
                found = str.IndexOf("volatile");
                if (found != -1)
                {
                    str = str.Remove(found, 8).Trim();
                }
                found = str.IndexOf(" ");
                if (found != -1 && str[found + 1] == '*')
                {
                    str = str.Remove(found, 1).Trim();
                }
            }
            return str;
        }
        /// <summary>
        /// Element type text passed to the script commands: qualifiers are removed, and a nested
        /// container type is replaced by "int".
        /// </summary>
        internal string Replace(string str)
        {
            str = RemoveConstVolatile(str);
            if (IsSTL(str))
            {
                str = "int";
            }
            return str;
        }
        /// <summary>
        /// Index of the first comma at angle-bracket depth zero, or the full length if there is
        /// none. For "int, std::allocator&lt;int&gt; &gt;" it returns 3, since front counts the
        /// comma before it is tested.
        /// </summary>
        internal int GetTypePos(string type)
        {
            int tmp = 0;//代表，
            int front = 0;
            foreach (var ch in type)
            {
                front++;
                switch (ch)
                {
                    case ' ':
                    case '=':
                        break;
                    case '<':
                        tmp++;
                        break;
                    case '>':
                        tmp--;
                        break;
                    case ',':
                        if (tmp == 0)
                        {
                            return front - 1;
                        }
                        break;
                }
            }
            return front;
        }
        //获得stl内部类型的信息
        internal string[] GetSTLInternalType(SymbolInfo sym)
        {
            string[] result = new string[2];
           
            string end = sym.RealType.Substring(sym.RealType.IndexOf("<") + 1);//去掉开始多余的,如:list<int,...>得到:int,....>
            int pos = GetTypePos(end);
            result[0] = end.Substring(0, pos);
            if (sym.Type.Contains("map"))
            {
                end = end.Substring(pos + 1).Trim();
                pos = GetTypePos(end);
                result[1] = end.Substring(0, pos);
            }
            return result;
        }
        /// <summary>
        /// Reads a member name from a print line. For "$1 = Foo {" it takes "Foo"; otherwise it
        /// takes the text before '=', e.g. "x = 5" gives "x". A bracketed base name "&lt;B&gt;" is
        /// appended to FullName as "%B#", while Name keeps the brackets.
        /// </summary>
        internal void GetMemberName(string str, ref SymbolInfo sym)
        {
            int found;
            if (str.StartsWith("$"))
            {
                found = str.IndexOf("=");
                str = str.Substring(found + 1).Trim();
                found = str.IndexOf("{");
                if (found != -1)
                {
                    str = str.Substring(0, found).Trim();
                }
            }
            else
            {
                found = str.IndexOf("=");
                str = str.Substring(0, found).Trim();
            }
            sym.Name = str;
            if (str.StartsWith("<"))
            {
                str = "%" + str.Substring(1, str.Length - 1 - 1) + "#";
            }
            sym.FullName = sym.FullName + str;
        }

        /// <summary>
        /// Value text from a print line: after the first '=', then cut at literal backslash-n, at
        /// the first comma and at the last "&lt;Stack" or "&lt;vtable" annotation. "$3 = 42, next =
        /// 0x0" gives "42".
        /// </summary>
        internal string GetMemberValue(string str)
        {
            int found;
            found = str.IndexOf("=");
            str = str.Substring(found + 1).Trim();
            found = str.IndexOf("\\n");
            if (found != -1)
            {
                str = str.Substring(0, found).Trim();
            }
            found = str.IndexOf(",");
            if (found != -1)
            {
                str = str.Substring(0, found).Trim();
            }
            found = str.LastIndexOf("<Stack");
            if (found != -1)
            {
                str = str.Substring(0, found).Trim();
            }
            found = str.LastIndexOf("<vtable");
            if (found != -1)
            {
                str = str.Substring(0, found).Trim();
            }
            return str;
        }

        /// <summary>
        /// Turns a FullName into a C expression GDB can print. The first '$' is removed and the
        /// first segment is kept. Segments listed in remove_path_name are dropped, as are segments
        /// whose first character is a digit, unless they are all digits (an index). Segments containing '[' are appended directly, and the
        /// rest get a '.'. Example: "a$.public.b.[2]" becomes "a.b[2]".
        /// </summary>
        internal string GetPath(string name)
        {
            int found = name.IndexOf("$");
            if (found != -1)
            {
                name = name.Remove(found, 1);
            }
            List<string> name_paths = new List<string>();
            // Every '.' separates a segment, so "a$.public.b.2" becomes a, public, b, 2 once the
            // '$' is removed.
            while (name.Contains("."))
            {
                string key = name.Substring(0, name.IndexOf("."));
                name = name.Substring(name.IndexOf(".") + 1);
                name_paths.Add(key);
            }
            name_paths.Add(name);
            name = null;
            foreach (var np in name_paths)
            {
                if (np == name_paths.First())
                {
                    name = np; continue;
                }
                if (!remove_path_name.Contains(np))
                {
                    if (!IsNumber(np.Substring(0, 1)) || IsNumber(np))
                    {
                        if (IsNumber(np))
                        {
                           name = name + "[" + np + "]";
                        }
                        else if(np.Contains("["))
                        {
                            name = name + np;
                        }
                        else
                        {
                            name = name + "." + np;
                        }
                    }
                }
            }
            return name.Trim();
        }

        /// <summary>
        /// Alignment width by type suffix: char 1, short 2, double or long long 8, int, float,
        /// long, container or vptr 4, and 0 for null or anything else (pointers are handled before
        /// this in MaxTypeSize).
        /// </summary>
        internal uint BasicSize(string type)
        {
            if (type == null)
            {
                return 0;
            }
            if (type.EndsWith("char"))
            {
                return 1;
            }
            if (type.EndsWith("short"))
            {
                return 2;
            }
            else if (type.EndsWith("double") || type.EndsWith("long long") || type.EndsWith("long long int") || type.EndsWith("long long unsigned int"))
            {
                return 8;
            }
            else if (type.EndsWith("int") || type.EndsWith("float") || type.EndsWith("long") || IsSTL(type) || type.StartsWith("vptr"))
            {//可能出现long long double 128 long long unsigned int

                return 4;
            }
            return 0;
        }
        /// <summary>
        /// Largest BasicSize over the node and, recursively, all its children; a layout whose
        /// members are char and double gives 8, because each leaf child reports its own BasicSize
        /// through the recursive call.
        /// </summary>
        internal uint FindMaxTypeSize(type_struct_info ts)
        {
            int idx = 0;
            uint maxsize = BasicSize(ts.type);
            uint ms = 0;
            for (; idx < ts.children.Count(); idx++)
            {
                if (ts.children.Count() == 0)
                {
                    ms = BasicSize(ts.children[idx].type);
                }
                else
                {
                    ms = FindMaxTypeSize(ts.children[idx]);//递归求得父类的
                }
                if (ms > maxsize)
                {
                    maxsize = ms;
                }
            }
            return maxsize;
        }
        /// <summary>
        /// Alignment unit for a map value type: 4 for containers and pointers, the largest member
        /// width for class, struct or union, else BasicSize. The layout is looked up by the given
        /// text, which callers pass as ptype text, the same key GetRealTypeInfo stores under; if
        /// missing it is loaded once and looked up again.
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

                uint maxsize = FindMaxTypeSize(ts);//类类型的数据大小不是class类型了，而是自己的数据大小
                return maxsize;
            }
            else
            {
                return BasicSize(type);
            }
        }
        /// <summary>
        /// Byte offset of a map value after its key: sizeof(key) read from a "$N = 24" reply,
        /// rounded up to the value's alignment. sizeof 5 with alignment 4 gives 5 + (4 - 1) = 8,
        /// while 24 with alignment 8 stays 24. Returns 0 when the send fails or the alignment is 0.
        /// </summary>
        internal uint MemoryOffset(string[] internaltype)
        {
            uint[] offset = new uint[2];

            string str = "p sizeof(" + internaltype[0] + ")";
            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_Expression, str);
            Command cmd = CmdGen.Create(CmdKind.CK_other, cp);
            if (my_device.SynSend(cmd, 10000) == 0)
            {
                string[] results = cmd.my_mi_output.GetMIOOBRecordsToString();

                //  对结果$3 = 24
                for (int i = 0; i < results.Count(); i++)
                {
                    string result = results[i];
                    if (result.Contains("="))
                    {
                        result = result.Substring(result.IndexOf("=") + 1).Trim();
                        offset[0] = Convert.ToUInt32(result);
                    }
                }
            }
            else
            {
                return 0;//GDB通信失败,固有成员从0开始
            }
            offset[1] = MaxTypeSize(internaltype[1]);//获得map每个元素的最大类型
            if (offset[1] == 0)
            {
                return 0;
            }
            if (offset[0] % offset[1] == 0)//内存offset[0] 实际内存offset[1]
            {
                return offset[0];
            }
            else
            {
                return offset[0] + (offset[1] - (offset[0] % offset[1]));//自动间接对齐算法
            }
        }
        /// <summary>
        /// Points the GDB convenience variable $a at the container's C path and builds the script
        /// command that prints it. The command is "p" (or "pi" for iterators) plus the kind, $a and
        /// the quoted element type, e.g. "pvector $a \"int\"". Maps add the value type and
        /// MemoryOffset, e.g. "pmap $a \"int\" \"double\" 8", and set map. Throws when $a cannot be
        /// set.
        /// </summary>
        internal string GetSTLCommand(ref SymbolInfo parent, ref bool itr, ref bool map, string[] internaltype)
        {
            string str = "set $a = " + GetPath(parent.FullName);

            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_Expression, str);
            Command cmd = CmdGen.Create(CmdKind.CK_other, cp);

            if (my_device.SynSend(cmd, 10000) == -1)
            {
                throw (new Exception("Can not set $a!\n "));
            }
            // Iterator types select the "pi" command family and set itr, which makes
            // CreateSTLChildren show the pointed-to element instead of a count.
            if (parent.RealType.EndsWith("::iterator"))
            {
                str = "pi";
                itr = true;
            }
            else
            {
                str = "p";
            }
            //Type有些STL是没有::的如list,有些是带::std::__cxx11::string或std::__cxx11::list<std::__cxx11::string    

            string ty = parent.Type;
            if (ty.StartsWith("class"))
            {
                ty = parent.Type.Substring(6).Trim();
            }
            if (ty.StartsWith("std::__cxx11::list<"))
            {
                str += "list $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (ty.StartsWith("std::vector<"))
            {
                str += "vector $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (ty.StartsWith("std::stack<"))
            {
                str += "stack $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (ty.StartsWith("std::deque<"))
            {
                str += "deque $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (ty.StartsWith("std::set<") || ty.StartsWith("std::multiset<"))
            {
                str += "set $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (ty.StartsWith("std::map<") || ty.StartsWith("std::multimap<"))
            {
                map = true;
                string[] ty_ty = new string[2];
                ty_ty[0] = (RemoveConstVolatile(GetRealTypeInfo(internaltype[0])));
                ty_ty[1] = (RemoveConstVolatile(GetRealTypeInfo(internaltype[1])));
                uint offset = MemoryOffset(ty_ty);
                str += "map $a \"" + Replace(internaltype[0]) + "\" \"" + Replace(internaltype[1]) + "\" " + offset;
            }
            else if (ty.StartsWith("std::queue<"))
            {
                str += "queue $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (ty.StartsWith("std::priority_queue<"))
            {
                str += "pqueue $a \"" + Replace(internaltype[0]) + "\"";
            }
            else if (IsString(ty))
            {
                str += "string $a";
            }
            return str;
        }
        /// <summary>
        /// Prints the node's C path and returns the text from the first "0x" on the first line
        /// containing '=' up to the next space, e.g. "$4 = (int *) 0x804a01c &lt;g&gt;" gives
        /// "0x804a01c"; null when the send fails or no line contains '='.
        /// </summary>
        internal string ObtainAddress(SymbolInfo sym)
        {
            int idx = 0;
            string str = "p " + GetPath(sym.FullName);
            
            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_Expression, str);
            Command cmd = CmdGen.Create(CmdKind.CK_other, cp);
            if (my_device.SynSend(cmd, 10000) == 0)
            {
                string[] results = cmd.my_mi_output.GetMIOOBRecordsToString();
                while (idx < results.Count())
                {
                    string res = results[idx++].Trim();

                    if (res.Contains("="))
                    {
                        int found = res.IndexOf("0x");
                        res = res.Substring(found).Trim();
                        found = res.IndexOf(" ");
                        if (found != -1)
                        {
                            res = res.Substring(0, found);
                        }
                        return res;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// For a pointer to a container, shows the address as the value and adds one child that
        /// dereferences it, with FullName "(*(T*)parentFullName)" and one '*' stripped from the
        /// types. The child's Value stays null and it goes into sym_cache, so asking for it later
        /// through GetSymbolInfo expands the container then.
        /// </summary>
        internal SymbolInfo CreatePointerChildren(ref SymbolInfo parent)
        {
            if (parent.Value == null)
            {
                parent.Value = ObtainAddress(parent);
                parent.HexValue = parent.Value;
            }

            List<SymbolInfo> LSymbols = new List<SymbolInfo>();

            SymbolInfo sym = new SymbolInfo();
            sym.FullName = "(*(" + parent.RealType + ")" + parent.FullName + ")";
            sym.Name = "*" + ObtainName(parent.Name);
            sym.Type = GetPointertype(parent.Type);
            sym.RealType = GetPointertype(parent.RealType);
            sym.Access = parent.Access;
            sym.Children = new SymbolInfo[0];
            sym.ByteValue = new byte[0];
            sym.Value = null;
            sym.HexValue = null;
            LSymbols.Add(sym);
            parent.Children = LSymbols.ToArray();
            sym_cache[sym.FullName] = sym;
            return parent;
        }
        internal bool IsExpression(string str)
        {
            return str.StartsWith("&") || str.StartsWith("*");
        }
        /// <summary>
        /// Any '[' in the type text counts as an array, which keeps array types out of container
        /// expansion in GetSymbolInfo.
        /// </summary>
        internal bool IsArrary(string str)
        {
            return str.Contains("[");
        }
        /// <summary>
        /// True when the type ends in '*' once qualifiers are removed: "char * const" becomes
        /// "char*" and passes.
        /// </summary>
        internal bool IsPointer(string str)
        {
            str = RemoveConstVolatile(str).Trim();
            return str.EndsWith("*");
        }
        /// <summary>
        /// Strips qualifiers and one trailing '*', so "int **" gives "int *" and "const char *"
        /// gives "char".
        /// </summary>
        internal string GetPointertype(string str)
        {
            //删除const>
            str = RemoveConstVolatile(str).Trim();
            //去掉*
            if (str.EndsWith("*"))
            {
                str = str.Substring(0, str.LastIndexOf("*")).Trim();
            }
            return str;
        }
        /// <summary>
        /// A char* element of a container is known only by its address; this reads the pointer
        /// stored there with "p *(int*)addr" and renames the node to "(char*)&lt;that value&gt;".
        /// Its FullName is that name plus '$', so a later GetSymbolInfo evaluates the string
        /// pointer itself. Only the first reply line is read.
        /// </summary>
        internal void CreateCharStar(ref SymbolInfo parent)
        {
            string str = "p *(int*)" + parent.FullName;
            
            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_Expression, str);
            Command cmd = CmdGen.Create(CmdKind.CK_other, cp);
            if (my_device.SynSend(cmd, 10000) == 0)
            {
                string[] results = cmd.my_mi_output.GetMIOOBRecordsToString();
                {
                    string res = results[0].Trim();

                    parent.Name = "(char*)" + GetMemberValue(res);
                    parent.FullName = parent.Name + "$";

                }
            }
        }
        //获得指定类型变量的子节点
        internal int CreateSTLChildren(ref SymbolInfo parent)
        {
            parent.Children = new SymbolInfo[0];
            List<SymbolInfo> LSymbols = new List<SymbolInfo>();
            List<SymbolInfo> LPair = null;
            SymbolInfo pair_stu = null;
            SymbolInfo sym = null;
            bool itr = false;
            bool map = false;
            int idx = 0;
            int found_mem = 0;
            string[] internaltype = GetSTLInternalType(parent);
            //调出相应stl的gdb命令

            string str = GetSTLCommand(ref parent, ref itr, ref map, internaltype);
            
            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_Expression, str);
            Command cmd = CmdGen.Create(CmdKind.CK_other, cp);
            if (my_device.SynSend(cmd, 10000) == 0)
            {
                string[] results = cmd.my_mi_output.GetMIOOBRecordsToString();
                while (idx < results.Count())
                {
                    string res = results[idx++].Trim();
                    if (res.StartsWith("!error!"))
                    {
                        return -1;
                    }
                    if (res.Contains("="))
                    {
                        string name;
                        // Every even line of a map starts a new pair: the third key (found_mem 4)
                        // gives FullName parent plus ".[2]" and Name "[2]".
                        if (map && found_mem % 2 == 0)
                        {
                            pair_stu = new SymbolInfo();
                            LPair = new List<SymbolInfo>();

                            pair_stu.FullName = parent.FullName + ".[" + (found_mem / 2) + "]";//list/vector按idx用[]    
                            pair_stu.Name = "[" + found_mem / 2 + "]";
                            pair_stu.ByteValue = new byte[0];
                            pair_stu.Children = new SymbolInfo[0];
                            pair_stu.Type = "pair<" + internaltype[0] + "," + internaltype[1] + ">";
                            pair_stu.RealType = "pair<" + internaltype[0] + "," + internaltype[1] + ">";
                        }
                        sym = new SymbolInfo();
                        sym.ByteValue = new byte[0];
                        sym.Children = new SymbolInfo[0];
                        if (map)
                        {
                            name = found_mem % 2 == 0 ? "first" : "second";
                            sym.Name = name;
                            sym.Type = internaltype[found_mem % 2];
                        }
                        else
                        {
                            sym.Type = internaltype[0];
                            sym.Name = "[" + found_mem + "]";
                        }
                       

                        {
                            //结果str = $62 = {data = "m\000\021\020"} <Key 8-11 found in _M_start>
                            //找到字符串数组的value值
                            if (IsString(parent.Type))
                            {
                                sym.Type = parent.Type;
                                sym.RealType = parent.RealType;//数组相当于一个int，故直接给父亲类型
                                sym.FullName = results[idx - 2];
                                sym.Value = GetMemberValue(res);
                                sym.FullName = sym.Value + sym.FullName;
                                sym.HexValue = sym.Value;

                                parent.Value = sym.Value;
                                parent.HexValue = sym.HexValue;
                            }
                            else
                            {
                                // For other containers the line's value is the element's address,
                                // wrapped as "(*(T*)addr)$" so that ParseVar later treats the
                                // whole cast as a root with no child path.
                                sym.FullName = GetMemberValue(res);
                                sym.RealType =  GetRealTypeInfo(sym.Type);
                                sym.Value = null;
                                sym.HexValue = null;
                                if (RemoveConstVolatile(sym.RealType).IndexOf("char*") != -1)
                                {
                                    CreateCharStar(ref sym);
                                }
                                else
                                {
                                    sym.FullName = "(*(" + RemoveConstVolatile(sym.RealType) + "*)" + sym.FullName + ")$";
                                }
                            }
                        }
 
                        if (map)
                        {
                            LPair.Add(sym);

                            // A pair is stored only after its value (odd count) arrives, and LPair
                            // is cleared for the next pair.
                            if (found_mem % 2 == 1)
                            {
                                pair_stu.Children = LPair.ToArray();
                                LSymbols.Add(pair_stu);
                                sym_cache[pair_stu.FullName] = pair_stu;
                                LPair.Clear();
                            } 
                        }
                        else
                        {
                             LSymbols.Add(sym);
                        }
                        sym_cache[sym.FullName] = sym;
                        found_mem++;
                    }
                }
            }
            else
            {
                return -1;
            }
            // Iterators show the single element: for non-maps the value is the last element's
            // FullName before its '$'. Other containers show "[count]{...}", where a map's count
            // is halved to count pairs, so five elements read "[5]{...}".
            if (itr)
            {
                if (map)
                {
                    parent.Value = "[1]{...}";//有map该情况会有问题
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

                    if (map)
                    {
                        found_mem /= 2;
                    }

                    if (!IsString(parent.Type))
                    {
                        parent.Value = "[" + found_mem + "]{...}";
                        parent.HexValue = "[" + found_mem + "]{...}";
                    }
            }
            if (LSymbols.Count() != 0)
            {
                parent.Children = LSymbols.ToArray();
            }
            sym_cache[parent.FullName] = parent;
            return 0;
        }

        /// <summary>
        /// rty receives the ptype text, and the type counts as aggregate when that text begins with
        /// class, struct or union.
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
        /// Short display name from a path: the last dot segment, prefixed with '*' when the path
        /// starts with "(*", then cut at the first ')'. "(*(T*)m$.a)" gives "*a".
        /// </summary>
        internal string ObtainName(string str)
        {
            string name = str;
            int found = str.LastIndexOf(".");
            if (found != -1)
            {
                name = str.Substring(found + 1);
            }
            //针对direct(**(struct vec4 **)>v)─>$>0    (*tr)>children>array

            if (str.StartsWith("(*"))
            {
                name = "*" + name;
            }
            found = name.IndexOf(")");
            if (found != -1)
            {
                name = name.Substring(0, found);
            }
            return name;
        }

        internal int STLArrary(ref SymbolInfo parent)
        {
            return 244;
        }

        //直接获取一个数据节点的偏移，类型，大小等信息
        internal WeldeLia.SymbolInfo GetSymbolInfo(string expr, WeldeLia.Metadata my_metadata)
        {
            // The first call in the process sources the script and keeps the metadata; on failure
            // it throws and leaves the flag false, so the next call tries again.
            if (!SymbolManager.load_gdb_script)
            {
                //初始化gdb
                _metadata = my_metadata;
                if (this.LoadGDBScript() != 0)
                {
                    throw (new Exception("Can not load gdb script!\n "));
                }
                SymbolManager.load_gdb_script = true;
            }

            SymbolInfo sym = null;
            this.stl = false;
            // A cached node that already has a value is returned without contacting GDB, which is
            // why ClearBuffer must run after anything that changes values or formats.
            if (sym_cache.ContainsKey(expr))
            {
                sym = sym_cache[expr];
                if (sym.Value != null)
                {
                    return sym;
                }
                else
                {
                    // Cached nodes without a value were left lazy by container expansion: a
                    // container is expanded now, a pointer to one gets its deref child, and any
                    // other node goes through the normal parse below with stl set.
                    if (IsSTL(sym.RealType))
                    {
                        if (IsPointer(sym.RealType))
                        {
                            return CreatePointerChildren(ref sym);//暂时只取了一条
                        }
                        else
                        {
                         //  此时需要将子节点加载出来，该节点的Value会自动改变          
                            if (CreateSTLChildren(ref sym) == 0)
                            {
                               return sym;
                            }
                            return null;

                        }
                    }
                    else if (sym.Type.StartsWith("pair<"))
                    {
                        // A pair's value is composed from its children, fetched recursively if
                        // needed, e.g. "[0](1,2)" for key 1 and value 2.
                        if (sym.Children[0].Value == null)
                        {
                            this.GetSymbolInfo(sym.Children[0].FullName, this._metadata); 
                        }
                        if (sym.Children[1].Value == null)
                        {
                            this.GetSymbolInfo(sym.Children[1].FullName, this._metadata); 
                        }

                        sym.Value = sym.Name + "(" + sym.Children[0].Value + "," + sym.Children[1].Value + ")";
                        sym.HexValue = sym.Name + "(" + sym.Children[0].HexValue + "," + sym.Children[1].HexValue + ")";
                        return sym;
                    }
                    // The cached object is reused below, and because its Name is already set its
                    // Name, Type and RealType are kept rather than replaced.
                    this.stl = true;
                }
            }
            else
            {
                sym = new SymbolInfo();
            }
            VarInfo var = ParseVar(expr);
            if (var != null)
            {
                
                List<string> children = var.GetChildren();
                // children[0] is the root, so a bare root is named by its own text and a numeric
                // last segment such as "0" shows as "[0]".
                string name = (children.Count == 0) ? var.GetRoot() : toName(children[children.Count - 1]);
                if (CreateVarInfo(var) == -1)
                {
                    return null;
                }
                if (UpdateVar(var) == -1)
                {
                    return null;
                }
                if (CreateChildInfo(var, "") == -1)
                {
                    return null;
                }
                string chd_str = "";
                // Each prefix is listed in turn so GDB creates every intermediate child. A failed
                // listing aborts only a new node; a cached node carries on, and the check after
                // the loop decides.
                for (int i = 1; i < children.Count; i++)
                {
                    chd_str += ( "." + children[i]);
                    if (CreateChildInfo(var, chd_str) == -1)
                    {
                        if (sym.Name == null)
                        {
                            return null;
                        }
                    }
                }
                
                if (child_info_map[var.GetGDBRoot()].ContainsKey(chd_str) == false)
                {
                    return null;
                }
                MIVarListChildrenInfo list_inf = GetChildInfo(var, chd_str);
                MIVarInfoTypeInfo type_inf = GetVarType(var, chd_str);
                if (type_inf == null)
                {
                    return null;
                }
                // FullName keeps '$' between root and child path, e.g. "s$.a.0"; children built
                // below extend it with ".member", which matches GDB's child object names when
                // parsed again.
                sym.FullName = var.GetRoot()+ "$" + var.GetSubName();
                if (sym.Name == null)
                {
                    sym.Name = name;
                    sym.Type = type_inf.GetTypeInfo();
                    // A node whose name equals its type is added to remove_path_name so GetPath
                    // leaves that segment out of C paths.
                    if (sym.Name == sym.Type) 
                    {
                        remove_path_name.Add(sym.Name);
                    }
                    sym.RealType = GetRealTypeInfo(sym.Type);
                }
                // Containers other than arrays are not listed through GDB children but expanded
                // through the script, or given a deref child when they are pointers.
                if (IsSTL(sym.RealType) && (!IsArrary(sym.RealType)))
                {
                    if (IsPointer(sym.RealType))
                    {
                        return CreatePointerChildren(ref sym);
                    }
                    else
                    {
                   
                        if (CreateSTLChildren(ref sym) == 0)
                        {
                            return sym;
                        }
                        return null;
                        
 
                    }
                }
                sym.Children = new SymbolInfo[0];
                sym.ByteValue = new byte[0];
                // Children are created shallowly with "{...}" as their value; container children
                // get a null Value so that they are expanded on first request.
                if (list_inf.GetMIVars().Length != 0)
                {
                    List<SymbolInfo> symbols = new List<SymbolInfo>();
                    foreach (MIVar var_child in list_inf.GetMIVars())
                    {

                        SymbolInfo sym_info = new SymbolInfo();
                        string exp_name = GetExpName(var_child);// 有些exp名为空容易出错 GetExpName调整了变种
                        sym_info.FullName = sym.FullName + "." + exp_name;
                        sym_info.Name = toName(GetExpName(var_child));
                        sym_info.Type = var_child.GetTypeInfo();
                        sym_info.RealType = GetRealTypeInfo(sym_info.Type);//从Type 经过ptype得到realtype
                        if (IsSTL(sym_info.RealType))
                        {
                            //这种情况可否与解析的结果保持一致，值为空
                            sym_info.Value = null;
                            sym_info.HexValue = null;
                       }
                        else
                        {
                            sym_info.Value = "{...}";
                            sym_info.HexValue = "{...}";
                        }
                        sym_info.Children = new SymbolInfo[0];
                        sym_info.ByteValue = new byte[0];
                        symbols.Add(sym_info);
                    }
                    sym.Children = symbols.ToArray();
                }
                // A leaf reads its value and formats it, and a blank reply fails the lookup. A
                // pointer with children shows its address followed by "{...}", read without
                // caching in eval_info_map. Any other aggregate shows "{...}".
                if (sym.Children.Length == 0)
                {
                    string result = EvaluateVar(var, var.GetSubName());  
                    if (result == null || result.Trim() == "")
                    {
                        return null;
                    }
                    FormatValue(result, ref sym);
                }
                else if (sym.Type.IndexOf('*') != -1)//结构体指针
                {
                    string addr = EvaluateVar(var, var.GetSubName(), false);
                    if (addr == null || (addr.Trim()) == "")
                    {
                        return null;
                    }
                    sym.HexValue = addr + "{...}";
                    sym.Value = addr + "{...}";
                }
                else
                {
                    sym.Value = "{...}";
                    sym.HexValue = "{...}";
                }
                // Only the trailing '$' of a bare root is removed ("s$" becomes "s"); children
                // already built keep "s$." in their FullName.
                if (sym.FullName.EndsWith("$"))
                {
                    sym.FullName = sym.FullName.Substring(0, sym.FullName.Length - 1);
                }
                // Stored under the expression exactly as given, which for generated children is
                // their FullName.
                sym_cache[expr] = sym;
                return sym;
            }

            return null;
        }
        /// <summary>
        /// Parses the target, makes sure the GDB object and every child listing along its path
        /// exist, then sends -var-assign for root plus path. On success all value caches are
        /// cleared so later reads see the new value; any failure returns -1.
        /// </summary>
        internal int SetSymbolInfo(string sym_name, string value, int radix)
        {
            VarInfo sym = ParseVar(sym_name);
            if (sym != null)
            {
                string name = sym.GetRoot();
                List<string> chds = sym.GetChildren();
                if (CreateVarInfo(sym) == -1)
                {
                    return -1;
                }
                if (CreateChildInfo(sym, "") == -1)
                {
                    return -1;
                }
                string subname = "";
                for (int i = 1; i < chds.Count; i++)
                {
                    subname = subname + "." + chds[i];
                    if (CreateChildInfo(sym, subname) == -1)
                    {
                        return -1;
                    }
                }
                CmdPara cp = new CmdPara();
                cp.Add((uint)CmdParaKind.CPK_Name, sym.GetGDBRoot() + subname).Add((uint)CmdParaKind.CPK_Value, value);
                Command cmd = CmdGen.Create(CmdKind.CK_var_assign, cp);
                if (my_device.SynSend(cmd, -1) == 0)
                {
                    ClearBuffer();
                    return 0;
                }
            }
            return -1;
        }
        #endregion
        #endregion

        #region get symbols infomation
        /// <summary>
        /// Local, global and file-static listings are all handled by the VariableManager created in
        /// the constructor.
        /// </summary>
        internal List<WeldeLia.SymbolInfo> GetLocalSymbols()
        {
          return auto_variable_manager.GetLocalSymbols();
        }

        internal List<WeldeLia.SymbolInfo> GetGlobalSymbols()
        {
            return auto_variable_manager.GetGlobalSymbols();
        }

        internal List<WeldeLia.SymbolInfo> GetGlobalStaticSymbols(string file)
        {
         return   auto_variable_manager.GetGlobalStaticSymbols(file);
        }

        #endregion


        #region var_set_format
        /// <summary>
        /// Maps the enum to GDB's format word, with Natural and any other value sending "natural".
        /// After GDB accepts it the format is recorded and the caches cleared, because stored
        /// values were formatted the old way. FormatValue parses decimal text only, so in
        /// hexadecimal or binary mode HexValue keeps GDB's text.
        /// </summary>
        internal int SetVarFormat(WeldeLia.VarFormat format)
        {
            string disp_format = "natural";
            switch (format)
            {
                case WeldeLia.VarFormat.Binary:
                    disp_format = "binary";
                    break;
                case WeldeLia.VarFormat.Decimal:
                    disp_format = "decimal";
                    break;
                case WeldeLia.VarFormat.Hexadecimal:
                    disp_format = "hexadecimal";
                    break;
                case WeldeLia.VarFormat.Octal:
                    disp_format = "octal";
                    break;
                default:
                    break;
            }
            
            CmdPara cp = new CmdPara();
            cp.Add((uint)CmdParaKind.CPK_format, disp_format);
            Command cmd = CmdGen.Create(CmdKind.CK_var_set_g_format, cp);
            if (my_device.SynSend(cmd, -1) == 0)
            {
                var_format = format;
                ClearBuffer();
                return 0;
            }
            else
            {
                return -1;
            }
            
        }
        #endregion

        #region destructor
        /// <summary>
        /// Runs ClearBuffer and also drops the GDB object, child-listing and type maps, so later
        /// requests create new objects with fresh "var_N" names.
        /// </summary>
        internal void Terminate()
        {
            ClearBuffer();
            child_info_map.Clear();
            var_info_map.Clear();
            realtype_info_map.Clear();
            eval_info_map.Clear();
            type_info_map.Clear();
            typestruct_info_map.Clear();
            update_set.Clear();
            this.auto_variable_manager.Clear();
        }
        /// <summary>
        /// Drops value, type and layout caches, the update marks and the cached symbols, then
        /// reseeds remove_path_name with the access keywords. GDB objects in var_info_map and their
        /// child and type listings are kept, so existing objects are reused and refreshed by
        /// UpdateVar on the next request.
        /// </summary>
        internal void ClearBuffer()
        {
            name_address_info_map.Clear();
            eval_info_map.Clear();
            update_set.Clear();
            sym_cache.Clear();
            realtype_info_map.Clear();
            typestruct_info_map.Clear();
            remove_path_name.Clear();
            remove_path_name.Add("public");
            remove_path_name.Add("protected");
            remove_path_name.Add("private");
            this.auto_variable_manager.Clear();
        }
        #endregion
    }
}
