// The start program's commands for the C language service's jobs that take the result of its
// background parse (ParseTimer, run at idle time: give `idle` first), each as Visual Studio's editor
// asks for it. Lines and columns from 1.
//   quickinfo <file> <line> <col>   the mouse rests there: the view filter's data tip text
//   methodtip <file> <line> <col>   '(' typed there: the method tip the view shows
//   gotodef <file> <line> <col>     the context menu's Go To Definition there: the file and selection it goes to
//   findrefs <file> <line> <col>    the context menu's Find All References there: its result window (`show FindSymbolWindow`)
//   dropdowns <file> <line> <col>   the caret there, then idle time: the code window's dropdown bar (types, members)
//   codedef <file> <line> <col>     the Code Definition window open and a click there: what the window shows
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;

namespace VSHost
{
    static partial class Program
    {
        /// <summary>The document and the caret put at a place given as "file line col" (from 1).</summary>
        static Doc Caret(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            int line = int.Parse(a[1]) - 1, col = int.Parse(a[2]) - 1;
            d.View.SetSelection(line, col, line, col);
            return d;
        }

        /// <summary>
        /// Pumps the UI thread (where the language service's parse answers run) until the answer is
        /// there, or the parse thread has been idle for a second, at most 10 s.
        /// </summary>
        static void WaitForParse(Doc d, Func<bool> answered)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10), idle = DateTime.UtcNow.AddSeconds(1);
            while (!answered() && DateTime.UtcNow < end && DateTime.UtcNow < idle)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
                if (d.Language.IsParsing) idle = DateTime.UtcNow.AddSeconds(1);
            }
        }

        /// <summary>
        /// The mouse resting on a place: the editor asks the view filter (IVsTextViewFilter) for the data
        /// tip of the span there; the filter starts a QuickInfo parse and answers E_PENDING, and is asked
        /// again once the parse has answered.
        /// </summary>
        static void QuickInfo(string args)
        {
            Doc d = Caret(args);
            var filter = (IVsTextViewFilter)d.Filter;
            string text = null;
            int hr = VSConstants.E_PENDING;
            // As the editor's hover timer does: asked again while the answer is pending (at most 10 s).
            for (DateTime end = DateTime.UtcNow.AddSeconds(10); hr == VSConstants.E_PENDING && DateTime.UtcNow < end; )
            {
                var span = new[] { new TextSpan { iStartLine = d.CaretLine, iStartIndex = d.CaretCol, iEndLine = d.CaretLine, iEndIndex = d.CaretCol } };
                hr = filter.GetDataTipText(span, out text);
                if (hr == VSConstants.E_PENDING) WaitForParse(d, () => false);
            }
            Say("[quickinfo] " + (ErrorHandler.Succeeded(hr) && !string.IsNullOrEmpty(text) ? text : "none"));
        }

        /// <summary>
        /// '(' typed at a place: the character goes through the view's command chain (TYPECHAR), the
        /// editor puts it in, and the language service's source asks for a MethodTip parse; the tip
        /// window the view then shows is printed from its method data: the current overload and parameter.
        /// </summary>
        static void MethodTip(string args)
        {
            Doc d = Caret(args);
            IOleCommandTarget filter = d.Filter;
            d.TipWindow = null;
            IntPtr ch = Marshal.AllocCoTaskMem(16);
            try
            {
                Marshal.GetNativeVariantForObject((ushort)'(', ch);
                Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
                ErrorHandler.ThrowOnFailure(filter.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, ch, IntPtr.Zero));
            }
            finally { Marshal.FreeCoTaskMem(ch); }
            WaitForParse(d, () => d.TipWindow != null);
            IVsMethodData data = d.TipWindow == null ? null : shell.Editor.MethodData(d.TipWindow);
            if (data == null) { Say("[methodtip] none"); return; }
            int m = data.GetCurMethod(), p = data.GetCurrentParameter(m);
            Func<IntPtr, string> str = b => b == IntPtr.Zero ? "" : Marshal.PtrToStringBSTR(b);
            string delimiter = str(data.GetMethodText(m, MethodTextType.MTT_DELIMITER));
            string text = str(data.GetMethodText(m, MethodTextType.MTT_TYPEPREFIX)) + str(data.GetMethodText(m, MethodTextType.MTT_NAME))
                + str(data.GetMethodText(m, MethodTextType.MTT_OPENBRACKET))
                + string.Join(delimiter.Length > 0 ? delimiter : ", ", Enumerable.Range(0, data.GetParameterCount(m)).Select(i => str(data.GetParameterText(m, i, ParameterTextType.PTT_DECLARATION))))
                + str(data.GetMethodText(m, MethodTextType.MTT_CLOSEBRACKET));
            Say("[methodtip] " + (m + 1) + "/" + data.GetOverloadCount() + ": " + text
                + (p >= 0 && p < data.GetParameterCount(m) ? " | parameter: " + str(data.GetParameterText(m, p, ParameterTextType.PTT_DECLARATION)) : ""));
        }

        /// <summary>Go To Definition (013's command 259) from the editor's context menu: the file made active and the selection there.</summary>
        static void GotoDefinition(string args)
        {
            Doc d = Caret(args);
            if (!ContextCommand(d, "gotodef", EvnoDexCommands, 0x103)) return;
            Doc to = shell.Editor.Active;
            Say("[active] " + to.Path);
            Say("[selection] " + At(to.AnchorLine, to.AnchorCol) + "-" + At(to.CaretLine, to.CaretCol));
        }

        /// <summary>Find All References (013's command 256) from the editor's context menu; its result window shows the uses found.</summary>
        static void FindReferences(string args)
        {
            ContextCommand(Caret(args), "findrefs", EvnoDexCommands, 0x100);
        }

        /// <summary>
        /// A click at a place, then idle time: the language service brings the code window's dropdown
        /// bar in line with the caret (from its parse of the file's functions); each combo's entries
        /// are printed, the selected one marked with '*'.
        /// </summary>
        static void Dropdowns(string args)
        {
            Doc d = Caret(args);
            Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
            d.Filter.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.ECMD_LEFTCLICK, 0, IntPtr.Zero, IntPtr.Zero);
            Idle(1500);
            DropdownBar bar;
            if (!shell.Editor.Bars.TryGetValue(d, out bar)) { Say("[dropdown] none"); return; }
            for (int c = 0; c < bar.Entries.Length; c++)
                Say("[dropdown] " + c + ": " + string.Join(" | ", bar.Entries[c].Select((e, i) => i == bar.Selected[c] ? e + "*" : e)));
        }

        /// <summary>
        /// View > Code Definition Window (the shell's own tool window), then a click at a place: the
        /// view filter sees the window on screen and asks for a CodeSpan parse, which gives the window
        /// its context; printed is the definition the window shows.
        /// </summary>
        static void CodeDefinition(string args)
        {
            Frame f = shell.Frames.FirstOrDefault(x => x.Slot == Editor.CodeDefSlot);
            if (f == null) shell.Frames.Add(f = new Frame(shell, Editor.CodeDefSlot, 0, null, "Code Definition Window"));
            f.Com.As<IVsWindowFrame>().Show();
            Doc d = Caret(args);
            shell.Editor.CodeDefContext = null;
            Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
            d.Filter.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.ECMD_LEFTCLICK, 0, IntPtr.Zero, IntPtr.Zero);
            WaitForParse(d, () => shell.Editor.CodeDefContext != null);
            IVsCodeDefViewContext c = shell.Editor.CodeDefContext;
            uint count = 0, line, col;
            string file, symbol;
            if (c == null || c.GetCount(out count) != VSConstants.S_OK || count == 0) { Say("[codedef] none"); return; }
            c.GetFileName(0, out file);
            c.GetLine(0, out line);
            c.GetCol(0, out col);
            c.GetSymbolName(0, out symbol);
            Say("[codedef] " + symbol + ": " + file + ":" + At((int)line, (int)col));
        }
    }
}
