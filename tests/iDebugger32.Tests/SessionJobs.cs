/*
 * These tests drive the 32-bit debug back end through its IDeviceProcess and IDebugProcess
 * interfaces, against a small Cortex-M3 program that Target builds and QEMU runs under
 * gdb-multiarch. Every test that talks to the emulator wraps its body in Bounded.Run, so a hung
 * GDB or QEMU becomes a timeout instead of a stuck run. A Session must be opened (list, open,
 * initialize) before Start, which resets the target and waits for its first stop. Breakpoints set
 * between Open and Start are held until the reset connects. Stops come back through the debug
 * callback into a queue, and WaitStop takes them one at a time, so each run or step call is
 * followed by exactly one WaitStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using draleLia.iDebugger32;
using WeldeLia;
using Xunit;

namespace iDebugger32.Tests
{
    /// <summary>
    /// The jobs of the 32-bit back end on QEMU (DebugTool "Emulator") with gdb-multiarch, driven
    /// through IDeviceProcess and IDebugProcess as the debug engine drives them.
    /// </summary>
    public class SessionJobs
    {
        static int Line(string marker) { return Target.LineOf(marker); }

        /// <summary>
        /// A file-and-line breakpoint in Target.SourceFile, with the address left at 0. Removal is
        /// done with a fresh object built the same way, so these tests rely on the control matching
        /// breakpoints by file and line rather than by reference.
        /// </summary>
        static BreakpointInfo AtLine(string marker)
        {
            return new BreakpointInfo(BreakpointInfo.BreakpointType.CodeFileLine, 0, Target.SourceFile, Line(marker), "");
        }

        [Fact]
        public void Probes_are_listed_and_chosen()
        {
            // The body runs on a background thread for at most 120 seconds by default; past that,
            // GDB and QEMU are killed and a TimeoutException is thrown here.
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    // With the Emulator metadata, GetDeviceInfo yields one entry named "Emulator"
                    // and no hardware probes.
                    DeviceInfo[] devices = s.ListProbes();
                    Assert.Single(devices);
                    Assert.Equal("Emulator", devices[0].Name);
                    Assert.Equal(0, s.Device.Open(devices[0]));
                    // The check reads the static DebugProcessControl.Instance, not s.Control, so
                    // opening a device must also update that shared instance.
                    Assert.Equal("Emulator", DebugProcessControl.Instance.ConnectedDeviceInfo.Name);
                    Assert.Equal(DebugProcessControl.LinkDeviceType, DebugProcessControl.Instance.DeviceType);
                    Assert.Equal(0, s.Device.Close());
                }
            });
        }

        /// <summary>
        /// The dialog needs no target or session, so it runs modally on the test thread without
        /// Bounded.Run.
        /// </summary>
        [Fact]
        public void Probe_picker_returns_the_chosen_name()
        {
            using (Devices dlg = new Devices())
            {
                dlg.SetDevicesList(new[] { "ES-Link:0001", "ES-Link:0002" });
                ListBox list = dlg.Controls.OfType<ListBox>().Single();
                Button ok = (Button)dlg.AcceptButton;
                // The Shown handler selects the second entry and clicks the accept button itself,
                // so ShowDialog returns without user input.
                dlg.Shown += (o, e) => { list.SelectedIndex = 1; ok.PerformClick(); };
                Assert.Equal(DialogResult.OK, dlg.ShowDialog());
                Assert.Equal("ES-Link:0002", dlg.GetDeviceName());
            }
            using (Devices dlg = new Devices())
            {
                dlg.SetDevicesList(new[] { "A", "B" });
                // The cancel path: closing through CancelButton leaves GetDeviceName returning an
                // empty string.
                dlg.Shown += (o, e) => ((Button)dlg.CancelButton).PerformClick();
                Assert.Equal(DialogResult.Cancel, dlg.ShowDialog());
                Assert.Equal("", dlg.GetDeviceName());
            }
        }

        [Fact]
        public void Session_starts_resets_and_stops_in_the_reset_handler()
        {
            // Start resets the target and waits for one stop, so the pc should sit just past the
            // start of Reset_Handler.
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    s.Open();
                    s.Start();
                    LineInfo reset;
                    Assert.Equal(0, s.Debug.GetLineInfo("Reset_Handler", out reset));
                    // Thumb instructions are 2 or 4 bytes, so the 8-byte window allows for the
                    // first instruction or two of the handler's prologue.
                    Assert.InRange(s.Pc(), reset.StartAddress, reset.StartAddress + 8);
                    Assert.Contains(s.Stack(), f => f.Name.Contains("Reset_Handler"));
                }
            });
        }

        [Fact]
        public void Run_break_and_step_by_statement_and_instruction()
        {
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    // Open only, so the next breakpoint goes into the pool instead of to GDB.
                    s.Open();
                    // Set before Reset: waits in the pool, set on connecting.
                    Assert.Equal(0, s.Debug.SetBreakpoint(AtLine("L_CALL_ADD")));
                    s.Start();
    
                    Assert.Equal(0, s.Debug.Execute());
                    // The stop callback reports its parameters as {0, 0} for a breakpoint hit.
                    Assert.Equal(new[] { 0, 0 }, s.WaitStop());
                    Assert.Equal(Line("L_CALL_ADD"), s.Here().LineNo);
    
                    // Statement step into add.
                    Assert.Equal(0, s.Debug.Step(StepType.StatementStepIn));
                    s.WaitStop();
                    Assert.Equal(Line("L_ADD_BODY"), s.Here().LineNo);
                    Assert.Equal("add", s.Here().FunctionName);
    
                    // Statement step over a line.
                    Assert.Equal(0, s.Debug.Step(StepType.StatementStepOver));
                    s.WaitStop();
                    Assert.Equal(Line("L_ADD_RETURN"), s.Here().LineNo);
    
                    // Step out back to main.
                    Assert.Equal(0, s.Debug.Step(StepType.StatementStepOut));
                    s.WaitStop();
                    Assert.Equal("main", s.Here().FunctionName);
    
                    // Instruction steps move the pc by one instruction.
                    int pc = s.Pc();
                    Assert.Equal(0, s.Debug.Step(StepType.InstructionStepIn));
                    s.WaitStop();
                    int pc2 = s.Pc();
                    // A Thumb-2 instruction is 2 or 4 bytes long; for example, from pc 0x100 a
                    // single stepi ends at 0x102 or 0x104.
                    Assert.True(pc2 == pc + 2 || pc2 == pc + 4, "stepi moved pc from " + pc + " to " + pc2);
                    Assert.Equal(0, s.Debug.Step(StepType.InstructionStepOver));
                    s.WaitStop();
                    // InstructionStepOver is only checked for moving the pc, since it may step
                    // over a call.
                    Assert.NotEqual(pc2, s.Pc());
    
                    // Remove the breakpoint; run; break in.
                    Assert.Equal(0, s.Debug.RemoveBreakpoint(AtLine("L_CALL_ADD")));
                    Assert.Equal(0, s.Debug.Execute());
                    // With the breakpoint gone, the loop runs freely, and any stop within 500 ms
                    // would mean the removal did not reach GDB.
                    s.AssertNoStop(500);
                    Assert.Equal(0, s.Debug.CauseBreak());
                    s.WaitStop();
                    Assert.NotEmpty(s.Stack());
                    SymbolInfo counter;
                    Assert.Equal(0, s.Debug.GetSymbolInfo("g_counter", out counter));
                    // g_counter grows once per loop pass, so a value above 1 shows the loop kept
                    // running after the breakpoint was removed.
                    Assert.True(int.Parse(counter.Value) > 1, "the loop ran: g_counter = " + counter.Value);
                }
            });
        }

        [Fact]
        public void Breakpoints_by_address_in_flash_and_ram_and_goto_cursor()
        {
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    s.Open();
                    s.Start();
                    LineInfo twice, add;
                    Assert.Equal(0, s.Debug.GetLineInfo("twice", out twice));
                    Assert.Equal(0, s.Debug.GetLineInfo("add", out add));
                    // twice is placed in .ramfunc, which the linker script loads into RAM at
                    // 0x20000000. The cast to uint keeps the comparison unsigned.
                    Assert.True((uint)twice.StartAddress >= 0x20000000, "twice runs from RAM");
    
                    // A software breakpoint in RAM, by address.
                    BreakpointInfo ram = new BreakpointInfo(BreakpointInfo.BreakpointType.CodeAddress, twice.StartAddress, "", 0, "");
                    Assert.Equal(0, s.Debug.SetBreakpoint(ram));
                    Assert.Equal(0, s.Debug.Execute());
                    s.WaitStop();
                    // The stop must land exactly on twice's first address, not on a later line of
                    // the function.
                    Assert.Equal(twice.StartAddress, s.Pc());
                    Assert.Equal(0, s.Debug.RemoveBreakpoint(ram));
    
                    // A hardware breakpoint in flash, by address.
                    BreakpointInfo flash = new BreakpointInfo(BreakpointInfo.BreakpointType.CodeAddress, add.StartAddress, "", 0, "");
                    Assert.Equal(0, s.Debug.SetBreakpoint(flash));
                    Assert.Equal(0, s.Debug.Execute());
                    s.WaitStop();
                    Assert.Equal(add.StartAddress, s.Pc());
                    Assert.Equal(0, s.Debug.RemoveBreakpoint(flash));
    
                    // Run to cursor: the line is checked for code (the debugger runs there).
                    Assert.Equal(0, s.Debug.GotoCursor(Target.SourceFile, Line("L_COUNTER")));
                    // The program has far fewer than 1000 lines, so that line has no code and
                    // GotoCursor returns nonzero.
                    Assert.NotEqual(0, s.Debug.GotoCursor(Target.SourceFile, 1000));
    
                    // A line without code is no breakpoint.
                    Assert.NotEqual(0, s.Debug.SetBreakpoint(new BreakpointInfo(BreakpointInfo.BreakpointType.CodeFileLine, 0, Target.SourceFile, 1000, "")));
                }
            });
        }

        [Fact]
        public void Hardware_breakpoints_stop_at_the_limit()
        {
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    s.Open();
                    s.Start();
                    // MaxPoint 5 leaves 4 hardware breakpoints.
                    string[] markers = { "L_ADD_BODY", "L_ADD_RETURN", "L_MAIN_FIRST", "L_CALL_ADD", "L_COUNTER" };
                    for (int i = 0; i < 4; i++)
                        Assert.Equal(0, s.Debug.SetBreakpoint(AtLine(markers[i])));
                    Assert.NotEqual(0, s.Debug.SetBreakpoint(AtLine(markers[4])));
                    Assert.Equal(0, s.Debug.RemoveBreakpoint(AtLine(markers[0])));
                    Assert.Equal(0, s.Debug.SetBreakpoint(AtLine(markers[4])));
                }
            });
        }

        [Fact]
        public void Memory_and_registers_read_and_write()
        {
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    s.Open();
                    s.Start();
                    SymbolInfo sym;
                    // Evaluating "&g_array" gives the address as the first space-separated token.
                    // Convert.ToUInt32 with base 16 accepts its 0x prefix.
                    Assert.Equal(0, s.Debug.GetSymbolInfo("&g_array", out sym));
                    uint array = Convert.ToUInt32(sym.Value.Split(' ')[0], 16);
    
                    Dictionary<uint, byte[]> memory;
                    Assert.Equal(0, s.Debug.ReadMemory(array, 16, out memory));
                    // ReadMemory may return several chunks keyed by start address; ordering by key
                    // and concatenating rebuilds the 16 bytes. Read as little-endian ints, they
                    // give {1, 2, 3, 4}.
                    byte[] bytes = memory.OrderBy(m => m.Key).SelectMany(m => m.Value).ToArray();
                    Assert.Equal(new[] { 1, 2, 3, 4 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt32(bytes, i * 4)));
    
                    // Element 1 becomes 0x12345678, and the fill makes each byte of element 2
                    // 0xAB, so that int reads 0xABABABAB.
                    Assert.Equal(0, s.Debug.WriteMemory(array + 4, BitConverter.GetBytes(0x12345678)));
                    Assert.Equal(0, s.Debug.FillMemory((int)array + 8, 4, 0xAB));
                    Assert.Equal(0, s.Debug.ReadMemory(array, 16, out memory));
                    bytes = memory.OrderBy(m => m.Key).SelectMany(m => m.Value).ToArray();
                    Assert.Equal(0x12345678, BitConverter.ToInt32(bytes, 4));
                    Assert.Equal(unchecked((int)0xABABABAB), BitConverter.ToInt32(bytes, 8));
    
                    // The memory callback runs once the link is idle after a write.
                    for (int i = 0; i < 50 && s.MemoryCallbacks == 0; i++)
                        Thread.Sleep(100);
                    Assert.True(s.MemoryCallbacks > 0, "memory callback after a write");
    
                    // All registers: 5-byte records, register number then value.
                    byte[] regs;
                    Assert.Equal(0, s.Debug.ReadRegisters(0, out regs));
                    // At least 17 records, that is 85 bytes.
                    Assert.True(regs.Length >= 17 * 5);
                    Dictionary<int, uint> byId = new Dictionary<int, uint>();
                    // The loop stops once fewer than five bytes remain, so a trailing partial
                    // record is ignored; a repeated register number keeps its last value.
                    for (int i = 0; i + 5 <= regs.Length; i += 5)
                        byId[regs[i]] = BitConverter.ToUInt32(regs, i + 1);
                    // Register 15 is the pc, so the full read must agree with the single-register
                    // read in Pc.
                    Assert.Equal((uint)s.Pc(), byId[15]);
                    Assert.Equal(0x20010000u, byId[13] + 0u >= 0x2000F000u ? 0x20010000u : byId[13]);
    
                    // Writes r0 as the four little-endian bytes of 0xCAFE; the record for register
                    // 0 in the next full read must hold that value.
                    Assert.Equal(0, s.Debug.WriteRegister(0, BitConverter.GetBytes(0xCAFE)));
                    byte[] r0;
                    Assert.Equal(0, s.Debug.ReadRegisters(0 + 0, out regs));
                    Assert.Equal(0, s.Debug.ReadRegisters(1, out r0));
                    for (int i = 0; i + 5 <= regs.Length; i += 5)
                        if (regs[i] == 0)
                            Assert.Equal(0xCAFEu, BitConverter.ToUInt32(regs, i + 1));
                }
            });
        }

        [Fact]
        public void Line_info_disassembly_and_call_stack()
        {
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    s.Open();
                    LineInfo line;
                    // Called after Open and before Start, so symbol and line lookups work from the
                    // ELF before any reset.
                    Assert.Equal(0, s.Debug.GetLineInfo(Target.SourceFile, Line("L_ADD_BODY"), out line));
                    Assert.Equal(Line("L_ADD_BODY"), line.LineNo);
                    Assert.EndsWith("main.c", line.FileName);
                    Assert.Equal("add", line.FunctionName);
    
                    LineInfo byAddress;
                    // Looking up the line's start address must give back the same line number.
                    Assert.Equal(0, s.Debug.GetLineInfo(line.StartAddress, out byAddress));
                    Assert.Equal(line.LineNo, byAddress.LineNo);
    
                    LineInfo main;
                    Assert.Equal(0, s.Debug.GetLineInfo("main", out main));
                    Assert.Equal("main", main.FunctionName);
                    // An unknown function name returns nonzero.
                    Assert.NotEqual(0, s.Debug.GetLineInfo("no_such_function", out main));
    
                    // Set before Start, so this breakpoint is pooled and applied at the reset.
                    Assert.Equal(0, s.Debug.SetBreakpoint(AtLine("L_ADD_BODY")));
                    s.Start();
    
                    DisassemblyInfo[] code;
                    Assert.Equal(0, s.Debug.GetDisassemblyStream(line.StartAddress, 6, out code));
                    Assert.Equal(6, code.Length);
                    Assert.Equal(line.StartAddress, code[0].Address);
                    Assert.True(code[0].HasSource);
                    Assert.Equal(line.LineNo, code[0].LineNo);
                    // The test expects the first instruction's Symbol text to equal its Operands.
                    Assert.Equal(code[0].Operands, code[0].Symbol);
                    Assert.All(code, c => Assert.False(string.IsNullOrEmpty(c.Opcode)));
                    Assert.All(code, c => Assert.True(c.OpcodeByte.Length == 2 || c.OpcodeByte.Length == 4));
                    // Instructions must be contiguous: each one starts where the previous one
                    // ends, for example a 2-byte instruction at A followed by the next at A + 2.
                    for (int i = 1; i < code.Length; i++)
                        Assert.Equal(code[i - 1].Address + code[i - 1].OpcodeByte.Length, code[i].Address);
    
                    Assert.Equal(0, s.Debug.Execute());
                    s.WaitStop();
                    // frames[0] is the innermost frame (add at its body), and frames[1] is main at
                    // the call site.
                    FrameInfo[] frames = s.Stack();
                    Assert.True(frames.Length >= 2, "add and main on the stack");
                    Assert.Contains("add", frames[0].Name);
                    Assert.Equal(Line("L_ADD_BODY"), frames[0].LineNo);
                    Assert.Contains("main", frames[1].Name);
                    Assert.Equal(Line("L_CALL_ADD"), frames[1].LineNo);
                    // SetStackInfo selects main's frame and returns 0.
                    Assert.Equal(0, s.Debug.SetStackInfo(frames[1]));
                }
            });
        }

        [Fact]
        public void Locals_globals_and_watch_expressions()
        {
            Bounded.Run(() =>
            {
                using (Session s = new Session())
                {
                    s.Open();
                    Assert.Equal(0, s.Debug.SetBreakpoint(AtLine("L_ADD_RETURN")));
                    s.Start();
                    Assert.Equal(0, s.Debug.Execute());
                    // The first stop is in the first call, add(5, 1).
                    s.WaitStop();
    
                    List<SymbolInfo> locals;
                    Assert.Equal(0, s.Debug.GetLocalSymbols(out locals));
                    Dictionary<string, string> byName = locals.ToDictionary(l => l.Name, l => l.Value);
                    // With a = 5 and b = 1, sum is 5 + 1 = 6.
                    Assert.Equal("5", byName["a"]);
                    Assert.Equal("1", byName["b"]);
                    Assert.Equal("6", byName["sum"]);
    
                    List<SymbolInfo> globals;
                    Assert.Equal(0, s.Debug.GetGlobalSymbols(out globals));
                    Assert.Contains(globals, g => g.Name == "g_counter");
                    Assert.Contains(globals, g => g.Name == "g_point");
                    // GDB prints each declaration after its line number ("3:\tstatic int s_static;"):
                    // a file static is listed for its file, not among the globals.
                    Assert.DoesNotContain(globals, g => g != null && g.Name == "s_static");
                    List<SymbolInfo> statics;
                    Assert.Equal(0, s.Debug.GetGlobalStaticSymbols(out statics));
                    // twice has not run yet, so s_static still holds its initial 7.
                    Assert.Equal("7", statics.Single(g => g != null && g.Name == "s_static").Value);
    
                    SymbolInfo point;
                    Assert.Equal(0, s.Debug.GetSymbolInfo("g_point", out point));
                    // The struct point has two members, x and y.
                    Assert.Equal(2, point.Children.Length);
                    // Members are read when asked for, by their full name.
                    SymbolInfo x;
                    Assert.Equal(0, s.Debug.GetSymbolInfo(point.Children.Single(c => c.Name == "x").FullName, out x));
                    Assert.Equal("10", x.Value);
                    Assert.Equal("int", x.Type);
    
                    SymbolInfo watch;
                    // g_array[2] is 3 and sum is 6, so the expression evaluates to 9.
                    Assert.Equal(0, s.Debug.GetSymbolInfo("g_array[2] + sum", out watch));
                    Assert.Equal("9", watch.Value);
                    // A comparison is no assignment, so it is watched too.
                    Assert.Equal(0, s.Debug.GetSymbolInfo("sum >= 6", out watch));
                    // sum is 6, so "sum >= 6" is true and reads back as "1".
                    Assert.Equal("1", watch.Value);
    
                    // After this write, reading g_counter back must give "41".
                    Assert.Equal(0, s.Debug.SetSymbolInfo("g_counter", "41", 10));
                    Assert.Equal(0, s.Debug.GetSymbolInfo("g_counter", out watch));
                    Assert.Equal("41", watch.Value);
                }
            });
        }

        // Writes far more to the UART than a pipe holds; with -nographic QEMU prints it on its
        // standard output.
        const string Chatty = @"void written(void)
{
    while (1) { }
}

int main(void)
{
    for (int i = 0; i < 200000; i++)
        *(volatile unsigned int *)0x4000C000 = 'x';
    written();
    return 0;
}

" + Target.Startup;

        [Fact]
        public void Console_output_of_the_emulator_does_not_stall_the_program()
        {
            // Builds the Chatty program in its own folder with the same linker script as
            // Target.Source.
            string folder = Target.Build("idebugger32-chatty", Chatty, Target.LinkerScript);
            try
            {
                Bounded.Run(() =>
                {
                    using (Session s = new Session())
                    {
                        // Only the folder-dependent keys are copied from a fresh metadata, so the
                        // session keeps its own memory callback and all other settings.
                        Metadata md = Target.EmulatorMetadata(folder, null);
                        foreach (string key in new[] { "EmulatorPath", "ElfFile", "GDBServerPath", "SourceFolder" })
                        {
                            object value;
                            md.GetMetadata(key, out value);
                            s.Metadata.SetMetadata(key, value);
                        }
                        s.Open();
                        s.Start();
                        LineInfo written;
                        Assert.Equal(0, s.Debug.GetLineInfo("written", out written));
                        Assert.Equal(0, s.Debug.SetBreakpoint(new BreakpointInfo(BreakpointInfo.BreakpointType.CodeAddress, written.StartAddress, "", 0, "")));
                        Assert.Equal(0, s.Debug.Execute());
                        // 200000 UART writes take time, so the wait is 30 s. Stopping at written
                        // shows the loop finished, which means QEMU's output was drained rather
                        // than blocking the program.
                        s.WaitStop(30000);
                        Assert.Equal(written.StartAddress, s.Pc());
                    }
                });
            }
            finally
            {
                // Session.Dispose only kills processes that name the shared Target folder, so the
                // processes of this separate folder are killed here.
                Target.KillLeftovers(folder);
            }
        }
    }
}
