/*
 * Maps a CmdKind value to the Command subclass that formats that command, and hands it the
 * caller's parameter set. Callers then call Generate to get the text line to send. Once the reply
 * arrives they call Check with the parsed output, and the same Command object carries both steps.
 * Each named CmdKind member has its own case here, so null comes back only for a value outside the
 * enumeration.
 */
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// Stateless factory; both entry points are static.
    /// </summary>
    public class CmdGen
    {
        /// <summary>
        /// For commands that take no parameters; they get an empty parameter set.
        /// </summary>
        public static Command Create(CmdKind ck)
        {
            // A command that needs a key from this empty set throws when Generate runs, not here;
            // for example, BreakDelete fails on the missing breakpoint number.
            return Create(ck, new CmdPara());
        }

        /// <summary>
        /// The new command stores the parameter set by reference, so entries added to it afterwards
        /// still reach the parameterless Generate call.
        /// </summary>
        public static Command Create(CmdKind ck, CmdPara cmd_para)
        {
            // Each case only constructs the command; no parameter is checked until Generate runs.
            switch (ck)
            {
                case CmdKind.CK_break_insert:
                    return new BreakInsert(cmd_para);
                case CmdKind.CK_exec_run:
                    return new ExecRun(cmd_para);
                case CmdKind.CK_stack_list_frames:
                    return new StackListFrames(cmd_para);
                case CmdKind.CK_exec_step:
                    return new ExecStep(cmd_para);
                case CmdKind.CK_exec_next:
                    return new ExecNext(cmd_para);
                case CmdKind.CK_exec_finish:
                    return new ExecFinish(cmd_para);
                case CmdKind.CK_exec_continue:
                    return new ExecContinue(cmd_para);
                case CmdKind.CK_exec_interrupt:
                    return new ExecInterrupt(cmd_para);
                case CmdKind.CK_data_read_memory_bytes:
                    return new DataReadMemoryBytes(cmd_para);
                case CmdKind.CK_data_write_memory_bytes:
                    return new DataWriteMemoryBytes(cmd_para);
                case CmdKind.CK_var_create:
                    return new VarCreate(cmd_para);
                case CmdKind.CK_var_list_children:
                    return new VarListChildren(cmd_para);
                case CmdKind.CK_var_info_type:
                    return new VarInfoType(cmd_para);
                case CmdKind.CK_var_update:
                    return new VarUpdate(cmd_para);
                case CmdKind.CK_var_evaluate_expression:
                    return new VarEvaluateExpresssion(cmd_para);
                case CmdKind.CK_data_disassemble:
                    return new DataDisassemble(cmd_para);
                case CmdKind.CK_info_line:
                    return new InfoLine(cmd_para);
                case CmdKind.CK_break_delete:
                    return new BreakDelete(cmd_para);
                case CmdKind.CK_exec_next_instruction:
                    return new ExecNextInstruction(cmd_para);
                case CmdKind.CK_exec_step_instruction:
                    return new ExecStepInstruction(cmd_para);
                case CmdKind.CK_var_assign:
                    return new VarAssign(cmd_para);
                case CmdKind.CK_target_remote:
                    return new TargetRemote(cmd_para);
                case CmdKind.CK_detach:
                    return new Detach(cmd_para);
                case CmdKind.CK_set_async_on:
                    return new SetAsyncOn(cmd_para);
                case CmdKind.CK_info_reg:
                    return new InfoReg(cmd_para);
                case CmdKind.CK_set_reg:
                    return new SetReg(cmd_para);
                case CmdKind.CK_break_list:
                    return new BreakList(cmd_para);
                case CmdKind.CK_monitor:
                    return new Monitor(cmd_para);
                case CmdKind.CK_ptype:
                    return new Ptype(cmd_para);
                case CmdKind.CK_other:
                    return new Other(cmd_para);
                case CmdKind.CK_target_download:
                    return new TargetDownload(cmd_para);
                case CmdKind.CK_info_reg_ex:
                    return new InfoRegEx(cmd_para);
                case CmdKind.CK_stack_list_locals:
                    // CK_stack_list_locals is served by StackListVariables, whose name differs
                    // from the kind.
                    return new StackListVariables(cmd_para);
                case CmdKind.CK_info_variables:
                    return new InfoVariables(cmd_para);
                case CmdKind.CK_var_set_g_format:
                    return new VarSetGFormat(cmd_para);
                case CmdKind.CK_reset:
                    return new Reset(cmd_para);
                // Reached only for a cast such as (CmdKind)99, since every declared member has a
                // case above; callers must check for null.
                default:
                    return null;
            }
        }
    }
}
