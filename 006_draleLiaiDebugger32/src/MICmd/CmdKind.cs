namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// The kind of MI commands that sent to GDB.
    /// </summary>
    public enum CmdKind
    {
        /// <summary>
        /// Only this member has an explicit value; each later one is the previous value plus one,
        /// so inserting or reordering members changes the numbers of all that follow.
        /// </summary>
        CK_break_insert = 0,
        CK_exec_run,
        CK_stack_list_frames,
        CK_exec_step,
        CK_exec_next,
        CK_exec_finish,
        CK_exec_continue,
        CK_exec_interrupt,
        CK_data_read_memory_bytes,
        CK_data_write_memory_bytes,
        CK_var_create,
        CK_var_list_children,
        CK_var_info_type,
        CK_var_update,
        CK_var_evaluate_expression,
        CK_data_disassemble,
        CK_info_line,
        CK_break_delete,
        CK_exec_next_instruction,
        CK_exec_step_instruction,
        CK_var_assign,
        CK_target_remote,
        CK_detach,
        CK_set_async_on,
        CK_info_reg,
        CK_set_reg,
        CK_break_list,
        CK_monitor, 
        /// <summary>
        /// ptype command is used to get informations about a variable's type
        /// (whether a function, a struct etc)
        /// </summary>
        CK_ptype,
        CK_other,
        CK_target_download,
        CK_info_reg_ex,
        CK_stack_list_locals,
        CK_info_variables,
        /// <summary>
        /// New kinds go after this one so the existing numeric values stay unchanged.
        /// </summary>
        CK_var_set_g_format
    }
}
