// The start program's editor commands beside colors/complete/comment (Program.cs): what Visual
// Studio's editor asks of a file's language service when the user clicks at a brace, opens a file
// (its outlining), presses Enter, sets a breakpoint or picks a command of the editor's context menu.
//   outline <file>                   the regions the editor can collapse, from the opened file's first parse
//   braces <file> <line> <col>       a click there (line and column from 1): the brace pair highlighted
//   enter <file> <line> <col>        Enter there: the lines and the caret after it
//   validate <file> <line>           a breakpoint on the line: accepted (with its span) or refused
//   openheader <file> <line>         the context menu's Open Header File on the line: the file it opens
//   gotobrace <file> <line> <col>    the context menu's Go To Matching Brace there: where the caret goes
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;
using OLECMD = Microsoft.VisualStudio.OLE.Interop.OLECMD;
using OLECMDF = Microsoft.VisualStudio.OLE.Interop.OLECMDF;

namespace VSHost
{
    static partial class Program
    {
        /// <summary>The opened file's first parse (ParseReason.Check, as the source starts it at idle time), with the sink the editor reads its hidden regions from.</summary>
        static AuthoringSink Check(Doc d)
        {
            var sink = new AuthoringSink(ParseReason.Check, 0, 0, 100);
            d.Language.ParseSource(new ParseRequest(0, 0, new TokenInfo(), d.Source.GetText(), d.Path, ParseReason.Check, d.View, sink, true));
            return sink;
        }

        static string At(int line, int col) { return (line + 1) + ":" + (col + 1); }

        /// <summary>The regions the editor's outlining gets from the file's first parse (lines and columns from 1).</summary>
        static void Outline(string file)
        {
            Doc d = OpenDoc(file);
            AuthoringSink sink = Check(d);
            // As the source takes the parse's answer: the hidden regions go to the editor only when the sink says so.
            var regions = (ArrayList)typeof(AuthoringSink).GetField("hiddenRegions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sink);
            if (!sink.ProcessHiddenRegions || regions.Count == 0) { Say("[outline] none"); return; }
            foreach (NewHiddenRegion r in regions)
                Say("[outline] " + At(r.tsHiddenText.iStartLine, r.tsHiddenText.iStartIndex) + "-" + At(r.tsHiddenText.iEndLine, r.tsHiddenText.iEndIndex));
        }

        /// <summary>
        /// A left click at a place: the caret goes there and the click goes to the view filter
        /// (ECMD_LEFTCLICK), which asks the language service's parse thread for the brace pair there;
        /// the spans the view is told to highlight are printed.
        /// </summary>
        static void Braces(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            IOleCommandTarget filter = d.Filter;
            Check(d);
            d.Highlighted = null;
            d.View.SetSelection(int.Parse(a[1]) - 1, int.Parse(a[2]) - 1, int.Parse(a[1]) - 1, int.Parse(a[2]) - 1);
            Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
            filter.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.ECMD_LEFTCLICK, 0, IntPtr.Zero, IntPtr.Zero);
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (d.Language.IsParsing && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            if (d.Highlighted == null) { Say("[braces] none"); return; }
            Say("[braces] " + string.Join(" ", d.Highlighted.Select(s => At(s.iStartLine, s.iStartIndex))));
        }

        /// <summary>Enter at a place: the command goes through the view filter to the editor, which breaks the line; the two lines and the caret are printed.</summary>
        static void Enter(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            IOleCommandTarget filter = d.Filter;
            int line = int.Parse(a[1]) - 1, col = int.Parse(a[2]) - 1;
            d.View.SetSelection(line, col, line, col);
            Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
            ErrorHandler.ThrowOnFailure(filter.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.RETURN, 0, IntPtr.Zero, IntPtr.Zero));
            for (int i = line; i <= line + 1; i++)
                Say("[text] " + (i + 1) + ": " + d.Lines[i]);
            Say("[caret] " + At(d.CaretLine, d.CaretCol));
        }

