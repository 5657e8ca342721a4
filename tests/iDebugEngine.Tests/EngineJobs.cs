/*
 * Exercises a debug engine through the AD7 interfaces as an abstract test base: each back end's
 * subclass supplies the project metadata, the source file, two code lines, a global with its
 * value, a RAM address and a register. Every test opens its own Session from fresh metadata. It
 * resets the target, binds breakpoints, and resumes with RunToStop, which waits for the stop. It
 * then checks one area: launch and teardown events, breakpoints, stepping and break, call stack,
 * expressions, memory, disassembly, or the Utils.Instance helpers. Utils.Instance is shared state
 * across sessions, so a test that destroys the program expects its IDebugProcess to be cleared.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using draleLia.iDebugEngine;
using WeldeLia;
using Xunit;

// No parallel tests: the linked tests/iDebugger32.Tests/Target.cs says so for the assembly.

namespace iDebugEngine.Tests
{
    /// <summary>
    /// The engine's jobs, driven through AD7 calls as the Visual Studio debugger makes them. Each
    /// back end supplies its device, its program and what the program does.
    /// </summary>
    public abstract class EngineJobs
    {
        /// <summary>The project's metadata for this back end (DebuggerType, RomSize and the back end's keys).</summary>
        protected abstract Metadata NewMetadata();
        /// <summary>The source file, as the back end names it.</summary>
        protected abstract string Source { get; }
        /// <summary>The function that holds the lines below.</summary>
        protected abstract string Function { get; }
        /// <summary>A code line reached after reset, and a later one the program also reaches.</summary>
        protected abstract int FirstLine { get; }
        /// <summary>
        /// Must have code, because GotoCursor on it has to return 0. The program must reach it
        /// after FirstLine, because the delete and disable tests expect to stop here once
        /// FirstLine's breakpoint no longer stops them.
        /// </summary>
        protected abstract int LaterLine { get; }
        /// <summary>A global the program has set by FirstLine, and its value then.</summary>
        protected abstract string Variable { get; }
        /// <summary>
        /// Compared as text with the engine's value formatted in radix 10; Arm32Jobs gives "5" for
        /// g_value.
        /// </summary>
        protected abstract string VariableValue { get; }
        /// <summary>Writable RAM and a register number that can be read back.</summary>
        protected abstract uint Ram { get; }
        /// <summary>
        /// The register number given to Utils.ReadRegisters and WriteRegister; the write check
        /// flips bit 0 of its first byte.
        /// </summary>
        protected abstract int Register { get; }
        /// <summary>
        /// A back end that returns false skips the register write and read-back part of the Utils
        /// test.
        /// </summary>
        protected virtual bool RegistersWritable { get { return true; } }

        /// <summary>
        /// The launch result is asserted here, so no test goes on against a session that failed to
        /// start.
        /// </summary>
        Session Launch()
        {
            Session s = new Session(NewMetadata());
            Assert.Equal(VSConstants.S_OK, s.LaunchResult);
            return s;
        }

        /// <summary>
        /// For tests that never need to delete the first breakpoint.
        /// </summary>
        Session LaunchToFirstLine()
        {
            IDebugPendingBreakpoint2 breakpoint;
            return LaunchToFirstLine(out breakpoint);
        }

        /// <summary>
        /// The order is needed: the target is reset before the breakpoint is set, the bind must
        /// return S_OK, and Execute only resumes once the breakpoint is in place. The breakpoint is
        /// handed back so the caller can delete it later.
        /// </summary>
        Session LaunchToFirstLine(out IDebugPendingBreakpoint2 breakpoint)
        {
            Session s = Launch();
            s.Reset();
            int bound;
            breakpoint = s.Breakpoint(Source, FirstLine, out bound);
            Assert.Equal(VSConstants.S_OK, bound);
            s.RunToStop(s.Engine.Execute);
            return s;
        }

        /// <summary>
        /// Checks the exact event order a launch produces, then the teardown: Terminate, the
        /// program-destroy event, DestroyProgram, and TerminateProcess on a target that has already
        /// exited.
        /// </summary>
        [Fact]
        public void Launch_attaches_in_the_debugger_order_and_stop_ends_the_session()
        {
            using (Session s = Launch())
            {
                Assert.Equal(new[] { "IDebugEngineCreateEvent2", "IDebugProgramCreateEvent2", "IDebugThreadCreateEvent2",
                    "IDebugLoadCompleteEvent2", "IDebugEntryPointEvent2" }, s.Events.Seen);
                Assert.Equal(VSConstants.S_OK, s.Host.ResumeResult);
                // The target stands for the device program while the session lasts.
                Assert.False(s.Engine.TargetProcess.HasExited);

                s.Reset();

                // Only events raised after this count are searched, so an earlier event cannot
                // satisfy the wait.
                int from = s.Events.Count;
                Assert.Equal(VSConstants.S_OK, s.Engine.Terminate());
                // Without the program-destroy event the debugger stays "stopping".
                s.Events.WaitFor<IDebugProgramDestroyEvent2>(from, "IDebugProgramDestroyEvent2");
                Assert.Equal(VSConstants.S_OK, s.Engine.DestroyProgram(s.Engine));
                // DestroyProgram also clears the process the shared Utils singleton held.
                Assert.Null(Utils.Instance.IDebugProcess);

                // A target that has already gone (closed by hand) must not make TerminateProcess throw.
                Process target = s.Engine.TargetProcess;
                // The test waits for the exit, so TerminateProcess surely meets a process that has
                // gone.
                target.Kill();
                target.WaitForExit();
                Assert.Equal(VSConstants.S_OK, s.Engine.TerminateProcess(s.Host.Process));
            }
        }

        /// <summary>
        /// One bound breakpoint, then a bind failure, then deletion, all within one session.
        /// </summary>
        [Fact]
        public void Breakpoints_bind_on_code_lines_report_errors_elsewhere_and_leave_the_device_when_deleted()
        {
            using (Session s = Launch())
            {
                s.Reset();
                int from = s.Events.Count, bound;
                IDebugPendingBreakpoint2 first = s.Breakpoint(Source, FirstLine, out bound);
                Assert.Equal(VSConstants.S_OK, bound);
                s.Events.WaitFor<IDebugBreakpointBoundEvent2>(from, "IDebugBreakpointBoundEvent2");
                IEnumDebugBoundBreakpoints2 bounds;
                first.EnumBoundBreakpoints(out bounds);
                uint n;
                bounds.GetCount(out n);
                Assert.Equal(1u, n);
                // Asked for more than it holds, the enumerator says so.
                IDebugBoundBreakpoint2[] two = new IDebugBoundBreakpoint2[2];
                uint got = 0;
                Assert.Equal(VSConstants.S_FALSE, bounds.Next(2, two, ref got));
                Assert.Equal(1u, got);

                from = s.Events.Count;
                IDebugPendingBreakpoint2 nowhere = s.Breakpoint(Source, 99999, out bound);
                Assert.Equal(VSConstants.S_FALSE, bound);
                s.Events.WaitFor<IDebugBreakpointErrorEvent2>(from, "IDebugBreakpointErrorEvent2");

                // Deleted, the first breakpoint no longer stops the program: it runs on to the later one.
                Assert.Equal(VSConstants.S_OK, first.Delete());
                // The session was reset and FirstLine precedes LaterLine. A stop here shows the
                // deleted breakpoint was really removed from the device, not only from the engine.
                s.Breakpoint(Source, LaterLine, out bound);
                Assert.Equal(VSConstants.S_OK, bound);
                s.RunToStop(s.Engine.Execute);
                Assert.Equal(LaterLine, s.StoppedLine());
            }
        }

        [Fact]
        public void A_breakpoint_disabled_after_binding_does_not_stop_the_program()
        {
            using (Session s = Launch())
            {
                s.Reset();
                int first, later;
                // Enable(0) disables the breakpoint only after it has bound, so the bind still
                // reports S_OK through first.
                Assert.Equal(VSConstants.S_OK, s.Breakpoint(Source, FirstLine, out first).Enable(0));
                s.Breakpoint(Source, LaterLine, out later);
                Assert.Equal(new[] { VSConstants.S_OK, VSConstants.S_OK }, new[] { first, later });
                s.RunToStop(s.Engine.Execute);
                Assert.Equal(LaterLine, s.StoppedLine());
            }
        }

        [Fact]
        public void Run_stops_at_a_breakpoint_step_moves_on_and_break_stops_a_running_program()
        {
            IDebugPendingBreakpoint2 breakpoint;
            using (Session s = LaunchToFirstLine(out breakpoint))
            {
                Assert.Equal(FirstLine, s.StoppedLine());

                // Holds only if the line after FirstLine that the step reaches has a higher
                // number, as in a loop body that follows it.
                s.RunToStop(() => s.Engine.Step(s.Thread, enum_STEPKIND.STEP_OVER, enum_STEPUNIT.STEP_LINE));
                int stepped = s.StoppedLine();
                Assert.True(stepped > FirstLine, "step over went to line " + stepped);

                // The breakpoint is deleted so Execute runs freely. The 300 ms pause lets the
                // program run before CauseBreak, so the break stops a running target.
                breakpoint.Delete();
                Assert.Equal(VSConstants.S_OK, s.Engine.Execute());
                System.Threading.Thread.Sleep(300);
                s.RunToStop(s.Engine.CauseBreak);
                Assert.NotEmpty(s.Frames());
            }
        }

        [Fact]
        public void Call_stack_gives_frames_with_code_and_document_contexts()
        {
            using (Session s = LaunchToFirstLine())
            {
                // m_addrMin of the top frame is the stopped address that the code context and the
                // line lookup must both reproduce.
                FRAMEINFO top = s.Frames()[0];
                Assert.Contains(Function, top.m_bstrFuncName);

                IDebugCodeContext2 code;
                Assert.Equal(VSConstants.S_OK, top.m_pFrame.GetCodeContext(out code));
                CONTEXT_INFO[] info = new CONTEXT_INFO[1];
                code.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, info);
                // Context addresses come back as hex strings, which is why they are parsed with
                // base 16.
                Assert.Equal(top.m_addrMin, Convert.ToUInt64(info[0].bstrAddress, 16));

                IDebugDocumentContext2 doc;
                Assert.Equal(VSConstants.S_OK, top.m_pFrame.GetDocumentContext(out doc));
                string name;
                doc.GetName(enum_GETNAME_TYPE.GN_FILENAME, out name);
                Assert.EndsWith(System.IO.Path.GetFileName(Source), name);
                TEXT_POSITION[] begin = new TEXT_POSITION[1], end = new TEXT_POSITION[1];
                doc.GetStatementRange(begin, end);
                // TEXT_POSITION lines are zero-based; for example, FirstLine 11 is reported as 10.
                Assert.Equal((uint)(FirstLine - 1), begin[0].dwLine);

                // The editor's position maps back to the same code.
                IEnumDebugCodeContexts2 codes;
                // Maps the editor's file and line back to code, the reverse of the frame's
                // document context.
                Assert.Equal(VSConstants.S_OK, s.Engine.EnumCodeContexts(new VSHost.LineRequest(Source, FirstLine), out codes));
                IDebugCodeContext2[] one = new IDebugCodeContext2[1];
                uint fetched = 0;
                codes.Next(1, one, ref fetched);
                one[0].GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, info);
                Assert.Equal(top.m_addrMin, Convert.ToUInt64(info[0].bstrAddress, 16));
            }
        }

        [Fact]
        public void Expressions_evaluate_addresses_as_memory_and_names_as_symbols()
        {
            using (Session s = LaunchToFirstLine())
            {
                IDebugExpressionContext2 context;
                s.Frames()[0].m_pFrame.GetExpressionContext(out context);

                // Ram is written as a hex literal (0x20000100 becomes "0x20000100"), and a number
                // evaluates to a memory context at that address.
                IDebugProperty2 memory = Evaluate(context, "0x" + Ram.ToString("X"), enum_PARSEFLAGS.PARSE_EXPRESSION);
                IDebugMemoryContext2 at;
                Assert.Equal(VSConstants.S_OK, memory.GetMemoryContext(out at));
                CONTEXT_INFO[] info = new CONTEXT_INFO[1];
                at.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, info);
                Assert.Equal(Ram, Convert.ToUInt32(info[0].bstrAddress, 16));

                DEBUG_PROPERTY_INFO[] value = new DEBUG_PROPERTY_INFO[1];
                // Radix 10 makes the value text decimal, matching VariableValue.
                Evaluate(context, Variable, enum_PARSEFLAGS.PARSE_EXPRESSION).GetPropertyInfo(
                    enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, 10, 0, null, 0, value);
                Assert.Equal(Variable, value[0].bstrName);
                Assert.Equal(VariableValue, value[0].bstrValue);

                // A function name, parsed as an address (the disassembly window's "go to"), is its code.
                IDebugProperty2 function = Evaluate(context, Function, enum_PARSEFLAGS.PARSE_FUNCTION_AS_ADDRESS);
                Assert.Equal(VSConstants.S_OK, function.GetMemoryContext(out at));
            }
        }

        /// <summary>
        /// Parses in radix 10 and evaluates synchronously with a 5000 ms timeout; Session.Check
        /// rejects a failing HRESULT from either step.
        /// </summary>
        static IDebugProperty2 Evaluate(IDebugExpressionContext2 context, string text, enum_PARSEFLAGS flags)
        {
            IDebugExpression2 expression;
            string error;
            uint at;
            Session.Check(context.ParseText(text, flags, 10, out expression, out error, out at));
            IDebugProperty2 result;
            Session.Check(expression.EvaluateSync(0, 5000, null, out result));
            return result;
        }

        [Fact]
        public void Memory_window_writes_and_reads_device_bytes()
        {
            using (Session s = LaunchToFirstLine())
            {
                IDebugMemoryBytes2 bytes;
                Assert.Equal(VSConstants.S_OK, s.Engine.GetMemoryBytes(out bytes));
                // A CodeContext built on the Ram address serves as the memory context for both the
                // write and the read.
                IDebugMemoryContext2 at = new CodeContext((int)Ram, s.Engine);
                byte[] written = { 0x12, 0x34, 0x56, 0x78 };
                Assert.Equal(VSConstants.S_OK, bytes.WriteAt(at, 4, written));
                byte[] read = new byte[4];
                uint count, unreadable = 0;
                // The count must be the full 4 bytes, and the bytes read must equal the bytes
                // written.
                Assert.Equal(VSConstants.S_OK, bytes.ReadAt(at, 4, read, out count, ref unreadable));
                Assert.Equal(4u, count);
                Assert.Equal(written, read);
            }
        }

        [Fact]
        public void Disassembly_reads_instructions_from_the_stopped_address()
        {
            using (Session s = LaunchToFirstLine())
            {
                FRAMEINFO top = s.Frames()[0];
                IDebugCodeContext2 code;
                top.m_pFrame.GetCodeContext(out code);
                IDebugDisassemblyStream2 stream;
                // The stream starts at the stopped code context, so its first instruction must lie
                // at the frame's address.
                Assert.Equal(VSConstants.S_OK, s.Engine.GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE.DSS_HUGE, code, out stream));
                DisassemblyData[] lines = new DisassemblyData[4];
                uint read;
                Assert.Equal(VSConstants.S_OK, stream.Read(4, enum_DISASSEMBLY_STREAM_FIELDS.DSF_ALL, out read, lines));
                Assert.True(read > 0);
                Assert.Equal(top.m_addrMin, Convert.ToUInt64(lines[0].bstrAddress, 16));
                Assert.False(string.IsNullOrEmpty(lines[0].bstrOpcode));

                // One instruction back, then on to the stopped one.
                Assert.Equal(VSConstants.S_OK, stream.Seek(enum_SEEK_START.SEEK_START_CODECONTEXT, code, 0, -1));
                Assert.Equal(VSConstants.S_OK, stream.Read(2, enum_DISASSEMBLY_STREAM_FIELDS.DSF_ALL, out read, lines));
                // Instruction sizes vary, so the test only checks that the instruction one back
                // lies below the stopped address.
                Assert.True(Convert.ToUInt64(lines[0].bstrAddress, 16) < top.m_addrMin);
                Assert.Equal(top.m_addrMin, Convert.ToUInt64(lines[1].bstrAddress, 16));
            }
        }

        [Fact]
        public void Utils_gives_other_parts_memory_registers_and_run_to_cursor()
        {
            using (Session s = LaunchToFirstLine())
            {
                byte[] written = { 0xA5, 0x5A };
                // Utils returns 0 on success. ReadMemory gives back chunks keyed by address, and
                // ordering them by key before joining rebuilds the bytes in address order.
                Assert.Equal(0, Utils.Instance.WriteMemory(Ram, written));
                System.Collections.Generic.Dictionary<uint, byte[]> read;
                Assert.Equal(0, Utils.Instance.ReadMemory(Ram, 2, out read));
                Assert.Equal(written, read.OrderBy(b => b.Key).SelectMany(b => b.Value).ToArray());

                byte[] value;
                Assert.Equal(0, Utils.Instance.ReadRegisters(Register, out value));
                Assert.NotEmpty(value);
                if (RegistersWritable)
                {
                    // ToArray copies the bytes, so flipping bit 0 leaves value as read, and the
                    // read-back must equal the changed copy.
                    byte[] changed = value.ToArray();
                    changed[0] ^= 0x01;
                    Assert.Equal(0, Utils.Instance.WriteRegister(Register, changed));
                    Assert.Equal(0, Utils.Instance.ReadRegisters(Register, out value));
                    Assert.Equal(changed, value);
                }

                Assert.NotEqual(0, Utils.Instance.GotoCursor(Source, 99999));
                // GotoCursor checks only that the line has code; the IDE's run-to-cursor runs there.
                Assert.Equal(0, Utils.Instance.GotoCursor(Source, LaterLine));
            }
        }
    }
}
