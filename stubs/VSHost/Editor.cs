// Stand-in for Visual Studio's text editor as the language services use it: the text manager (the
// active view), text buffers (IVsTextLines) and views (IVsTextView) over a file's lines, the
// code definition window, and the language service of each file chosen by its extension from the
// packages' [ProvideLanguageExtension] registrations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VSHost
{
    sealed class Editor
    {
        readonly Shell shell;
        public readonly List<Doc> Docs = new List<Doc>();
        /// <summary>File extension (lower case, with the dot) → the language service that colours it.</summary>
        public readonly Dictionary<string, Func<LanguageService>> Languages = new Dictionary<string, Func<LanguageService>>();
        public Doc Active;
        public readonly object TextManager, CodeDefView;

        public Editor(Shell shell)
        {
            this.shell = shell;
            var tm = new Com(typeof(IVsTextManager), typeof(IVsTextManager2));
            // GetActiveView(fMustHaveFocus, pBuffer, out ppView)
            tm.On["GetActiveView"] = a => { a[2] = Active == null ? null : Active.View; return Active == null ? VSConstants.E_FAIL : VSConstants.S_OK; };
            tm.On["GetActiveView2"] = a => { a[3] = Active == null ? null : Active.View; return Active == null ? VSConstants.E_FAIL : VSConstants.S_OK; };
            // NavigateToLineAndColumn(pBuffer, guidDocViewType, iStartRow, iStartIndex, iEndRow, iEndIndex)
            tm.On["NavigateToLineAndColumn"] = a =>
            {
                Doc d = Docs.FirstOrDefault(x => ReferenceEquals(x.Buffer, a[0]));
                if (d == null) return VSConstants.E_FAIL;
                Active = d;
                d.CaretLine = (int)a[2];
                d.CaretCol = (int)a[3];
                Shell.Say("[editor] " + d.Path + ":" + (d.CaretLine + 1) + ":" + d.CaretCol);
                return VSConstants.S_OK;
            };
            TextManager = tm.Proxy;
            var cdv = new Com(typeof(IVsCodeDefView));
            cdv.On["SetContext"] = a => VSConstants.S_OK;
            cdv.On["IsVisible"] = a => VSConstants.S_FALSE;
            CodeDefView = cdv.Proxy;
        }

        public Doc Find(string path)
        {
            return Docs.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.Path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        }

        public LanguageService LanguageOf(string path)
        {
            Func<LanguageService> ls;
            return Languages.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out ls) ? ls() : null;
        }

        /// <summary>Opens a file in the editor (once) and makes its view the active one.</summary>
        public Doc Open(string path)
        {
            path = Path.GetFullPath(path);
            Doc d = Find(path);
            if (d == null)
            {
                d = new Doc(path, File.ReadAllText(path));
                Docs.Add(d);
                LanguageService ls = LanguageOf(path);
                if (ls != null) d.Attach(ls);
                Shell.Say("[editor] opened " + path + (ls == null ? "" : " (" + ls.Name + ")"));
            }
            Active = d;
            return d;
        }
    }

    /// <summary>An open document: its text buffer (IVsTextLines), one view on it, and the language service's source.</summary>
    sealed class Doc
    {
        public readonly string Path;
        public List<string> Lines;
        public readonly IVsTextLines Buffer;
        public readonly IVsTextView View;
        public readonly EnvDTE.Document DteDocument;
        public int CaretLine, CaretCol;
        public LanguageService Language;
        public Source Source;
        public IScanner Scanner;

        public Doc(string path, string text)
        {
            Path = path;
            Lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            var buf = new Com(typeof(IVsTextLines), typeof(IVsTextBuffer), typeof(IVsUserData), typeof(IVsTextColorState), typeof(Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer));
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
                return 0;
            };
            buf.On["GetData"] = a => { a[1] = Path; return 0; };   // IVsUserData: the buffer moniker
            buf.On["GetColorStateAtStartOfLine"] = a => { a[1] = StateAt((int)a[0]); return 0; };
            buf.On["GetLanguageServiceID"] = a => { a[0] = Language == null ? Guid.Empty : Language.GetType().GUID; return 0; };
            // IConnectionPointContainer: the buffer's events, which the source listens to
            buf.On["FindConnectionPoint"] = a =>
            {
                Guid events = (Guid)a[0];
                var point = new Com(typeof(Microsoft.VisualStudio.OLE.Interop.IConnectionPoint));
                point.On["GetConnectionInterface"] = b => { b[0] = events; return 0; };
                point.On["Advise"] = b => { b[1] = 1u; return 0; };
                point.On["Unadvise"] = b => 0;
                a[1] = point.Proxy;
                return 0;
            };
            Buffer = buf.As<IVsTextLines>();

            var view = new Com(typeof(IVsTextView));
            view.On["GetBuffer"] = a => { a[0] = Buffer; return 0; };
            view.On["GetCaretPos"] = a => { a[0] = CaretLine; a[1] = CaretCol; return 0; };
            view.On["SetCaretPos"] = a => { CaretLine = (int)a[0]; CaretCol = (int)a[1]; return 0; };
            view.On["GetLineAndColumn"] = a => { int l, c; LineCol((int)a[0], out l, out c); a[1] = l; a[2] = c; return 0; };
            view.On["GetTextStream"] = a => { a[4] = Text((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; };
            view.On["CenterLines"] = a => 0;
            view.On["EnsureSpanVisible"] = a => 0;
            view.On["SetSelection"] = a => { CaretLine = (int)a[2]; CaretCol = (int)a[3]; return 0; };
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
            Type t = ls.GetType().Assembly.GetTypes().FirstOrDefault(x => typeof(Source).IsAssignableFrom(x) && !x.IsAbstract) ?? typeof(Source);
            var src = (Source)FormatterServices.GetUninitializedObject(t);
            Set(typeof(Source), src, "service", ls);
            Set(typeof(Source), src, "textLines", Buffer);
            Set(typeof(Source), src, "colorizer", ls.GetColorizer(Buffer));
            Set(typeof(Source), src, "colorState", (IVsTextColorState)Buffer);
            Set(typeof(Source), src, "completionSet", new CompletionSet(ls.GetImageList(), src));
            foreach (FieldInfo f in t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (f.FieldType.IsInstanceOfType(ls)) f.SetValue(src, ls);
            ((List<Source>)typeof(LanguageService).GetField("sources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ls)).Add(src);
            Source = src;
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