        /// <summary>A breakpoint on a line: the debugger asks the file's language service (IVsLanguageDebugInfo) where it may bind.</summary>
        static void Validate(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            int line = int.Parse(a[1]) - 1;
            var span = new TextSpan[1];
            int hr = ((IVsLanguageDebugInfo)d.Language).ValidateBreakpointLocation(d.Buffer, line, 0, span);
            Say("[validate] " + (line + 1) + ": " + (hr == VSConstants.S_OK ? "accepted " + At(span[0].iStartLine, span[0].iStartIndex) + "-" + At(span[0].iEndLine, span[0].iEndIndex) : "refused"));
        }

        /// <summary>Open Header File from the editor's context menu on a line (the caret at its start).</summary>
        static void OpenHeader(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            int line = int.Parse(a[1]) - 1;
            d.View.SetSelection(line, 0, line, 0);
            ContextCommand(d, "openheader", EvnoDexCommands, 0x102);
            Say("[active] " + shell.Editor.Active.Path);
        }

        /// <summary>Go To Matching Brace from the editor's context menu with the caret at a place (after the file's first parse).</summary>
        static void GotoBrace(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            Check(d);
            d.View.SetSelection(int.Parse(a[1]) - 1, int.Parse(a[2]) - 1, int.Parse(a[1]) - 1, int.Parse(a[2]) - 1);
            if (ContextCommand(d, "gotobrace", EvnoDexCommands, 0x101))
                Say("[caret] " + At(d.CaretLine, d.CaretCol));
        }

        /// <summary>A double-click there: the view filter sees it first; printed is the selection it leaves (anchor-caret).</summary>
        static void DoubleClick(string args)
        {
            string[] a = args.Split(' ');
            Doc d = OpenDoc(a[0]);
            Check(d);
            int line = int.Parse(a[1]) - 1, col = int.Parse(a[2]) - 1;
            d.View.SetSelection(line, col, line, col);
            Guid group = typeof(VSConstants.VSStd2KCmdID).GUID;
            d.Filter.Exec(ref group, (uint)VSConstants.VSStd2KCmdID.DOUBLECLICK, 0, IntPtr.Zero, IntPtr.Zero);
            Say("[selection] " + At(d.AnchorLine, d.AnchorCol) + "-" + At(d.CaretLine, d.CaretCol));
        }

        static Guid EvnoDexCommands
        {
            get { return (Guid)typeof(IXBEREX.EvnoDex.EvnoDexPackage).Assembly.GetType("IXBEREX.EvnoDex.GuidList").GetField("guidEvnoDexCmdSet").GetValue(null); }
        }

        /// <summary>
        /// A command of the editor's context menu, routed as the shell routes it: its state from the
        /// view's command chain (the view filter first), then the chain runs it, and a command no
        /// one there handles goes to the package that owns its group.
        /// </summary>
        static bool ContextCommand(Doc d, string name, Guid group, uint id)
        {
            IOleCommandTarget filter = d.Filter;
            var status = new[] { new OLECMD { cmdID = id } };
            filter.QueryStatus(ref group, 1, status, IntPtr.Zero);
            if ((status[0].cmdf & (uint)OLECMDF.OLECMDF_ENABLED) == 0) { Say("[" + name + "] disabled"); return false; }
            int hr = filter.Exec(ref group, id, 0, IntPtr.Zero, IntPtr.Zero);
            if (hr != (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED) return true;
            Package package = packages.FirstOrDefault(p => (((System.IServiceProvider)p).GetService(typeof(System.ComponentModel.Design.IMenuCommandService)) as OleMenuCommandService)?.FindCommand(new System.ComponentModel.Design.CommandID(group, (int)id)) != null);
            if (package == null) throw new ArgumentException("no package handles " + name);
            ErrorHandler.ThrowOnFailure(((IOleCommandTarget)package).Exec(ref group, id, 0, IntPtr.Zero, IntPtr.Zero));
            Application.DoEvents();
            return true;
        }
    }
}
