using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using IXBEREX.EvnoDex;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace EvnoDex.Tests
{
    // The test's own Visual Studio: the shell services, text buffers and views the C language
    // service and its package call.

    /// <summary>
    /// One COM object of the stand-in. It answers to every interface: a call named in On runs its
    /// handler (which fills the out arguments in place); any other call succeeds with zeros, and an
    /// out argument of interface type gets another such object.
    /// </summary>
    sealed class Com : RealProxy, IRemotingTypeInfo
    {
        public readonly Dictionary<string, Func<object[], object>> On = new Dictionary<string, Func<object[], object>>();
        public Com() : base(typeof(MarshalByRefObject))
        {
            TypeName = typeof(MarshalByRefObject).AssemblyQualifiedName;
            // IConnectionPointContainer: a connection point for the asked-for events that takes any sink
            On["FindConnectionPoint"] = a =>
            {
                Guid events = (Guid)a[0];
                var point = new Com();
                point.On["GetConnectionInterface"] = b => { b[0] = events; return 0; };
                point.On["Advise"] = b => { b[1] = 1u; return 0; };
                a[1] = point.GetTransparentProxy();
                return 0;
            };
        }
        public string TypeName { get; set; }
        public bool CanCastTo(Type t, object o) { return true; }
        public T As<T>() { return (T)GetTransparentProxy(); }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var m = (MethodInfo)call.MethodBase;
            object[] args = call.Args;
            Func<object[], object> h;
            object ret;
            if (On.TryGetValue(m.Name, out h))
            {
                ret = h(args);
                if (m.ReturnType == typeof(void)) ret = null;
            }
            else
            {
                ParameterInfo[] ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].IsOut && args[i] == null) args[i] = Zero(ps[i].ParameterType.GetElementType());
                ret = m.Name == "GetHashCode" ? 1 : m.Name == "Equals" ? (object)ReferenceEquals(args[0], GetTransparentProxy()) : Zero(m.ReturnType);
            }
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }

        static object Zero(Type t)
        {
            if (t == typeof(void) || t == typeof(string)) return null;
            if (t.IsInterface) return new Com().GetTransparentProxy();
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }
    }

    /// <summary>An open document: its text buffer (IVsTextLines) and one view on it.</summary>
    sealed class Doc
    {
        public readonly string Path;
        public List<string> Lines;
        public readonly IVsTextLines Buffer;
        public readonly IVsTextView View;
        public int CaretLine, CaretCol;
        public TextSpan[] Highlighted;
        public Source Source;

        public Doc(string path, string text)
        {
            Path = path;
            Lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            var buf = new Com();
            buf.On["GetLineCount"] = a => { a[0] = Lines.Count; return 0; };
            buf.On["GetLastLineIndex"] = a => { a[0] = Lines.Count - 1; a[1] = Lines[Lines.Count - 1].Length; return 0; };
            buf.On["GetLengthOfLine"] = a => { a[1] = Lines[(int)a[0]].Length; return 0; };
            buf.On["GetLineText"] = a => { a[4] = Text((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; };
            buf.On["GetSize"] = a => { a[0] = string.Join("\n", Lines).Length; return 0; };
            buf.On["GetPositionOfLineIndex"] = a => { a[2] = Pos((int)a[0], (int)a[1]); return 0; };
            buf.On["GetLineIndexOfPosition"] = a => { LineCol((int)a[0], out int l, out int c); a[1] = l; a[2] = c; return 0; };
            buf.On["ReplaceLines"] = a =>
            {
                string all = string.Join("\n", Lines), ins = Marshal.PtrToStringAuto((IntPtr)a[4], (int)a[5]);   // as Source.SetText wrote it (StringToCoTaskMemAuto)
                int s = Pos((int)a[0], (int)a[1]), e = Pos((int)a[2], (int)a[3]);
                Lines = (all.Substring(0, s) + ins + all.Substring(e)).Split('\n').ToList();
                return 0;
            };
            buf.On["GetData"] = a => { a[1] = Path; return 0; };   // IVsUserData: the buffer moniker
            buf.On["GetColorStateAtStartOfLine"] = a => { a[1] = StateAt((int)a[0]); return 0; };
            Buffer = buf.As<IVsTextLines>();

            var view = new Com();
            view.On["GetBuffer"] = a => { a[0] = Buffer; return 0; };
            view.On["GetCaretPos"] = a => { a[0] = CaretLine; a[1] = CaretCol; return 0; };
            view.On["SetCaretPos"] = a => { CaretLine = (int)a[0]; CaretCol = (int)a[1]; return 0; };
            view.On["GetLineAndColumn"] = a => { LineCol((int)a[0], out int l, out int c); a[1] = l; a[2] = c; return 0; };
            view.On["GetTextStream"] = a => { a[4] = Text((int)a[0], (int)a[1], (int)a[2], (int)a[3]); return 0; };
            view.On["HighlightMatchingBrace"] = a => { Highlighted = (TextSpan[])((TextSpan[])a[2]).Clone(); return 0; };
            View = view.As<IVsTextView>();
        }

        public IScanner Scanner;

        /// <summary>The colouring state at the start of a line, as the editor's colorizer keeps it.</summary>
        int StateAt(int line)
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

    /// <summary>
    /// The shell around the C language service: the package that sites it (its services are the
    /// text manager with the active view, DTE.ItemOperations.OpenFile, the code definition window),
    /// and the documents the editor opens, each with the language service's own source.
    /// </summary>
    sealed class Host : Package
    {
        public readonly Dictionary<Guid, object> Services = new Dictionary<Guid, object>();
        public readonly List<Doc> Docs = new List<Doc>();
        public readonly List<string> Opened = new List<string>();
        public readonly TestLanguageService Ls = new TestLanguageService();
        public Doc Active;
        public object CodeDefContext;

        public Host()
        {
            var tm = new Com();
            tm.On["GetActiveView"] = a => { a[2] = Active == null ? null : Active.View; return Active == null ? VSConstants.E_FAIL : 0; };
            Services[typeof(SVsTextManager).GUID] = tm.GetTransparentProxy();
            var ops = new Com();
            ops.On["OpenFile"] = a => { Active = Open((string)a[0]); return null; };
            var dte = new Com();
            dte.On["get_ItemOperations"] = a => ops.GetTransparentProxy();
            Services[typeof(SDTE).GUID] = dte.GetTransparentProxy();
            var cdv = new Com();
            cdv.On["SetContext"] = a => { CodeDefContext = a[0]; return 0; };
            Services[typeof(SVsCodeDefView).GUID] = cdv.GetTransparentProxy();
            Ls.SetSite(this);
        }

        protected override object GetService(Type t)
        {
            object s;
            if (t == typeof(Package)) return this;
            if (t == typeof(EVMERIALanguageService)) return Ls;
            return Services.TryGetValue(t.GUID, out s) ? s : null;
        }

        /// <summary>
        /// Opens a file in the editor (once) and makes it the active view. Under Mono the MPF
        /// Source constructor cannot run (its method-tip window needs COM marshalling Mono lacks),
        /// so the language service's EVMERIASource gets the buffer, colorizer and colour state
        /// that constructor would give it, and joins the service's list of open sources.
        /// </summary>
        public Doc Open(string path)
        {
            Opened.Add(path);
            Doc d = Docs.FirstOrDefault(x => x.Path == path);
            if (d == null)
            {
                d = new Doc(path, File.ReadAllText(path));
                Docs.Add(d);
                Type t = typeof(EVMERIALanguageService).Assembly.GetType("IXBEREX.EvnoDex.EVMERIASource");
                var src = (Source)FormatterServices.GetUninitializedObject(t);
                Set(typeof(Source), src, "service", Ls);
                Set(typeof(Source), src, "textLines", d.Buffer);
                Set(typeof(Source), src, "colorizer", Ls.GetColorizer(d.Buffer));
                Set(typeof(Source), src, "colorState", (IVsTextColorState)d.Buffer);
                Set(typeof(Source), src, "completionSet", new CompletionSet(Ls.GetImageList(), src));
                Set(t, src, "localService", Ls);
                ((List<Source>)typeof(LanguageService).GetField("sources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Ls)).Add(src);
                d.Source = src;
                d.Scanner = Ls.GetScanner(d.Buffer);
            }
            Active = d;
            return d;
        }

        static void Set(Type t, object o, string field, object value)
        {
            t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }
    }

    /// <summary>The C language service with the stand-in's editor preferences (no VS registry).</summary>
    class TestLanguageService : EVMERIALanguageService
    {
        LanguagePreferences prefs;
        public override LanguagePreferences GetLanguagePreferences()
        {
            if (prefs == null)
                prefs = new LanguagePreferences(Site, typeof(EVMERIALanguageService).GUID, Name) { AutoOutlining = true, ParameterInformation = true, AutoListMembers = true };
            return prefs;
        }
    }
}
