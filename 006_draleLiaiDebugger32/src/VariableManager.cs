/*
 * Turns GDB variable objects into WeldeLia.SymbolInfo entries for locals, globals and file
 * statics, sending each MI request synchronously through the DeviceController and treating a
 * return of 0 as success. Locals are fetched again on every GetLocalSymbols call, while the info
 * variables listing is fetched once and kept in globals. For each global, CreateGlobalVariable
 * makes a variable object the first time it sees the name, then queries the object's type and
 * children and, for leaf values, its evaluated value. Creation, type and child replies are cached
 * in dictionaries keyed by source name or object name. Conflict detection uses whatever locals the
 * most recent GetLocalSymbols stored.
 */
using System;
using System.Collections.Generic;


namespace draleLia.iDebugger32
{

	using WeldeLia;
    class VariableManager
    {
        /// <summary>
        /// Holds the locals from the last successful GetLocalSymbols. ExistInLocals compares global
        /// names against it, and Clear empties it.
        /// </summary>
        List<MI.MIVariable> locals = null;
        /// <summary>
        /// Maps each file path to its parsed globals. It stays null until the first successful info
        /// variables request, and after that it is not fetched again.
        /// </summary>
        Dictionary<string, List<MI.MIGlobalVariable>> globals = null;


        /// <summary>
        /// Keyed by the global's source name only, so globals with the same name in different files
        /// share one entry and one variable object.
        /// </summary>
        Dictionary<string, MI.MIVarCreateInfo> var_info_map = null;

        /// <summary>
        /// A static counter shared by all instances, so object names stay distinct across managers.
        /// It starts at 0, which makes the first name variable_1.
        /// </summary>
        static uint id;


        List<MI.MIGlobalVariable> conflict_vars = null;
        /// <summary>
        /// Both caches are keyed by object name, so each list-children or info-type request is sent
        /// at most once per object.
        /// </summary>
        Dictionary<string, MI.MIVarListChildrenInfo> child_info_map = null;
        Dictionary<string, MI.MIVarInfoTypeInfo> type_info_map = null;

        SymbolManager symbol_manager;
        DeviceController my_device;

        public VariableManager(SymbolManager manager, DeviceController device)
        {
            symbol_manager = manager;
			my_device = device;

            locals = new List<draleLia.iDebugger32.MI.MIVariable>();

            conflict_vars = new List<MI.MIGlobalVariable>();
            var_info_map = new Dictionary<string, MI.MIVarCreateInfo>();
            child_info_map = new Dictionary<string, MI.MIVarListChildrenInfo>();
            type_info_map = new Dictionary<string, MI.MIVarInfoTypeInfo>();

        }

        /// <summary>
        /// Asks the symbol manager for each local by name. If the send fails, the returned list is
        /// empty and locals keeps its previous contents, which still feed conflict checks.
        /// </summary>
        internal List<WeldeLia.SymbolInfo> GetLocalSymbols()
        {
            List<WeldeLia.SymbolInfo> vars = new List<WeldeLia.SymbolInfo>();
            MICmd.CmdPara para = new MICmd.CmdPara();
            para.Add(MICmd.CmdPara.K_GetVariableType, 2);
            MICmd.Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_stack_list_locals, para);
            if (my_device.SynSend(cmd) == 0)
            {
                MI.MIStackListVariablesInfo mi_info = ((MI.MIStackListVariablesInfo)cmd.my_mi_info);
                locals = mi_info.GetVariables();
                foreach (MI.MIVariable var in locals)
                {
                    WeldeLia.SymbolInfo symbol = symbol_manager.GetSymbolInfo(var.GetName(), null);
                    vars.Add(symbol);
                }
            }

