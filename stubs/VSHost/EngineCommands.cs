// The start program's commands for what Visual Studio's debugger windows ask of the debug engine
// (004) while the program is stopped: the Call Stack and Watch windows, the Memory window's
// write, the Disassembly window, deleting a breakpoint and Run To Cursor. Each makes the AD7 calls
// that window makes, on the stopped thread's frames; Run To Cursor goes first through the editor's
// view, as Visual Studio routes it.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio;
using System.Windows.Forms;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;
using OLECMD = Microsoft.VisualStudio.OLE.Interop.OLECMD;
using OLECMDF = Microsoft.VisualStudio.OLE.Interop.OLECMDF;

namespace VSHost
{
    static partial class Program
    {
        static IDebugProgram2 EngineProgram()
        {
            if (shell.Debugger.Engine == null || shell.Debugger.Thread == null) throw new InvalidOperationException("not debugging");
            return (IDebugProgram2)shell.Debugger.Engine;
        }

        /// <summary>The stopped thread's frames, innermost first (as the Call Stack window asks for them).</summary>
        static FRAMEINFO[] Frames()
        {
            EngineProgram();
            IEnumDebugFrameInfo2 frames;
            ErrorHandler.ThrowOnFailure(shell.Debugger.Thread.EnumFrameInfo(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME | enum_FRAMEINFO_FLAGS.FIF_STACKRANGE | enum_FRAMEINFO_FLAGS.FIF_FRAME, 10, out frames));
            uint count, fetched = 0;
            frames.GetCount(out count);
            var all = new FRAMEINFO[count];
            frames.Next(count, all, ref fetched);
            return all;
        }

        static string FileLine(string at, out int line)
        {
            int colon = at.LastIndexOf(':');
            line = int.Parse(at.Substring(colon + 1));
            return Path.GetFullPath(at.Substring(0, colon));
        }

        /// <summary>Call Stack window: each frame's function, address and, from its document context, file:line.</summary>
        static void Stack()
        {
            foreach (FRAMEINFO f in Frames())
            {
                string where = "";
                IDebugCodeContext2 code;
                IDebugDocumentContext2 doc;
                // The code context first: the frame's document context is made from it.
                if (f.m_pFrame.GetCodeContext(out code) == VSConstants.S_OK && f.m_pFrame.GetDocumentContext(out doc) == VSConstants.S_OK && doc != null)
                {
                    string file;
                    doc.GetName(enum_GETNAME_TYPE.GN_FILENAME, out file);
                    TEXT_POSITION[] begin = new TEXT_POSITION[1], end = new TEXT_POSITION[1];
                    doc.GetStatementRange(begin, end);
                    where = " at " + Path.GetFileName(file.Replace('\\', '/')) + ":" + (begin[0].dwLine + 1);
                }
                Say("[stack] " + f.m_bstrFuncName + " 0x" + f.m_addrMin.ToString("X8") + where);
            }
        }

        const enum_DEBUGPROP_INFO_FLAGS Shown = enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE
            | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;

        /// <summary>The text evaluated in the top frame's expression context, as the Watch and Memory windows do.</summary>
        static IDebugProperty2 Evaluate(string text, enum_PARSEFLAGS flags, out string error)
        {
            IDebugExpressionContext2 context;
            IDebugExpression2 expression;
            IDebugProperty2 property = null;
            uint at;
            ErrorHandler.ThrowOnFailure(Frames()[0].m_pFrame.GetExpressionContext(out context));
            int hr = context.ParseText(text, flags, 10, out expression, out error, out at);
            if (hr == VSConstants.S_OK) hr = expression.EvaluateSync(0, 5000, null, out property);
            if (hr != VSConstants.S_OK) { error = "0x" + hr.ToString("X8") + " " + error; return null; }
            return property;
        }

        /// <summary>Watch window: the expression's value and type (an error row when it cannot be evaluated).</summary>
        static void Watch(string text)
        {
            string error;
            IDebugProperty2 property = Evaluate(text, enum_PARSEFLAGS.PARSE_EXPRESSION, out error);
            if (property == null) { Say("[watch] " + text + ": error " + error); return; }
            var info = new DEBUG_PROPERTY_INFO[1];
            property.GetPropertyInfo(Shown, 10, 1000, null, 0, info);
            Say("[watch] " + info[0].bstrName + " = " + info[0].bstrValue + " (" + info[0].bstrType + ")"
                + ((info[0].dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR) != 0 ? " error" : ""));
        }

