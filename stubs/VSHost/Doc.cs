// Stand-in for a document open in Visual Studio's editor: its text buffer (IVsTextLines) and a view
// on it (IVsTextView) over the file's lines, and the language service's source joined to them. Kept
// in its own file so that tests/EvnoDex.Tests, which drives a language service in its own shell,
// compiles the same documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHost
{
    /// <summary>An open document: its text buffer (IVsTextLines), one view on it, and the language service's source.</summary>
    sealed class Doc
    {
        public readonly string Path;
        public List<string> Lines;
        public readonly IVsTextLines Buffer;
        public readonly IVsTextView View;
        public readonly EnvDTE.Document DteDocument;
        public int CaretLine, CaretCol;
        /// <summary>The selection's anchor (its other end is the caret).</summary>
        public int AnchorLine, AnchorCol;
        /// <summary>The first command filter a language service put on the view (its view filter), where the editor's commands go.</summary>
        public Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget Filter;
        /// <summary>The spans of the brace pair the language service last highlighted.</summary>
        public TextSpan[] Highlighted;
        public LanguageService Language;
        public Source Source;
        public IScanner Scanner;
        /// <summary>The view's event sinks (IVsTextViewEvents: a language service's view filter), told when the view gets focus.</summary>
        public readonly List<IVsTextViewEvents> ViewEvents = new List<IVsTextViewEvents>();
        /// <summary>The tip window the view last showed (UpdateTipWindow): a method tip's; null once it is dismissed.</summary>
        public IVsTipWindow TipWindow;
        /// <summary>The buffer's event sinks (IVsTextLinesEvents: the language service's source), told of each change of its text.</summary>
        public readonly List<IVsTextLinesEvents> LinesEvents = new List<IVsTextLinesEvents>();

        public Doc(string path, string text)
        {
            Path = path;
            Lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            var buf = new Com(typeof(IVsTextLines), typeof(IVsTextBuffer), typeof(IVsUserData), typeof(IVsTextColorState), typeof(Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer), typeof(IVsCompoundAction), typeof(IVsExpansion));
            buf.On["GetLineCount"] = a => { a[0] = Lines.Count; return 0; };
            buf.On["GetLastLineIndex"] = a => { a[0] = Lines.Count - 1; a[1] = Lines[Lines.Count - 1].Length; return 0; };
            buf.On["GetLengthOfLine"] = a => { a[1] = Lines[(int)a[0]].Length; return 0; };
            buf.On["GetLineText"] = a => { a[4] = Text((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; };
            buf.On["GetSize"] = a => { a[0] = Text().Length; return 0; };
            buf.On["GetPositionOfLineIndex"] = a => { a[2] = Pos((int)a[0], (int)a[1]); return 0; };
            buf.On["GetLineIndexOfPosition"] = a => { int l, c; LineCol((int)a[0], out l, out c); a[1] = l; a[2] = c; return 0; };
            buf.On["ReplaceLines"] = a =>
            {
                string all = Text(), ins = Marshal.PtrToStringAuto((IntPtr)a[4], (int)a[5]);
                int s = Pos((int)a[0], (int)a[1]), e = Pos((int)a[2], (int)a[3]);
                Lines = (all.Substring(0, s) + ins + all.Substring(e)).Split('\n').ToList();
                int l, c;
                LineCol(s + ins.Length, out l, out c);
                Changed((int)a[0], (int)a[1], (int)a[2], (int)a[3], l, c);
                return 0;
            };
            buf.On["GetData"] = a => { a[1] = Path; return 0; };   // IVsUserData: the buffer moniker
            buf.On["GetColorStateAtStartOfLine"] = a => { a[1] = StateAt((int)a[0]); return 0; };
            buf.On["ReColorizeLines"] = a => 0;   // the host colours lines when asked (StateAt)
            // IVsExpansion: the buffer takes code snippets (a view filter's expansion provider holds it); none is inserted here.
            // IVsCompoundAction: an edit of several lines (comment selection) is one undo step; the host keeps no undo.
            buf.On["OpenCompoundAction"] = a => 0;
            buf.On["CloseCompoundAction"] = a => 0;
            buf.On["AbortCompoundAction"] = a => 0;
            buf.On["GetLanguageServiceID"] = a => { a[0] = Language == null ? Guid.Empty : Language.GetType().GUID; return 0; };
            // IConnectionPointContainer: the buffer's events, which the source listens to
            buf.On["FindConnectionPoint"] = a =>
            {
                ConnectionPoint(a);
                if ((Guid)a[0] == typeof(IVsTextLinesEvents).GUID)
                    ((Com)System.Runtime.Remoting.RemotingServices.GetRealProxy(a[1])).On["Advise"] = b => { LinesEvents.Add((IVsTextLinesEvents)b[0]); b[1] = (uint)LinesEvents.Count; return 0; };
                return 0;
            };
            Buffer = buf.As<IVsTextLines>();

            var view = new Com(typeof(IVsTextView), typeof(Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer));
            view.On["GetBuffer"] = a => { a[0] = Buffer; return 0; };
            view.On["GetCaretPos"] = a => { a[0] = CaretLine; a[1] = CaretCol; return 0; };
            view.On["SetCaretPos"] = a => { CaretLine = (int)a[0]; CaretCol = (int)a[1]; return 0; };
            view.On["GetLineAndColumn"] = a => { int l, c; LineCol((int)a[0], out l, out c); a[1] = l; a[2] = c; return 0; };
            view.On["GetTextStream"] = a => { a[4] = Text((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; };
            view.On["CenterLines"] = a => 0;
            view.On["EnsureSpanVisible"] = a => 0;
            // SetSelection(iAnchorLine, iAnchorCol, iEndLine, iEndCol): the caret goes to the end.
            view.On["SetSelection"] = a => { AnchorLine = (int)a[0]; AnchorCol = (int)a[1]; CaretLine = (int)a[2]; CaretCol = (int)a[3]; return 0; };
            view.On["GetSelection"] = a => { a[0] = AnchorLine; a[1] = AnchorCol; a[2] = CaretLine; a[3] = CaretCol; return 0; };
            view.On["GetSelectionSpan"] = a =>
            {
                bool back = AnchorLine > CaretLine || (AnchorLine == CaretLine && AnchorCol > CaretCol);
                ((TextSpan[])a[0])[0] = back ? new TextSpan { iStartLine = CaretLine, iStartIndex = CaretCol, iEndLine = AnchorLine, iEndIndex = AnchorCol }
                    : new TextSpan { iStartLine = AnchorLine, iStartIndex = AnchorCol, iEndLine = CaretLine, iEndIndex = CaretCol };
                return 0;
            };
            view.On["GetSelectionMode"] = a => TextSelMode.SM_STREAM;
            // AddCommandFilter(pNewCmdTarg, out ppNextCmdTarg): a language service's view filter; the editor's own commands follow it.
            var editor = new Com(typeof(Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget));
            editor.On["QueryStatus"] = a => NotSupported;
            editor.On["Exec"] = a => (Guid)a[0] != typeof(Microsoft.VisualStudio.VSConstants.VSStd2KCmdID).GUID ? NotSupported
                : (uint)a[1] == (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.RETURN ? Return()
                : (uint)a[1] == (uint)Microsoft.VisualStudio.VSConstants.VSStd2KCmdID.TYPECHAR ? TypeChar((char)(ushort)Marshal.ReadInt64((IntPtr)a[3], 8)) : NotSupported;
            view.On["AddCommandFilter"] = a => { Filter = Filter ?? (Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget)a[0]; a[1] = editor.Proxy; return 0; };
            view.On["RemoveCommandFilter"] = a => 0;
            // HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans)
            view.On["HighlightMatchingBrace"] = a => { Highlighted = (TextSpan[])((TextSpan[])a[2]).Clone(); return 0; };
            // UpdateTipWindow(pTipWindow, dwFlags): a method tip shown (or moved) over the view, or dismissed (UTW_DISMISS).
            view.On["UpdateTipWindow"] = a => { TipWindow = ((uint)a[1] & (uint)TipWindowFlags.UTW_DISMISS) != 0 ? null : (IVsTipWindow)a[0]; return 0; };
            // IConnectionPointContainer: the view's events, which a language service's view filter listens to
            view.On["FindConnectionPoint"] = a =>
            {
                ConnectionPoint(a);
                if ((Guid)a[0] == typeof(IVsTextViewEvents).GUID)
                    ((Com)System.Runtime.Remoting.RemotingServices.GetRealProxy(a[1])).On["Advise"] = b => { ViewEvents.Add((IVsTextViewEvents)b[0]); b[1] = (uint)ViewEvents.Count; return 0; };
                return 0;
            };
            View = view.As<IVsTextView>();

            var dteDoc = new Com(typeof(EnvDTE.Document));
            dteDoc.On["get_FullName"] = a => Path;
            dteDoc.On["get_Name"] = a => System.IO.Path.GetFileName(Path);
            dteDoc.On["get_Saved"] = a => true;
            DteDocument = dteDoc.As<EnvDTE.Document>();
        }

        /// <summary>
        /// Joins the document to its language service: the service's scanner colours it, and the
        /// service's own Source subclass holds it. Mono cannot run the Source constructor (its
        /// method-tip window needs COM marshalling Mono lacks), so the source gets the buffer,
        /// colorizer and colour state that constructor would give it, and joins the service's
        /// list of open sources, as LanguageService.GetOrCreateSource leaves it.
        /// </summary>
        public void Attach(LanguageService ls)
        {
            Language = ls;
            // Visual Studio's GetCodeWindowManager initializes the service when it opens a code window.
            if (Initialized.Add(ls))
                ls.Initialize();
            Scanner = ls.GetScanner(Buffer);
            // The service's Source subclass: beside the service, or beside the service it derives from.
            Type t = null;
            for (Type s = ls.GetType(); t == null && s != typeof(LanguageService); s = s.BaseType)
                t = s.Assembly.GetTypes().FirstOrDefault(x => typeof(Source).IsAssignableFrom(x) && !x.IsAbstract);
            t = t ?? typeof(Source);
            var src = (Source)FormatterServices.GetUninitializedObject(t);
            Set(typeof(Source), src, "service", ls);
            Set(typeof(Source), src, "textLines", Buffer);
            Set(typeof(Source), src, "colorizer", ls.GetColorizer(Buffer));
            Set(typeof(Source), src, "colorState", (IVsTextColorState)Buffer);
            Set(typeof(Source), src, "completionSet", new CompletionSet(ls.GetImageList(), src));
            foreach (FieldInfo f in t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (f.FieldType.IsInstanceOfType(ls)) f.SetValue(src, ls);
            // It hears of the buffer's changes, as that constructor has it do.
            src.RegisterTextBufferEventHandlers(Buffer);
            ((List<Source>)typeof(LanguageService).GetField("sources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ls)).Add(src);
            // Its method tips: the MethodData that constructor would make, with the tip window from the shell's
            // local registry (where the shell has one), its pointer taken back by GetObjectForIUnknown, as Mono's
            // GetTypedObjectForIUnknown (which MethodData's constructor uses) cannot unwrap Mono's own COM wrapper.
            var registry = ls.Site.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SLocalRegistry)) as Microsoft.VisualStudio.Shell.Interop.ILocalRegistry3;
            if (registry != null)
            {
                Guid clsid = typeof(VsMethodTipWindowClass).GUID, iid = typeof(IVsMethodTipWindow).GUID;
                IntPtr unk;
                Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(registry.CreateInstance(clsid, null, ref iid, 1, out unk));
                var tip = (IVsMethodTipWindow)Marshal.GetObjectForIUnknown(unk);
                Marshal.Release(unk);
                var data = (MethodData)FormatterServices.GetUninitializedObject(typeof(MethodData));
                Set(typeof(MethodData), data, "provider", ls.Site);
                Set(typeof(MethodData), data, "methodTipWindow", tip);
                tip.SetMethodData(data);
                Set(typeof(Source), src, "methodData", data);
            }
            Source = src;
        }

        /// <summary>FindConnectionPoint(riid, out ppCP): a point for the asked-for events that takes any sink (the editor raises none).</summary>
        public static object ConnectionPoint(object[] a)
        {
            Guid events = (Guid)a[0];
            var point = new Com(typeof(Microsoft.VisualStudio.OLE.Interop.IConnectionPoint));
            point.On["GetConnectionInterface"] = b => { b[0] = events; return 0; };
            point.On["Advise"] = b => { b[1] = 1u; return 0; };
            point.On["Unadvise"] = b => 0;
            a[1] = point.Proxy;
            return 0;
        }

        const int NotSupported = unchecked((int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED);

        /// <summary>The editor's Enter: the line breaks at the caret, and the new line, with the caret, keeps the indent of the line above (block indent).</summary>
        object Return()
        {
            string line = Lines[CaretLine], indent = new string(line.TakeWhile(char.IsWhiteSpace).ToArray());
            Lines[CaretLine] = line.Substring(0, CaretCol);
            Lines.Insert(CaretLine + 1, indent + line.Substring(CaretCol));
            Changed(CaretLine, CaretCol, CaretLine, CaretCol, CaretLine + 1, indent.Length);
            CaretLine++;
            CaretCol = AnchorCol = indent.Length;
            AnchorLine = CaretLine;
            return 0;
        }

        /// <summary>A typed character: the editor puts it in at the caret, and the caret after it.</summary>
        object TypeChar(char ch)
        {
            Lines[CaretLine] = Lines[CaretLine].Insert(CaretCol, ch.ToString());
            Changed(CaretLine, CaretCol, CaretLine, CaretCol, CaretLine, CaretCol + 1);
            AnchorCol = ++CaretCol;
            AnchorLine = CaretLine;
            return 0;
        }

        /// <summary>A change of the text (from its start to its old end, now ending at the new end): the buffer's sinks hear of it.</summary>
        void Changed(int line, int col, int oldEndLine, int oldEndCol, int newEndLine, int newEndCol)
        {
            var change = new[] { new TextLineChange { iStartLine = line, iStartIndex = col, iOldEndLine = oldEndLine, iOldEndIndex = oldEndCol, iNewEndLine = newEndLine, iNewEndIndex = newEndCol } };
            foreach (IVsTextLinesEvents e in LinesEvents.ToList())
                e.OnChangeLineText(change, 1);
        }

        static readonly HashSet<LanguageService> Initialized = new HashSet<LanguageService>();

        static void Set(Type t, object o, string field, object value)
        {
            FieldInfo f = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null) f.SetValue(o, value);
        }

        /// <summary>The colouring state at the start of a line, as the editor's colorizer keeps it.</summary>
        public int StateAt(int line)
        {
            int state = 0;
            for (int i = 0; i < line && Scanner != null; i++)
            {
                Scanner.SetSource(Lines[i], 0);
                while (Scanner.ScanTokenAndProvideInfoAboutIt(new TokenInfo(), ref state)) { }
            }
            return state;
        }

        public string Text() { return string.Join("\n", Lines); }
        public string Text(int l1, int c1, int l2, int c2) { string t = Text(); return t.Substring(Pos(l1, c1), Pos(l2, c2) - Pos(l1, c1)); }
        public int Pos(int line, int col) { int p = 0; for (int i = 0; i < line; i++) p += Lines[i].Length + 1; return p + col; }
        public void LineCol(int pos, out int line, out int col)
        {
            line = 0;
            while (line < Lines.Count - 1 && pos > Lines[line].Length) { pos -= Lines[line].Length + 1; line++; }
            col = pos;
        }
    }
}
