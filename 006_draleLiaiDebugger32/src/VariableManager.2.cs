/*
 * Builds SymbolInfo lists for local and global variables by sending MI commands through
 * DeviceController.SynSend and reading each command's reply. Locals are re-fetched on every call.
 * The global list is fetched once and cached. Each global gets a debugger variable object; the
 * create, children and type replies are cached per name, so repeat queries send fewer commands. A
 * global that shares its name with a current local is only flagged. One with children shows
 * "{...}", and any other global is updated, evaluated and formatted.
 */
using System;
using System.Collections.Generic;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;
using WeldeLia;

namespace draleLia.iDebugger32
{
    class VariableManager
    {
        /// <summary>
        /// Static, so variable object names are unique across all instances: variable_1,
        /// variable_2, and so on.
        /// </summary>
        static uint                                             id = 0;
		/// <summary>
		/// Replaced by each GetLocalSymbols call and read by ExistInLocals, so conflict marking
		/// depends on having fetched locals first.
		/// </summary>
		List<MIVariable>                                        locals = null;
		/// <summary>
		/// Null until the first successful variables query; after that it is never refreshed.
		/// </summary>
		Dictionary<string, List<MIGlobalVariable>>              globals = null;
		/// <summary>
		/// Keyed by global variable name; child_info_map and type_info_map are keyed by the
		/// variable object name taken from these replies.
		/// </summary>
		Dictionary<string, MIVarCreateInfo>                     var_info_map = null;
		List<MIGlobalVariable>                                  conflict_vars = null;
		Dictionary<string, MIVarListChildrenInfo>               child_info_map = null;
		Dictionary<string, MIVarInfoTypeInfo>					type_info_map = null;
		SymbolManager                                           symbol_manager = null;
		DeviceController                                        my_device = null;

		public VariableManager(SymbolManager manager, DeviceController device)
		{
			symbol_manager = manager;
			my_device = device;
			locals = new List<MIVariable>();
			conflict_vars = new List<MIGlobalVariable>();
			var_info_map = new Dictionary<string, MIVarCreateInfo>();
			child_info_map = new Dictionary<string, MIVarListChildrenInfo>();
			type_info_map = new Dictionary<string, MIVarInfoTypeInfo>();
		}

		internal List<SymbolInfo> GetLocalSymbols()
		{
			List<SymbolInfo> symbols = new List<SymbolInfo>();
			CmdPara my_para = new CmdPara();
			my_para.Add(CmdPara.PARA_TYPE.P_PARA_P_PRINTVALUE, 2);
			Command cmd = CmdGen.Create(CmdKind.CK_stack_list_locals, my_para);

			// A non-zero SynSend result is treated as failure; the returned list is then empty and
			// locals keeps its previous contents.
			if (my_device.SynSend(cmd) == 0)
			{
				MIStackListVariablesInfo mi_info = (MIStackListVariablesInfo)cmd.my_mi_info;
				locals = mi_info.GetVariables();
				
				foreach (MIVariable var in locals)
				{
					// Whatever GetSymbolInfo returns for each local is added, in reply order.
					SymbolInfo new_symbol = symbol_manager.GetSymbolInfo(var.GetName());
					symbols.Add(new_symbol);
				}
			}
            
			return symbols;
		}
 
		internal List<SymbolInfo> GetGlobalSymbols()
		{
			List<SymbolInfo> symbols = new List<SymbolInfo>();
			// A failed fetch returns an empty list and leaves globals null, so the next call tries
			// again.
			if (globals == null)
			{
				CmdPara my_para = new CmdPara();
				Command cmd = CmdGen.Create(CmdKind.CK_info_variables, my_para);

				if (my_device.SynSend(cmd) == 0)
				{
					MIInfoVariables mi_info = (MIInfoVariables)cmd.my_mi_info;
					if (mi_info != null)
					{
						globals = mi_info.GetVariables();
					}
					else
					{
						return symbols;
					}
				}
                else
                {
                    return symbols;
                }
			}

			foreach(KeyValuePair<string, List<MIGlobalVariable>> pair in globals)
			{
				foreach(MIGlobalVariable var in pair.Value)
				{
					// Static globals are skipped here; GetGlobalStaticSymbols returns them per
					// file.
					if (var.IsStatic())
						continue;

					SymbolInfo new_symbol = CreateGlobalVariable(var);
					if (new_symbol != null)
					{
						symbols.Add(new_symbol);
					}
				}
			}

			return symbols;
		}