            return vars;
        }
        /// <summary>
        /// Returns the non-static globals of every file. A global whose CreateGlobalVariable fails
        /// is still added, as a null entry.
        /// </summary>
        internal List<WeldeLia.SymbolInfo> GetGlobalSymbols()
        {
            List<WeldeLia.SymbolInfo> vars = new List<WeldeLia.SymbolInfo>();
            // A failed send or a null info returns an empty list and leaves globals null, so the
            // next call retries the request.
            if (globals == null)
            {
                MICmd.CmdPara cmd_para = new MICmd.CmdPara();
                MICmd.Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_info_variables, cmd_para);
                if (my_device.SynSend(cmd) == 0) 
                {
                    MI.MIInfoVariables mi_info = (MI.MIInfoVariables)cmd.my_mi_info;
                    if (mi_info != null)
                    {
                        globals = mi_info.GetVariables();
                    }
                    else
                    {
                        return vars;
                    }
                }
                else
                {
                    return vars;
                }
             }
            foreach(KeyValuePair<string, List<MI.MIGlobalVariable>> pair in globals)
            {
                foreach (MI.MIGlobalVariable global_var in pair.Value)
				{
					if (!(global_var.IsStatic()))
					{	
						WeldeLia.SymbolInfo symbolInfo = CreateGlobalVariable(global_var);
						vars.Add(symbolInfo);
					}
				}
			}
			return vars;
		}

        /// <summary>
        /// Uses the same lookup as GetGlobalSymbols, but keeps only static globals whose file
        /// string equals file exactly and case-sensitively, so "main.c" does not match "Main.c".
        /// </summary>
        internal List<WeldeLia.SymbolInfo> GetGlobalStaticSymbols(string file)
        {
            List<WeldeLia.SymbolInfo> vars = new List<WeldeLia.SymbolInfo>();
            if (globals == null)
            {
                MICmd.CmdPara cmd_para = new MICmd.CmdPara();
                MICmd.Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_info_variables, cmd_para);
                if (my_device.SynSend(cmd) == 0) 
                {
                    MI.MIInfoVariables mi_info = (MI.MIInfoVariables)cmd.my_mi_info;
                    if (mi_info != null)
                    {
                        globals = mi_info.GetVariables();
                    }
                    else
                    {
                        return vars;
                    }
                }
                else
                {
                    return vars;
                }
             }
            foreach(KeyValuePair<string, List<MI.MIGlobalVariable>> pair in globals)
            {
                foreach (MI.MIGlobalVariable global_var in pair.Value)
				{
					if (global_var.IsStatic() && object.Equals(file, global_var.GetFile()))
					{	
						WeldeLia.SymbolInfo symbolInfo = CreateGlobalVariable(global_var);
						vars.Add(symbolInfo);
					}
				}
			}
			return vars;
        }

        /// <summary>
        /// Placeholder results: a clash with a local gives the fixed conflict text, and an object
        /// with children gives {...}. A leaf is updated, evaluated and formatted instead. A null
        /// return means some step failed.
        /// </summary>
        private WeldeLia.SymbolInfo CreateGlobalVariable(MI.MIGlobalVariable mi_info)
        {
            WeldeLia.SymbolInfo symbolInfo = new WeldeLia.SymbolInfo();
            // The return code is ignored here, because a failed creation shows up below as a
            // missing var_info_map entry.
            CreateVarInfo(mi_info);
            symbolInfo.Name = mi_info.GetName();
			symbolInfo.FullName = mi_info.GetName();
            // This check runs after CreateVarInfo, so a conflicting global still gets a variable
            // object, but its Type and RealType stay unset.
            if (ExistInLocals(mi_info))
            {
                symbolInfo.Value = "Conflict with locals";
                return symbolInfo;
            }
            if (var_info_map.ContainsKey(mi_info.GetName()) == false)
            {
                return null;
            }
            string objname = var_info_map[mi_info.GetName()].GetName();
            MI.MIVarInfoTypeInfo typeinfo = GetVarType(mi_info);

			if (typeinfo == null)
			{
				return null;
			}

            symbolInfo.Type = typeinfo.GetTypeInfo();

            symbolInfo.RealType = symbol_manager.GetRealTypeInfo(symbolInfo.Type);
            // Children stays an empty array even for aggregates; in this method, only the {...}
            // marker shows that a value has children.
            symbolInfo.Children = new WeldeLia.SymbolInfo[0];

            // This guarantees that child_info_map holds objname before the indexer below reads it;
            // otherwise that lookup would throw KeyNotFoundException.
            if (CreateChildInfo(mi_info) == -1)
            {
                return null;
            }
            MI.MIVarListChildrenInfo children_info = child_info_map[objname];
            if (children_info.GetMIVars().Length != 0)
            {
                symbolInfo.Value = "{...}";
                symbolInfo.HexValue = "{...}";
            }
            else
            {
                // The object is refreshed before evaluation so the value reflects the target's
                // current state, and any failure there drops the symbol.
                if (UpdateVar(mi_info) == -1)
                {
                    return null;
                }
                string value = EvaluateVar(objname);

				// An empty or all-whitespace value is treated as failure.
				if(value == null || value.Trim() == "")
				{
					return null;
				}

                symbol_manager.FormatValue(value, ref symbolInfo);
            }
            return symbolInfo;
        }


        /// <summary>
        /// Creates a variable object named variable_N the first time a global's name is seen, then
        /// updates it and lists its children. Returns -1 on any failed send and 0 otherwise,
        /// including when the name is already known.
        /// </summary>
        private int CreateVarInfo(MI.MIGlobalVariable mi_info)
        {
            if (var_info_map.ContainsKey(mi_info.GetName()) == false)
			{	
                MICmd.CmdPara stack_frame_para = new MICmd.CmdPara();
                stack_frame_para.Add(MICmd.CmdPara.K_VarName, mi_info.GetName()).Add(MICmd.CmdPara.K_VarObjName, GetVarObjName());
                MICmd.Command stack_frame_cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_var_create, stack_frame_para);

				if (my_device.SynSend(stack_frame_cmd) == 0)
				{
                   	// The entry is stored before UpdateVar and CreateChildInfo run, because both
                   	// look the object up here and return -1 without it. If a later step fails, the
                   	// entry remains, so the next call skips creation and returns 0.
                   	var_info_map.Add(mi_info.GetName(), (MI.MIVarCreateInfo)stack_frame_cmd.my_mi_info);
               	}
			    else
				{
					return -1;
				}

				if (UpdateVar(mi_info) == -1)
                {
                    return -1;
                }
                if (CreateChildInfo(mi_info) == -1)
                {
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns -1 when the global has no variable object or when the var-update send fails, and
        /// 0 otherwise.
        /// </summary>
        private int UpdateVar(MI.MIGlobalVariable mi_info)
        {
            if (var_info_map.ContainsKey(mi_info.GetName()) == false)
            {
                return -1;
            }
            string objname = var_info_map[mi_info.GetName()].GetName();
            MICmd.Command cmd = null; 
		                
			MICmd.CmdPara update_para = new MICmd.CmdPara();
			update_para.Add(MICmd.CmdPara.K_VarFullName, objname);
			cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_var_update, update_para);
			
			if (my_device.SynSend(cmd) != 0)
			{
				return -1;
			}
			MI.MIVarUpdateInfo miinfo_update = (MI.MIVarUpdateInfo)cmd.my_mi_info;
			            
			return 0;
        }

        /// <summary>
        /// Sends the children request once per object and caches the reply, so repeat calls return
        /// 0 without sending anything.
        /// </summary>
        private int CreateChildInfo(MI.MIGlobalVariable mi_info)
        {
            if (var_info_map.ContainsKey(mi_info.GetName()) == false) 
            {
                return -1;
            }
            string objname = var_info_map[mi_info.GetName()].GetName();
            if (child_info_map.ContainsKey(objname) == false)
            {
				MICmd.CmdPara update_para = new MICmd.CmdPara();
				update_para.Add(MICmd.CmdPara.K_VarFullName, objname);
				MICmd.Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_var_list_children, update_para);
				if (my_device.SynSend(cmd) == 0)
				{
					child_info_map[objname] = (MI.MIVarListChildrenInfo)cmd.my_mi_info;
				}
				else
				{
					return -1;
				}
            }
            return 0;
        }

        /// <summary>
        /// Returns the cached type reply, sending the info-type request only on the first call for
        /// an object. Returns null when the global has no object or the send fails.
        /// </summary>
        private MI.MIVarInfoTypeInfo GetVarType( MI.MIGlobalVariable mi_info)
        {
            if (var_info_map.ContainsKey(mi_info.GetName()) == false)
            {
                return null;
            }

            string objname = var_info_map[mi_info.GetName()].GetName();
            if (type_info_map.ContainsKey(objname) == false)
            {
				MICmd.CmdPara update_para = new MICmd.CmdPara();
				update_para.Add(MICmd.CmdPara.K_VarFullName, objname);
				MICmd.Command cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_var_info_type, update_para);
                if (my_device.SynSend(cmd, 10000) == 0)
                {
                    type_info_map[objname] = (MI.MIVarInfoTypeInfo)cmd.my_mi_info;
                }
                else
                {
                    return null;
                }
            }

            return type_info_map[objname];
        }

		/// <summary>
		/// info is assigned only after a successful send, so a failed send falls through to the
		/// null return.
		/// </summary>
		private string EvaluateVar(string var_name)
		{
			MICmd.Command cmd = null;
			MICmd.CmdPara paras = new MICmd.CmdPara();
			MI.MIVarEvaluateExpressionInfo info = null;

			paras.Add(MICmd.CmdPara.K_VarFullName, var_name);
			cmd = MICmd.CmdGen.Create(MICmd.CmdKind.CK_var_evaluate_expression, paras);
			if(my_device.SynSend(cmd) == 0)
			{
				info = (MI.MIVarEvaluateExpressionInfo)cmd.my_mi_info;
			}
			if (info != null)
			{
				return info.GetValue();
			}
			return null;
		}

        /// <summary>
        /// Pre-incrementing the counter makes the names run variable_1, variable_2, and so on.
        /// </summary>
        private string GetVarObjName()
        {
            id++;
            return "variable_" + id.ToString();
        }
                
        /// <summary>
        /// Uses an exact, case-sensitive name comparison against the cached locals, and returns
        /// false while locals is null.
        /// </summary>
        private bool ExistInLocals(MI.MIGlobalVariable global_var)
        {
            if(locals != null )
            {
                foreach (MI.MIVariable var in locals)
                {
                    if (global_var.GetName() == var.GetName())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Empties only the locals. The globals and all cached objects, types and children survive,
        /// so later global calls reuse them.
        /// </summary>
        internal void Clear()
        {
            locals.Clear();
        }
    }
}
