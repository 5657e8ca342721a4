/*
 * Declares the command kinds, a reply-callback signature and the abstract base that every command
 * class derives from. Generate turns parameters into a command line, and Check records and judges
 * the reply.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    //命令种类
    public enum CmdKind
    {
        /// <summary>
        /// Numbered from 0 in declaration order; CmdGen.Create switches on these values.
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
        CK_ptype,
        CK_other,
        CK_target_download,
        CK_info_reg_ex,
        CK_stack_list_locals,
        CK_info_variables,
        CK_var_set_g_format,
        CK_reset
    };

    //命令的回调函数
    public delegate bool ProcResult(MIOutput output);

    //命令的基类
    public abstract class Command
    {
        public abstract string Generate();
        public abstract string Generate(CmdPara cmd_para);
        /// <summary>
        /// Implementations store the output and a parsed MIInfo in the public fields below before
        /// returning the verdict.
        /// </summary>
        public abstract bool Check(MIOutput output);

        protected CmdPara my_cmd_para = null;
        /// <summary>
        /// Null until Check runs, then overwritten by each later Check call.
        /// </summary>
        public MIOutput my_mi_output = null;
        public MIInfo my_mi_info = null;
    }
}