		internal List<SymbolInfo> GetGlobalStaticSymbols(string file)
		{
			List<SymbolInfo> symbols = new List<SymbolInfo>();
			if (globals == null)
			{
				CmdPara my_para = new CmdPara();
				Command cmd = CmdGen.Create(CmdKind.CK_info_variables, my_para);

				if (my_device.SynSend(cmd) == 0)
				{
					MIInfoVariables mi_info = (MIInfoVariables)cmd.my_mi_info;
					if (mi_info != null)
					{
						globals = mi_info.GetVariables();
					}
					else
					{
						return symbols;
					}
				}
                else
                {
                    return symbols;
                }
			}

			foreach(KeyValuePair<string, List<MIGlobalVariable>> pair in globals)
			{
				foreach(MIGlobalVariable var in pair.Value)
				{
					if (var.IsStatic())
					{
						// string.Equals compares the file exactly and case-sensitively; a null
						// file matches only a null file.
						if (string.Equals(file, var.GetFile()))
						{
							SymbolInfo new_symbol = CreateGlobalVariable(var);
							if (new_symbol != null)
							{
								symbols.Add(new_symbol);
							}
						}
					}
				}
			}

			return symbols;
		}

		private SymbolInfo CreateGlobalVariable(MIGlobalVariable mi_info)
		{
			SymbolInfo symbol = new SymbolInfo();
			// The result is not checked here; a failed create shows up below as a missing
			// var_info_map entry.
			CreateVarInfo(mi_info);

			symbol.Name = mi_info.GetName();
			symbol.FullName = mi_info.GetName();
			// A name clash returns a symbol carrying only names and the conflict text, before any
			// type or value command is sent.
			if (ExistInLocals(mi_info))
			{
				symbol.Value = "Conflict with locals";
				return symbol;
			}

			if (!var_info_map.ContainsKey(mi_info.GetName()))
			{
				return null;
			}

			string mi_var_name = var_info_map[mi_info.GetName()].GetName();
			MIVarInfoTypeInfo type_info = GetVarType(mi_info);
			if (type_info == null)
			{
				return null;
			}
			
			symbol.Type = type_info.GetTypeInfo();
			symbol.RealType = symbol_manager.GetRealTypeInfo(symbol.Type);
			symbol.Children = new SymbolInfo[0];
			// Children are cached per object. A non-empty child list marks the symbol as an
			// aggregate and skips evaluation.
			if (CreateChildInfo(mi_info) == -1)
			{
				return null;
			}
			MIVarListChildrenInfo children = (MIVarListChildrenInfo) child_info_map[mi_var_name];
			if (children.GetMIVars().Length > 0)
			{
				symbol.Value = "{...}";
				symbol.HexValue = "{...}";
			}
			else
			{
				// The object is refreshed before its value is read.
				if (UpdateVar(mi_info) == -1)
				{
					return null;
				}

				string value = EvaluateVar(mi_var_name);
				// A missing or blank value drops the symbol entirely rather than returning it
				// without a value.
				if (value == null || value.Trim() == "")
				{
					return null;
				}
				
                symbol_manager.FormatValue(value, ref symbol);
            }
			return symbol;
		}

