/*
 * Defines the contract a debugger back end fulfils: setup from Metadata with a callback for
 * asynchronous messages, breakpoints, memory and register access, disassembly, line and symbol
 * lookup, and run control. Each method returns an int status, and results come back through out
 * parameters built from the shared info classes.
 */
using System;
using System.Collections.Generic;

namespace WeldeLia
{
    /// <summary>
    /// Statement steps and instruction steps each come in in, over and out variants; None is the
    /// zero value.
    /// </summary>
    public enum StepType
    {
        None,

        //单步截入
        StatementStepIn,

        //单步截过
        StatementStepOver,

        //单步跳出
        StatementStepOut,

        InstructionStepIn,

        InstructionStepOver,

        InstructionStepOut
    }

    /// <summary>
    /// Display base for variable values, passed to SetVarFormat.
    /// </summary>
    public enum VarFormat { binary, dec, hex, octal, natural };

    /// <summary>
    /// Receives back end notifications as a message number with an integer argument array.
    /// </summary>
    public delegate void OnDebugCallback(int msg, int[] parms);
    public delegate void OnMemoryCallback();

    public interface IDebugProcess
    {
        int Initialize(Metadata metadata, OnDebugCallback callback);

        int GetMessageInfo(
            int		iMessageID,
            out string	iMessageInfo
            );
        
        int SetMetadata(Metadata metadata);

        int GetStackInfo(
            out FrameInfo[]	iFrameInfo
            );

        int SetStackInfo(
            FrameInfo	iFrameInfo
            );

        int SetBreakpoint(
            BreakpointInfo	iBreakpointInfo
            );

        int RemoveBreakpoint(
            BreakpointInfo	iBreakpointInfo
            );

        /// <summary>
        /// Read results come back as a dictionary with uint keys, the same type as address, rather
        /// than one flat array.
        /// </summary>
        int ReadMemory(
            uint address,
            Int32 size,
            out Dictionary<uint,byte[]> buffer
            );

        int WriteMemory(
            uint	address,
            byte[]	buffer
            );

        int FillMemory(
            int	address,
            int	size,
            byte	value
            );


        int GetDisassemblyStream(
            int					address,
            int					size,
            out DisassemblyInfo[]	iDisassemblyInfo
            );

        /// <summary>
        /// Three overloads map an address, a file and line, or a function name to a LineInfo.
        /// </summary>
        int GetLineInfo(
            int	address, 
            out LineInfo iLineInfo);

        int GetLineInfo(
            string FileName,
            int LineNo,
            out LineInfo iLineInfo);

        //获得某个函数入口处的lineinfo
        int GetLineInfo(
            string FunctionName, 
            out LineInfo iLineInfo);

        int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo);
        int SetSymbolInfo(string SymbolName, string value, int radix);

        int GetLocalSymbols(out List<SymbolInfo> symbols);
        int GetGlobalSymbols(out List<SymbolInfo> symbols);
        int GetGlobalStaticSymbols(out List<SymbolInfo> symbols);

        int Execute();

        int CauseBreak();
        int Step(StepType type);

        // stop running
        int Terminate();
        // reset program
        int Reset();

        int GotoCursor(string file, int line);

        // 获得寄存器
        int ReadRegisters(
            int address, 
            out byte[] value
            );

        int WriteRegister(
            int address, 
            byte[] value
            );
        // 发送命令至IES2； 
        int CommandString(string command, out string result);

        // 设置变量查看显示的格式
        int SetVarFormat(VarFormat format);
    }
}
