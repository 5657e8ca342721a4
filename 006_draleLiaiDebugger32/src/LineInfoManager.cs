using System;
using System.Collections.Generic;
using WeldeLia;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// One source line as GDB's "info line" gives it: the code of LineNo in FileName runs from
    /// StartAddress up to, not including, EndAddress.
    /// </summary>
    internal class Line
    {
        public int StartAddress;
        public int EndAddress;
        public string FileName = "";
        public int LineNo;
        public string FunctionName = "";
    }

    /// <summary>
    /// Source lines, disassembly and breakpoints over the MI commands info line, -break-insert,
    /// -break-delete and -data-disassemble. Breakpoints are kept by address: a file:line
    /// breakpoint is set at the first address of the line. Addresses below 0x20000000 (flash) take
    /// hardware breakpoints, at most MaxHWBPNumber of them; RAM addresses take software ones.
    /// </summary>
    internal class LineInfoManager
    {
        /// <summary>
        /// Hardware breakpoints the core offers to the user; DeviceController sets it from the
        /// MaxPoint metadata (MaxPoint - 1).
        /// </summary>
        public static int MaxHWBPNumber = 4;

        private const uint RamStart = 0x20000000;

        private readonly DeviceController my_device;
        private readonly object signal = new object();

        // Line answers by query ("f:file:line", "a:address", "n:function"); cleared on every stop.
        private readonly Dictionary<string, Line> line_cache = new Dictionary<string, Line>();

        // GDB breakpoint number by address, and the address each file:line breakpoint was set at.
        private readonly Dictionary<int, int> bp_numbers = new Dictionary<int, int>();
        private readonly Dictionary<string, int> bp_lines = new Dictionary<string, int>();

        public LineInfoManager(DeviceController device)
        {
            my_device = device;
        }

        public void ClearBuffer()
        {
            lock (signal)
            {
                line_cache.Clear();
            }
        }

        /// <summary>
        /// Hardware breakpoints now set.
        /// </summary>
        public int GetBreakpointNum()
        {
            lock (signal)
            {
                int n = 0;
                foreach (int address in bp_numbers.Keys)
                {
                    if ((uint)address < RamStart)
                        n++;
                }
                return n;
            }
        }

        #region Line information

        public Line GetLineInfo(string file, int line)
        {
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_FileName, file).Add(CmdPara.K_LineNum, line);
            return QueryLine("f:" + file + ":" + line, para);
        }

        public Line GetLineInfo(int address)
        {
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_LineInfoAddress, address);
            return QueryLine("a:" + address, para);
        }

        public Line GetLineInfo(string function)
        {
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_LineInfoFunction, function);
            return QueryLine("n:" + function, para);
        }

        /// <summary>
        /// Sends "info line" and reads the answer; null when GDB knows no line there.
        /// </summary>
        private Line QueryLine(string key, CmdPara para)
        {
            lock (signal)
            {
                if (line_cache.ContainsKey(key))
                    return line_cache[key];
            }

            Command cmd = CmdGen.Create(CmdKind.CK_info_line, para);
            Line line = null;
            if (my_device.SynSend(cmd, 10 * 1000) == 0 && cmd.my_mi_info is MIInfoLine)
            {
                line = ((MIInfoLine)cmd.my_mi_info).GetLineInfo();
                if (line != null)
                {
                    line.FileName = line.FileName.Replace("\\\\", "\\");
                    line.FunctionName = FunctionOf(cmd.my_mi_output);
                }
            }

            lock (signal)
            {
                line_cache[key] = line;
            }
            return line;
        }

        /// <summary>
        /// The function name GDB prints after the start address, as in
        /// "starts at address 0x80000c4 &lt;main+4&gt; and ends at ...".
        /// </summary>
        private static string FunctionOf(MIOutput output)
        {
            if (output == null || output.GetMIOOBRecords() == null)
                return "";
            foreach (MIOOBRecord record in output.GetMIOOBRecords())
            {
                string text = record.toString();
                int pos = text.IndexOf("starts at address ");
                if (pos == -1)
                    continue;
                int open = text.IndexOf('<', pos);
                int close = open == -1 ? -1 : text.IndexOf('>', open);
                if (open == -1 || close == -1)
                    return "";
                string name = text.Substring(open + 1, close - open - 1);
                int plus = name.IndexOf('+');
                return plus == -1 ? name : name.Substring(0, plus);
            }
            return "";
        }

        #endregion

        #region Disassembly

        /// <summary>
        /// Disassembles size instructions from address, each with its source line where GDB knows
        /// one. Null when GDB cannot read the code there.
        /// </summary>
        public DisassemblyInfo[] GetDisassemblyStream(int address, int size)
        {
            if (size <= 0)
                return new DisassemblyInfo[0];

            // Thumb instructions take 2 or 4 bytes; ask for enough bytes for size long ones, plus
            // one more, because the parser drops the last instruction of a list.
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_DasmStart, address);
            para.Add(CmdPara.K_DasmEnd, address + size * 4 + 4);
            Command cmd = CmdGen.Create(CmdKind.CK_data_disassemble, para);
            if (my_device.SynSend(cmd, 10 * 1000) != 0)
                return null;

            MIAsm[] asms = ((MIDataDisassembleInfo)cmd.my_mi_info).GetMIAsms();
            List<DisassemblyInfo> result = new List<DisassemblyInfo>();
            Line line = null;
            foreach (MIAsm asm in asms)
            {
                if (result.Count >= size)
                    break;
                int addr = (int)asm.GetAddress();
                if (line == null || (uint)addr < (uint)line.StartAddress || (uint)addr >= (uint)line.EndAddress)
                    line = GetLineInfo(addr);

                DisassemblyInfo info = new DisassemblyInfo();
                info.Address = addr;
                info.AddressOffset = (int)asm.GetOffset();
                info.OpcodeByte = asm.GetRawCodes() == null ? new byte[0] : asm.GetRawCodes().ToArray();
                info.Opcode = asm.getOpcode();
                info.Operands = asm.getArgs();
                // The operands with their targets named (gdb writes "0x8c <add>"), as 012 gives them.
                info.Symbol = info.Operands;
                if (line != null && (uint)addr >= (uint)line.StartAddress && (uint)addr < (uint)line.EndAddress)
                {
                    info.FileName = line.FileName;
                    info.LineNo = line.LineNo;
                    info.ByteOffset = addr - line.StartAddress;
                    info.HasSource = true;
                }
                else
                {
                    info.FileName = "";
                    info.LineNo = 0;
                    info.HasSource = false;
                }
                result.Add(info);
            }
            return result.ToArray();
        }

        #endregion

        #region Breakpoints

        public int SetBreakpoint(string file, int line)
        {
            Line info = GetLineInfo(file, line);
            if (info == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, file + ":" + line);
                return (int)ErrorType.S_InvalidLineNum;
            }
            int ret = SetBreakpoint(info.StartAddress, file + ":" + line);
            if (ret == 0)
            {
                lock (signal)
                {
                    bp_lines[file + ":" + line] = info.StartAddress;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sets a breakpoint at address; name only labels it in the log. Setting one where one
        /// already stands succeeds without a second.
        /// </summary>
        public int SetBreakpoint(int address, string name)
        {
            lock (signal)
            {
                if (bp_numbers.ContainsKey(address))
                    return 0;
            }
            if ((uint)address < RamStart && GetBreakpointNum() >= MaxHWBPNumber)
            {
                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, name);
                return (int)ErrorType.S_BreakpointOverflow;
            }

            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_BreakInsertLoc, "*0x" + Convert.ToString(address, 16));
            Command cmd = CmdGen.Create(CmdKind.CK_break_insert, para);
            if (my_device.SynSend(cmd, 10 * 1000) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_SetBreakpointFail, name);
                return (int)ErrorType.S_SetBreakpointFail;
            }
            MIBreakpoint[] bps = ((MIBreakInsertInfo)cmd.my_mi_info).GetMIBreakpoints();
            if (bps == null || bps.Length == 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_SetBreakpointFail, name);
                return (int)ErrorType.S_SetBreakpointFail;
            }
            lock (signal)
            {
                bp_numbers[address] = bps[0].GetNumber();
            }
            Logger.DebugMessage("SetBreakpoint", name + " 0x" + Convert.ToString(address, 16) + " #" + bps[0].GetNumber());
            return 0;
        }

        public int RemoveBreakpoint(string file, int line)
        {
            int address;
            string key = file + ":" + line;
            lock (signal)
            {
                if (!bp_lines.TryGetValue(key, out address))
                    address = -1;
                bp_lines.Remove(key);
            }
            if (address == -1)
            {
                Line info = GetLineInfo(file, line);
                if (info == null)
                    return 0;
                address = info.StartAddress;
            }
            return RemoveBreakpoint(address);
        }

        /// <summary>
        /// Removing where no breakpoint stands succeeds.
        /// </summary>
        public int RemoveBreakpoint(int address)
        {
            int number;
            lock (signal)
            {
                if (!bp_numbers.TryGetValue(address, out number))
                    return 0;
            }
            CmdPara para = new CmdPara();
            para.Add(CmdPara.K_BreakNumber, number);
            if (my_device.SynSend(CmdGen.Create(CmdKind.CK_break_delete, para), 10 * 1000) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_DelBreakpointFail, "#" + number);
                return (int)ErrorType.S_DelBreakpointFail;
            }
            lock (signal)
            {
                bp_numbers.Remove(address);
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, int> item in bp_lines)
                {
                    if (item.Value == address)
                        stale.Add(item.Key);
                }
                foreach (string key in stale)
                    bp_lines.Remove(key);
            }
            return 0;
        }

        #endregion
    }
}
