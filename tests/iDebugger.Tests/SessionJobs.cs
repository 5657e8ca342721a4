/*
 * Exercises the debugger's device and debug interfaces end to end, with one xUnit fact per
 * scenario. Each fact builds a Session, which supplies the device and debug interfaces, the Target
 * files, the metadata and a queue of progress tuples. Most facts call Start first, which brings
 * the chip to a downloaded state stopped at PC 0, as several facts check. Breakpoints are built
 * through Line and progress reports are filtered through Values. Because
 * DebugProcessControl.Instance is static, all facts sit in one class, so xUnit runs them one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using draleLia.iDebugger;
using WeldeLia;
using Xunit;

namespace iDebugger.Tests
{
    /// <summary>
    /// iDebugger's jobs through IDeviceProcess and IDebugProcess against the probe stand-in.
    /// One class: DebugProcessControl.Instance and the per-type Comm objects are static.
    /// </summary>
    public class SessionJobs
    {
        /// <summary>
        /// Builds a source-line breakpoint for the session's main.c with address 0, so the debugger
        /// must find the PC from the line; a line with no code, such as 99, is refused with
        /// S_NoMatchedPC.
        /// </summary>
        static BreakpointInfo Line(Session s, int line)
        {
            return new BreakpointInfo(BreakpointInfo.BreakpointType.CodeFileLine, 0, s.Target.Source, line, null);
        }

        /// <summary>
        /// Picks the values queued under one progress title, in queue order, so Last gives that
        /// job's final report; an unknown title yields an empty sequence, and Last would then
        /// throw.
        /// </summary>
        static IEnumerable<int> Values(Session s, string title)
        {
            return s.Progress.Where(p => p.Item1 == title).Select(p => p.Item2);
        }

        [Fact]
        public void The_probe_is_found_opened_and_closed()
        {
            using (Session s = new Session())
            {
                DeviceInfo[] devices;
                Assert.Equal(Debug_Constant.S_OK, s.Device.GetDeviceInfo(s.Metadata, out devices));
                // Single throws unless exactly one listed device carries the probe's name.
                DeviceInfo probe = devices.Single(d => d.Name == s.Probe.Name);
                Assert.Equal(-1, probe.Type);

                // Not an ES-Link by name, so each device type's handshake is tried: the HR10M's answers.
                Assert.Equal(Debug_Constant.S_OK, s.Device.Open(probe));
                Assert.Equal(Debug_Constant.D_HR10M, DebugProcessControl.Instance.DeviceType);
                Assert.Equal(Debug_Constant.S_OK, s.Device.Close());
            }
        }

        [Fact]
        public void With_no_probe_GetDeviceInfo_reports_no_device()
        {
            // Clearing Probe.DevicesVariable for this process leaves nothing to list, so the
            // device array comes back null, not empty, with S_NoValidDevice.
            Environment.SetEnvironmentVariable(Probe.DevicesVariable, null);
            DebugProcessControl control = new DebugProcessControl();
            // The logger is set through the static Instance, not through the local control.
            DebugProcessControl.Instance.Logger = new TestLog();
            Metadata md = new Metadata();
            md.SetMetadata("ChipName", "HR7P169");

            DeviceInfo[] devices;
            Assert.Equal(Debug_Constant.S_NoValidDevice, control.GetDeviceInfo(md, out devices));
            Assert.Null(devices);
            string message;
            // The lookup maps the status code to its ES_ text constant.
            control.GetDeviceMessageInfo(Debug_Constant.S_NoValidDevice, out message);
            Assert.Equal(Debug_Constant.ES_NoValidDevice, message);
            // Close is called directly because this fact has no Session to dispose.
            control.Close();
        }

        [Fact]
        public void Initialize_downloads_the_timing_once_and_selects_the_chip()
        {
            using (Session s = new Session())
            {
                s.Open();
                Assert.Equal(Debug_Constant.S_OK, s.Device.Initialize(s.Metadata));
                // After the first Initialize, the timing job's last reported value is 100.
                Assert.Equal(100, Values(s, "时序下载").Last());

                // The probe now holds the chip info, so a second Initialize downloads nothing.
                while (s.Progress.TryDequeue(out _)) { }
                // The queue was drained first, so any entry found now would have come from this
                // second call.
                Assert.Equal(Debug_Constant.S_OK, s.Device.Initialize(s.Metadata));
                Assert.Empty(s.Progress);
            }
        }

        [Fact]
        public void A_missing_firmware_file_fails_Initialize()
        {
            // The firmware path names no file, so Initialize returns S_InvalidFileName even though
            // Open succeeded.
            using (Session s = new Session(change: md => md.SetMetadata("FirmwareFile", "/no/such/update.hex")))
            {
                s.Open();
                Assert.Equal(Debug_Constant.S_InvalidFileName, s.Device.Initialize(s.Metadata));
            }
        }

        [Fact]
        public void A_session_downloads_config_word_hex_and_EEPROM_and_verifies_the_ROM()
        {
            using (Session s = new Session().Start())
            {
                // Each download job must reach 100 under its own title.
                Assert.Equal(100, Values(s, "用户程序下载").Last());
                Assert.Equal(100, Values(s, "EEPRom数据下载").Last());
                // The read-back compares the probe's whole ROM with the hex file.
                Assert.Equal(100, Values(s, "读出校验").Last());
                // No job may report -1 anywhere in the queue.
                Assert.DoesNotContain(-1, s.Progress.Select(p => p.Item2));
                // After the downloads, the chip sits at PC 0.
                Assert.Equal(0, s.Pc());
                // Published for 004 and 011 through 019.
                Assert.Equal(2, DebugTarget.file_Version);
                // Terminate's result is compared with iConstants.S_OK, not Debug_Constant.
                Assert.Equal(iConstants.S_OK, s.Debug.Terminate());
            }
        }

        [Fact]
        public void Without_a_progress_callback_the_downloads_show_progress_dialogs()
        {
            // Removing the ProgressCallback key leaves the downloads without a callback to queue
            // progress on.
            using (Session s = new Session(change: md => md.metadata.Remove("ProgressCallback")))
            {
                // Timing, hex, EEPROM and read-back each show a ProgressForm that closes itself.
                s.Start();
                // Nothing reaches the queue when no callback is set.
                Assert.Empty(s.Progress);
                Assert.Equal(0, s.Pc());
            }
        }

        [Fact]
        public void A_chip_whose_debug_bit_is_set_cannot_be_debugged()
        {
            // FFFF3FFF puts 0x3FFF in config word 1; 0x3FFF & 0x0008 is 8, so the bit named by
            // DebugBit 1;3 is set.
            using (Session s = new Session(change: md => md.SetMetadata("ConfigWord", "FFFF3FFF")))
            {
                s.Open();
                Assert.Equal(Debug_Constant.S_OK, s.Device.Initialize(s.Metadata));
                // Device Initialize still succeeds; only debug Initialize checks the bit and
                // returns S_DebugDisabled.
                Assert.Equal(Debug_Constant.S_DebugDisabled, s.Debug.Initialize(s.Metadata, s.OnDebug));
            }
        }

        [Fact]
        public void A_bad_debug_file_is_refused()
        {
            using (Session s = new Session())
            {
                // Overwriting the IDB with 32 zero bytes leaves the device side untouched but
                // gives the debug side nothing it can parse.
                System.IO.File.WriteAllBytes(s.Target.IdbFile, new byte[32]);
                s.Open();
                Assert.Equal(Debug_Constant.S_OK, s.Device.Initialize(s.Metadata));
                Assert.Equal(Debug_Constant.S_FileFormatError, s.Debug.Initialize(s.Metadata, s.OnDebug));
            }
        }

        [Fact]
        public void Run_stops_at_a_source_breakpoint()
        {
            using (Session s = new Session().Start())
            {
                Assert.Equal(Target.Line13, s.RunTo(13));
                LineInfo line;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo(s.Pc(), out line));
                Assert.Equal(13, line.LineNo);
                Assert.Equal("main", line.FunctionName);
                Assert.Equal(s.Target.Source, line.FileName);
            }
        }

        [Fact]
        public void Break_stops_a_running_chip()
        {
            using (Session s = new Session().Start())
            {
                // Execute returns at once while the chip keeps running.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Execute());
                Thread.Sleep(100);
                Dictionary<uint, byte[]> buffer;
                // While the chip runs, both a memory read and a second Execute are refused with
                // S_RunStateError.
                Assert.Equal(Debug_Constant.S_RunStateError, s.Debug.ReadMemory(0x20, 2, out buffer));
                Assert.Equal(Debug_Constant.S_RunStateError, s.Debug.Execute());

                Assert.Equal(Debug_Constant.S_OK, s.Debug.CauseBreak());
                // Only the ROM's word range, 0 to 0x3F, is checked for the stop PC.
                int pc = s.WaitStop();
                Assert.InRange(pc, 0, Target.RomSize / 2 - 1);
                // Once stopped, the same read succeeds.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.ReadMemory(0x20, 2, out buffer));
            }
        }

        [Fact]
        public void Steps_in_C_and_in_assembly()
        {
            using (Session s = new Session().Start())
            {
                s.RunTo(13);
                // A C step runs to the first PC outside the line's range.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.StatementStepIn));
                Assert.Equal(Target.Line14, s.WaitStop());
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.StatementStepOver));
                Assert.Equal(Target.Line15, s.WaitStop());
                // Assembly steps move one instruction.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.InstructionStepIn));
                // 0x24 becomes 0x25, then 0x26 after the step over below.
                Assert.Equal(Target.Line15 + 1, s.WaitStop());
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.InstructionStepOver));
                Assert.Equal(Target.Line15 + 2, s.WaitStop());
                // Step out, at statement or instruction level (the stand-in's call stack is empty).
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.StatementStepOut));
                // Each step out here moves the PC by one word: to 0x27, then 0x28.
                Assert.Equal(Target.Line15 + 3, s.WaitStop());
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.InstructionStepOut));
                Assert.Equal(Target.Line15 + 4, s.WaitStop());
                // StepType.None names no step, so Step fails.
                Assert.Equal(Debug_Constant.S_Fail, s.Debug.Step(StepType.None));
            }
        }

        [Fact]
        public void Breakpoints_set_while_running_stop_the_chip_there()
        {
            using (Session s = new Session().Start())
            {
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Execute());
                Thread.Sleep(50);
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetBreakpoint(Line(s, 12)));
                Assert.Equal(Target.Line12, s.WaitStop());
            }
        }

        [Fact]
        public void The_breakpoint_pool_matches_lines_and_is_bounded()
        {
            using (Session s = new Session().Start())
            {
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetBreakpoint(Line(s, 10)));
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetBreakpoint(Line(s, 10)));
                Assert.Equal(Debug_Constant.S_NoMatchedPC, s.Debug.SetBreakpoint(Line(s, 99)));
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetBreakpoint(Line(s, 11)));
                // An address breakpoint at 0x30 needs no file name or line number.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetBreakpoint(
                    new BreakpointInfo(BreakpointInfo.BreakpointType.CodeAddress, Target.AddAddress, "", 0, null)));
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetBreakpoint(Line(s, 14)));
                // BreakpointCount is 4.
                Assert.Equal(Debug_Constant.S_BreakpointPoolFull, s.Debug.SetBreakpoint(Line(s, 15)));

                Assert.Equal(Debug_Constant.S_OK, s.Debug.RemoveBreakpoint(Line(s, 10)));
                Assert.Equal(Debug_Constant.S_BreakpointUnmatched, s.Debug.RemoveBreakpoint(Line(s, 10)));

                // The first still set is line 11 (the CALL).
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Execute());
                Assert.Equal(Target.Line11, s.WaitStop());
                // Each Execute resumes from the last stop; the stops come in the order 0x12, 0x1C,
                // 0x30.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Execute());
                Assert.Equal(Target.Line14, s.WaitStop());
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Execute());
                Assert.Equal(Target.AddAddress, s.WaitStop());

                Assert.Equal(Debug_Constant.S_OK, s.Debug.GotoCursor(s.Target.Source, 12));
                Assert.Equal(Debug_Constant.S_Fail, s.Debug.GotoCursor(s.Target.Source, 99));
            }
        }

        [Fact]
        public void Memory_and_registers_are_read_and_written()
        {
            // Set by the memory callback, which WriteMemory is expected to call.
            bool refreshed = false;
            // The cast gives the lambda the OnMemoryCallback delegate type before it is stored in
            // the metadata.
            using (Session s = new Session(change: md => md.SetMetadata("MemoryCallback", (OnMemoryCallback)(() => refreshed = true))).Start())
            {
                // The two bytes at 0x20 are g_counter, little-endian 0x1234.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.WriteMemory(Target.GCounter, new byte[] { 0x34, 0x12 }));
                Assert.True(refreshed);
                Assert.Equal(new byte[] { 0x34, 0x12 }, s.Read(Target.GCounter, 2));

                // Writes 0x41 into all 4 bytes of g_buf at 0x28.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.FillMemory(Target.GBuf, 4, 0x41));
                Assert.Equal(new byte[] { 0x41, 0x41, 0x41, 0x41 }, s.Read(Target.GBuf, 4));

                // Reads go out in 1 KiB pieces and come back as one block.
                byte[] big = s.Read(0x100, 0x500);
                // The 0x500 bytes are split into 0x400 and 0x100 but returned whole.
                Assert.Equal(0x500, big.Length);

                byte[] value;
                // The A register is expected back as 4 bytes.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.ReadRegisters(Debug_Constant.D_AReg, out value));
                Assert.Equal(4, value.Length);
                Assert.Equal(Debug_Constant.S_OK, s.Debug.ReadRegisters(Debug_Constant.D_LastPC, out value));
                Assert.Equal(Debug_Constant.S_OK, s.Debug.ReadRegisters(Debug_Constant.D_StopWatch, out value));
                // Registers can be read but not written.
                Assert.Equal(Debug_Constant.S_NotImplement, s.Debug.WriteRegister(Debug_Constant.D_AReg, new byte[] { 1 }));
            }
        }

        [Fact]
        public void WriteMemory_without_a_memory_callback_succeeds()
        {
            using (Session s = new Session().Start())
            {
                // The callback is optional: a write without one still succeeds and reads back.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.WriteMemory(Target.GCounter, new byte[] { 1, 0 }));
                Assert.Equal(new byte[] { 1, 0 }, s.Read(Target.GCounter, 2));
            }
        }

        [Fact]
        public void Symbols_are_evaluated_on_live_memory()
        {
            using (Session s = new Session().Start())
            {
                s.RunTo(12);
                s.Debug.WriteMemory(Target.GCounter, new byte[] { 0x34, 0x12 });
                // g_point is {char x; int y}: 0xFF goes to x, and 0x10, 0x00 to y.
                s.Debug.WriteMemory(Target.GPoint, new byte[] { 0xFF, 0x10, 0x00 });
                s.Debug.WriteMemory(Target.GBuf, new byte[] { 1, 2, 3, 4 });
                // msg holds 0x0038, a ROM address.
                s.Debug.WriteMemory(Target.Msg, new byte[] { 0x38, 0x00 });
                // 0x08 sets bit 3 of 0x2E, the bit g_bit names.
                s.Debug.WriteMemory(Target.GBitByte, new byte[] { 0x08 });
                s.Debug.WriteMemory(Target.LocalI, new byte[] { 7 });

                SymbolInfo counter = s.Symbol("g_counter");
                // 0x34, 0x12 read little-endian is 0x1234, which is 4660.
                Assert.Equal("4660", counter.Value);
                Assert.Equal("0x1234", counter.HexValue);
                // Type shows the type name and the symbol's RAM address.
                Assert.Equal("int(@0x0020)", counter.Type);

                SymbolInfo point = s.Symbol("g_point");
                // A struct shows {...}, with one child per member in member order.
                Assert.Equal("{...}", point.Value);
                Assert.Equal(new[] { "x", "y" }, point.Children.Select(c => c.Name));
                // x is a signed char, so 0xFF reads as -1; y reads 0x0010, which is 16.
                Assert.Equal("-1", s.Symbol("g_point.x").Value);
                Assert.Equal("16", s.Symbol("g_point.y").Value);

                Assert.Equal(4, s.Symbol("g_buf").Children.Length);
                // Index syntax and dotted syntax reach the same element, the third byte written,
                // 3.
                Assert.Equal("3", s.Symbol("g_buf[2]").Value);
                Assert.Equal("3", s.Symbol("g_buf.2").Value);

                // A const pointer reads the ROM: 0x38 holds RETIA 'H'.
                Assert.Equal("72", s.Symbol("msg.*").Value);
                // Bit 3 of 0x08 is set, so g_bit reads 1.
                Assert.Equal("1", s.Symbol("g_bit").Value);
                Assert.Equal("7", s.Symbol("i").Value);
                // Nothing was written at TMP0's address, 0x31, in this fact.
                Assert.Equal("0", s.Symbol("TMP0").Value);

                SymbolInfo none;
                // An unknown name returns S_InvalidSymbol and a null SymbolInfo.
                Assert.Equal(Debug_Constant.S_InvalidSymbol, s.Debug.GetSymbolInfo("nothing", out none));
                Assert.Null(none);

                // -2 in base 10, stored as a 2-byte int, is 0xFFFE, written low byte first as FE
                // FF.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetSymbolInfo("g_counter", "-2", 10));
                Assert.Equal(new byte[] { 0xFE, 0xFF }, s.Read(Target.GCounter, 2));
                // 0x0102, parsed in base 16, lands at y's address, 0x24 + 1, as 02 01.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetSymbolInfo("g_point.y", "0x0102", 16));
                Assert.Equal(new byte[] { 0x02, 0x01 }, s.Read(Target.GPoint + 1, 2));
                // 99999 does not fit in g_counter's 2 bytes.
                Assert.Equal(Debug_Constant.S_InvalidValue, s.Debug.SetSymbolInfo("g_counter", "99999", 10));
                // msg's target is in ROM, and writing it returns S_MotifyNotSupport.
                Assert.Equal(Debug_Constant.S_MotifyNotSupport, s.Debug.SetSymbolInfo("msg.*", "1", 10));

                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetVarFormat(VarFormat.hex));
                // In hex format, g_counter's -2 shows as 0xFFFE.
                Assert.Equal("0xFFFE", s.Symbol("g_counter").Value);
                s.Debug.SetVarFormat(VarFormat.natural);

                List<SymbolInfo> symbols;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLocalSymbols(out symbols));
                // Locals come from main's bucket; the IDB name main$i_1 is shown as i.
                Assert.Equal(new[] { "i" }, symbols.Select(x => x.Name));
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetGlobalSymbols(out symbols));
                // Globals follow the order of the module bucket's symbol list; g_flags sits in the
                // file bucket and comes back as the only global static.
                Assert.Equal(new[] { "g_counter", "g_point", "g_buf", "msg", "g_bit" }, symbols.Select(x => x.Name));
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetGlobalStaticSymbols(out symbols));
                Assert.Equal(new[] { "g_flags" }, symbols.Select(x => x.Name));
            }
        }

        [Fact]
        public void Line_info_by_address_by_file_and_line_and_by_function()
        {
            using (Session s = new Session().Start())
            {
                LineInfo line;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo(Target.Line12 + 1, out line));
                Assert.Equal(12, line.LineNo);
                Assert.Equal(Target.Line12, line.StartAddress);
                Assert.Equal("main", line.FunctionName);

                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo(s.Target.Source, 14, out line));
                Assert.Equal(Target.Line14, line.StartAddress);
                Assert.Equal("main", line.FunctionName);

                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo("add", out line));
                Assert.Equal(4, line.LineNo);
                Assert.Equal(Target.AddAddress, line.StartAddress);

                // Start-up code shows as main's first line.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo(0x05, out line));
                Assert.Equal(9, line.LineNo);
                Assert.Equal("_STARTUP", line.FunctionName);

                // An unknown function name gives a status other than S_OK.
                Assert.NotEqual(Debug_Constant.S_OK, s.Debug.GetLineInfo("nothing", out line));
            }
        }

        [Fact]
        public void The_stack_shows_the_current_frame()
        {
            using (Session s = new Session().Start())
            {
                s.RunTo(13);
                FrameInfo[] frames;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetStackInfo(out frames));
                // Only one frame is expected at this stop.
                FrameInfo frame = Assert.Single(frames);
                // The frame name is index 0, then the function, then its PC 0x18 as eight hex
                // digits.
                Assert.Equal(" 0 : main(@0x00000018)", frame.Name);
                Assert.Equal(13, frame.LineNo);
                Assert.Equal(s.Target.Source, frame.FileName);
                Assert.Equal("EVMERIA", frame.Language);
                // SetStackInfo accepts the frame just read.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.SetStackInfo(frame));
            }
        }

        [Fact]
        public void The_program_is_disassembled_with_the_instruction_template()
        {
            using (Session s = new Session().Start())
            {
                DisassemblyInfo[] code;
                // Four words from 0x10: 0x1005, 0x2020, 0x4030 and 0x0000.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetDisassemblyStream(Target.MainAddress, 4, out code));
                Assert.Equal(new[] { "MOVI", "MOVA", "CALL", "NOP" }, code.Select(c => c.Opcode));
                // 0x1005 & 0xFF00 matches MOVI's 0x1000; its operand, bits 8 to 16 from the left,
                // is 0x05.
                Assert.Equal("0x5", code[0].Operands);
                // Opcode bytes come in ROM order, low byte first.
                Assert.Equal(new byte[] { 0x05, 0x10 }, code[0].OpcodeByte);
                Assert.Equal(10, code[0].LineNo);
                Assert.Equal(s.Target.Source, code[0].FileName);
                Assert.True(code[0].HasSource);
                // ByteOffset grows by 2 for each one-word instruction.
                Assert.Equal(0, code[0].ByteOffset);
                Assert.Equal(2, code[1].ByteOffset);
                // 0x4030 matches CALL under the 0xF000 mask; its 12-bit operand, 0x030, is add's
                // address, so Symbol is add.
                Assert.Equal("0x30", code[2].Operands);
                Assert.Equal("add", code[2].Symbol);

                // A two-word instruction, then a word no template matches.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetDisassemblyStream(Target.Line13, 2, out code));
                // 0x6000 matches LJMP under the full mask; its operand is bits 16 to 32, the next
                // word, 0x001C.
                Assert.Equal("LJMP", code[0].Opcode);
                Assert.Equal(4, code[0].OpcodeByte.Length);
                Assert.Equal("0x1C", code[0].Operands);
                // The next instruction starts after both words, at 0x1A.
                Assert.Equal(Target.Line13 + 2, code[1].Address);
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetDisassemblyStream(0x3B, 1, out code));
                // 0xFFFF at 0x3B matches no mask and opcode pair, so it is shown as a data word,
                // DW.
                Assert.Equal("DW", code[0].Opcode);

                // 0x80 is past the last word, 0x3F, so the request fails.
                Assert.NotEqual(Debug_Constant.S_OK, s.Debug.GetDisassemblyStream(Target.RomSize, 1, out code));
            }
        }

        [Fact]
        public void A_template_with_empty_lines_disassembles_the_same()
        {
            using (Session s = new Session())
            {
                // Doubling every newline puts an empty line after each template line; the file is
                // changed before Start, and the same four opcodes must still come out.
                System.IO.File.WriteAllText(s.Target.Template, System.IO.File.ReadAllText(s.Target.Template).Replace("\n", "\n\n"));
                s.Start();
                DisassemblyInfo[] code;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetDisassemblyStream(Target.MainAddress, 4, out code));
                Assert.Equal(new[] { "MOVI", "MOVA", "CALL", "NOP" }, code.Select(c => c.Opcode));
            }
        }

        [Fact]
        public void Reset_puts_the_chip_back_at_zero()
        {
            using (Session s = new Session().Start())
            {
                // Leaves the PC at 0x1C, so the reset has a PC to undo.
                s.RunTo(14);
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Reset());
                // Reset reports completion as an event with code ResetCompleteCall and arguments
                // 0, 0.
                Tuple<int, int[]> e = s.NextEvent();
                Assert.Equal(iConstants.ResetCompleteCall, e.Item1);
                Assert.Equal(new[] { 0, 0 }, e.Item2);
                Assert.Equal(0, s.Pc());
            }
        }

        [Fact]
        public void Messages_are_looked_up_by_code()
        {
            using (Session s = new Session())
            {
                string message;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetMessageInfo(Debug_Constant.S_RunStateError, out message));
                Assert.Equal(Debug_Constant.ES_RunStateError, message);
                // An unknown code such as 12345 gives the text Unknown Message; the status is not
                // checked.
                s.Debug.GetMessageInfo(12345, out message);
                Assert.Equal("Unknown Message", message);
                string result;
                // CommandString has no implementation.
                Assert.Equal(Debug_Constant.S_NotImplement, s.Debug.CommandString("x", out result));
            }
        }

        [Fact]
        public void A_debug_file_of_type_3_is_read_by_DebugInfoEx()
        {
            // file_type 3 is written as the IDB's FileType.
            using (Session s = new Session(file_type: 3).Start())
            {
                Assert.Equal(Target.Line13, s.RunTo(13));
                LineInfo line;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo("main", out line));
                Assert.Equal(10, line.LineNo);
                s.Debug.WriteMemory(Target.LocalI, new byte[] { 9 });
                // The local i is found with this file type too.
                Assert.Equal("9", s.Symbol("i").Value);
            }
        }

        [Fact]
        public void An_assembly_debug_file_steps_by_instruction()
        {
            // S_ASMType as the file type makes the IDB an assembly debug file.
            using (Session s = new Session(file_type: Debug_Constant.S_ASMType).Start())
            {
                Assert.Equal(Target.Line13, s.RunTo(13));
                // Each line of an assembly file is one instruction, named by its address.
                LineInfo line;
                Assert.Equal(Debug_Constant.S_OK, s.Debug.GetLineInfo(Target.Line13, out line));
                // An assembly line's function name is its address as eight hex digits.
                Assert.Equal("0x00000018", line.FunctionName);
                // 0x19 is not among the IDB line addresses, so no line is found there.
                Assert.NotEqual(Debug_Constant.S_OK, s.Debug.GetLineInfo(Target.Line13 + 1, out line));
                // Assembly files evaluate assembler symbols only.
                Assert.Equal("0", s.Symbol("TMP0").Value);
                SymbolInfo none;
                // g_counter is a C symbol, so it is not found.
                Assert.Equal(Debug_Constant.S_InvalidSymbol, s.Debug.GetSymbolInfo("g_counter", out none));
                // No C line ranges in an assembly file: a statement step is one instruction.
                Assert.Equal(Debug_Constant.S_OK, s.Debug.Step(StepType.StatementStepIn));
                // The step goes from 0x18 to 0x19.
                Assert.Equal(Target.Line13 + 1, s.WaitStop());
            }
        }
    }
}