        /// <summary>
        /// Memory window: the address expression's memory context, the program's memory bytes written
        /// there (hex bytes) and read back as the window redraws.
        /// </summary>
        static void Poke(string args)
        {
            string[] a = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string error;
            IDebugProperty2 property = Evaluate(a[0], enum_PARSEFLAGS.PARSE_EXPRESSION, out error);
            IDebugMemoryContext2 at = null;
            if (property == null || property.GetMemoryContext(out at) != VSConstants.S_OK)
            {
                Say("[poke] " + a[0] + ": no memory context " + error);
                return;
            }
            var bytes = new byte[a.Length - 1];
            for (int i = 1; i < a.Length; i++) bytes[i - 1] = Convert.ToByte(a[i], 16);
            IDebugMemoryBytes2 memory;
            ErrorHandler.ThrowOnFailure(EngineProgram().GetMemoryBytes(out memory));
            int hr = memory.WriteAt(at, (uint)bytes.Length, bytes);
            var read = new byte[bytes.Length];
            uint count, unreadable = 0;
            memory.ReadAt(at, (uint)read.Length, read, out count, ref unreadable);
            var info = new CONTEXT_INFO[1];
            at.GetInfo(enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS, info);
            Say("[poke] " + info[0].bstrAddress + (hr == VSConstants.S_OK ? "" : " not written (" + hr + ")") + ": "
                + BitConverter.ToString(read, 0, (int)count).Replace("-", " "));
        }

        /// <summary>Disassembly window: instructions read from the top frame's code context on.</summary>
        static void Disassembly(string n)
        {
            IDebugCodeContext2 code;
            ErrorHandler.ThrowOnFailure(Frames()[0].m_pFrame.GetCodeContext(out code));
            IDebugDisassemblyStream2 stream;
            ErrorHandler.ThrowOnFailure(EngineProgram().GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE.DSS_HUGE, code, out stream));
            var lines = new DisassemblyData[n.Length == 0 ? 8 : int.Parse(n)];
            uint read;
            int hr = stream.Read((uint)lines.Length, enum_DISASSEMBLY_STREAM_FIELDS.DSF_ALL, out read, lines);
            if (hr != VSConstants.S_OK) Say("[disasm] 0x" + hr.ToString("X8"));
            for (int i = 0; i < read; i++)
                Say("[disasm] " + lines[i].bstrAddress + ": " + lines[i].bstrCodeBytes + " " + lines[i].bstrOpcode + " " + lines[i].bstrOperands);
        }

        static void Unbreak(string at)
        {
            int line;
            string file = FileLine(at, out line);
            Say("[breakpoint] " + Path.GetFileName(file) + ":" + line + (shell.Debugger.RemoveBreakpoint(file, line) ? " deleted" : " none"));
        }

        /// <summary>
        /// Run To Cursor as Visual Studio routes it: the file open in the editor with the caret at the
        /// line's start, the command (VSStd97 RunToCursor) into the view's command chain, its state
        /// first (a language service's view filter may hide it) and then the chain runs it; what no
        /// one there handles goes on to the debugger's own Run To Cursor. A run the chain starts is
        /// waited for as the debugger's is.
        /// </summary>
        static void RunTo(string at)
        {
            int line;
            string file = FileLine(at, out line);
            Doc d = OpenDoc(file);
            d.View.SetSelection(line - 1, 0, line - 1, 0);
            IOleCommandTarget filter = d.Filter;
            Guid group = typeof(VSConstants.VSStd97CmdID).GUID;
            uint id = (uint)VSConstants.VSStd97CmdID.RunToCursor;
            var status = new[] { new OLECMD { cmdID = id } };
            if (filter.QueryStatus(ref group, 1, status, IntPtr.Zero) == VSConstants.S_OK && (status[0].cmdf & (uint)OLECMDF.OLECMDF_ENABLED) == 0)
            {
                Say("[runto] disabled");
                return;
            }
            int from = shell.Debugger.EventCount, raised = shell.Raised;
            int hr = filter.Exec(ref group, id, 0, IntPtr.Zero, IntPtr.Zero);
            Application.DoEvents();
            if (hr == (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED)
            {
                DebuggerRunTo(file, line);
                return;
            }
            if (shell.Raised == raised && shell.Debugger.Mode != DBGMODE.DBGMODE_Run) return;
            string e = WaitPumping(from, "Breakpoint", "Break", "StepComplete");
            Say(e == null ? "[stopped] no (still running)" : "[stopped] " + shell.Debugger.Where());
        }

        /// <summary>
        /// The debugger's own Run To Cursor: the engine's code context for the line, a breakpoint
        /// there for this run only, run, and the breakpoint deleted once the program stops.
        /// </summary>
        static void DebuggerRunTo(string file, int line)
        {
            IEnumDebugCodeContexts2 codes;
            var one = new IDebugCodeContext2[1];
            uint fetched = 0;
            int hr = EngineProgram().EnumCodeContexts(new LineRequest(file, line), out codes);
            if (hr != VSConstants.S_OK || codes.Next(1, one, ref fetched) != VSConstants.S_OK || fetched == 0)
            {
                Say("[runto] " + Path.GetFileName(file) + ":" + line + " has no code (0x" + hr.ToString("X8") + ")");
                return;
            }
            IDebugPendingBreakpoint2 bp;
            ErrorHandler.ThrowOnFailure(shell.Debugger.Engine.CreatePendingBreakpoint(new CodeRequest(one[0]), out bp));
            bp.Enable(1);
            if (bp.Bind() != VSConstants.S_OK) { Say("[runto] not bound"); return; }
            Stopped(shell.Debugger.Continue, "Breakpoint", "Break", "StepComplete");
            bp.Delete();
        }
    }
}