		private int CreateVarInfo(MIGlobalVariable mi_info)
		{
			// Commands are sent only on the first call for a name; later calls return 0 without
			// refreshing.
			if (!var_info_map.ContainsKey(mi_info.GetName()))
			{
				CmdPara my_para = new CmdPara();
				my_para.Add(CmdPara.PARA_TYPE.P_PARA_P_EXPRESSION, mi_info.GetName())
					.Add(CmdPara.PARA_TYPE.P_PARA_P_NAME, GetVarObjName());

				Command cmd = CmdGen.Create(CmdKind.CK_var_create, my_para);
				if (my_device.SynSend(cmd) == 0)
				{
					var_info_map.Add(mi_info.GetName(), (MIVarCreateInfo) cmd.my_mi_info);
				}
				else
				{
					return -1;
				}

				// If update or child listing fails here, the create reply stays in the map, so a
				// later call does not create a second object for the same name.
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

		private int UpdateVar(MIGlobalVariable mi_info)
		{
			if (!var_info_map.ContainsKey(mi_info.GetName()))
			{
				return -1;
			}
			else
			{
				string var_name = var_info_map[mi_info.GetName()].GetName();
				Command cmd = null;
				CmdPara my_para = new CmdPara();
				my_para.Add(CmdPara.PARA_TYPE.P_PARA_P_VAR_NAME, var_name);
				cmd = CmdGen.Create(CmdKind.CK_var_update, my_para);
				if (my_device.SynSend(cmd) != 0)
				{
					return -1;
				}
				else
				{
					MIVarUpdateInfo mi_var_info = (MIVarUpdateInfo) cmd.my_mi_info;
				}
			}

			return 0;
		}

		private int CreateChildInfo(MIGlobalVariable mi_info)
		{
			if (!var_info_map.ContainsKey(mi_info.GetName()))
			{
				return -1;
			}

			string var_name = var_info_map[mi_info.GetName()].GetName();
			if (!child_info_map.ContainsKey(var_name))
			{
				CmdPara my_para = new CmdPara();
				my_para.Add(CmdPara.PARA_TYPE.P_PARA_P_VAR_NAME, var_name);
				Command cmd = CmdGen.Create(CmdKind.CK_var_list_children, my_para);
				if (my_device.SynSend(cmd) == 0)
				{
					child_info_map[var_name] = (MIVarListChildrenInfo) cmd.my_mi_info;
				}
				else
				{
					return -1;
				}
			}
			
			return 0;
		}

		private MIVarInfoTypeInfo GetVarType(MIGlobalVariable mi_info)
		{
			if (!var_info_map.ContainsKey(mi_info.GetName()))
			{
				return null;
			}
			
			string var_name = var_info_map[mi_info.GetName()].GetName();
			if (!type_info_map.ContainsKey(var_name))
			{
				CmdPara my_para = new CmdPara();
				my_para.Add(CmdPara.PARA_TYPE.P_PARA_P_VAR_NAME, var_name);
				Command cmd = CmdGen.Create(CmdKind.CK_var_info_type, my_para);
				if (my_device.SynSend(cmd, 10000) == 0)
				{
					type_info_map[var_name] = (MIVarInfoTypeInfo) cmd.my_mi_info;
				}
				else
				{
					return null;
				}
			}
			
			return type_info_map[var_name];
		}

		private string EvaluateVar(string var_name)
		{
            Command cmd = null;
            CmdPara my_para = new CmdPara();

			cmd = CmdGen.Create(CmdKind.CK_var_evaluate_expression, my_para.Add(CmdPara.PARA_TYPE.P_PARA_P_VAR_NAME, var_name));
			MIVarEvaluateExpressionInfo mi_posi_info = null;
			if (my_device.SynSend(cmd) == 0)
			{
				mi_posi_info = (MIVarEvaluateExpressionInfo)cmd.my_mi_info;
			}

			if (mi_posi_info != null)
			{
				return mi_posi_info.GetValue();
			}

			return null;
		}

		private string GetVarObjName()
		{
			// Pre-increment means the first name is variable_1.
			return "variable_" + (++id);
		}

		private bool ExistInLocals(MIGlobalVariable global_var)
		{
			if (locals != null)
			{
				foreach (MIVariable var in locals)
				{
					// Names are compared exactly, with ordinal string equality.
					if (global_var.GetName() == var.GetName())
					{
						return true;
					}
				}
			}

			return false;
		}

		internal void Clear()
		{
			// Only locals are emptied; the cached globals, variable objects, children and types
			// survive.
			locals.Clear();
		}
    }
}
