// Stand-in for Visual Studio's text editor as the language services use it: the text manager (the
// active view), the open documents (Doc.cs: text buffers and views over a file's lines), each in a
// code window (with the dropdown bar a language service adds) and a document frame, the method tip
// window, the code definition window, and the language service of each file chosen by its extension
// from the packages' [ProvideLanguageExtension] registrations.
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
        /// <summary>What the code definition window shows: the context a language service last gave it (null: none).</summary>
        public IVsCodeDefViewContext CodeDefContext;
        /// <summary>The code definition window's tool window slot, the one Visual Studio gives it.</summary>
        public static readonly Guid CodeDefSlot = new Guid("588470CC-84F8-4A57-9AC4-86BCA0625FF4");
        /// <summary>Each open document's code window, its frame, and the dropdown bar a language service added to it.</summary>
        public readonly Dictionary<Doc, IVsCodeWindow> CodeWindows = new Dictionary<Doc, IVsCodeWindow>();
        public readonly Dictionary<Doc, IVsWindowFrame> DocFrames = new Dictionary<Doc, IVsWindowFrame>();
        public readonly Dictionary<Doc, DropdownBar> Bars = new Dictionary<Doc, DropdownBar>();
        /// <summary>The method tip windows made (ILocalRegistry.CreateInstance), with the method data each was given.</summary>
        readonly List<KeyValuePair<object, IVsMethodData>> tips = new List<KeyValuePair<object, IVsMethodData>>();

        public Editor(Shell shell)
        {
            this.shell = shell;
            var tm = new Com(typeof(IVsTextManager), typeof(IVsTextManager2), typeof(Microsoft.VisualStudio.OLE.Interop.IConnectionPointContainer));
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
            // GetUserPreferences2(pViewPrefs, pFramePrefs, pLangPrefs, pColorPrefs): a language's settings (Tools > Options > Text Editor), the defaults here.
            tm.On["GetUserPreferences2"] = a =>
            {
                var lang = a[2] as LANGPREFERENCES2[];
                if (lang != null)
                {
                    lang[0].uTabSize = lang[0].uIndentSize = 4;
                    lang[0].IndentStyle = vsIndentStyle.vsIndentStyleSmart;
                    // Auto list members, parameter information and the navigation bar: on, as Visual Studio has them by default.
                    lang[0].fAutoListMembers = lang[0].fAutoListParams = lang[0].fDropdownBar = 1;
                }
                return VSConstants.S_OK;
            };
            // IConnectionPointContainer: the text manager's events, which a language service's preferences listen to
            tm.On["FindConnectionPoint"] = Doc.ConnectionPoint;
            TextManager = tm.Proxy;
            var cdv = new Com(typeof(IVsCodeDefView));
            cdv.On["SetContext"] = a => { CodeDefContext = (IVsCodeDefViewContext)a[0]; return VSConstants.S_OK; };
            cdv.On["IsVisible"] = a => VSConstants.S_FALSE;
            // IsCodeDefView(pView, out pfIsCodeDefView): an editor's view is not the code definition window's.
            cdv.On["IsCodeDefView"] = a => { a[1] = 0; return VSConstants.S_OK; };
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
                Window(d);
                Shell.Say("[editor] opened " + path + (ls == null ? "" : " (" + ls.Name + ")"));
            }
            if (Active != d)
            {
                Active = d;
                // The document's view gets the focus: its event sinks (a language service's view filter) hear of it.
                foreach (IVsTextViewEvents e in d.ViewEvents.ToList())
                    e.OnSetFocus(d.View);
            }
            return d;
        }

        /// <summary>
        /// The document's code window (its primary view, and a dropdown bar manager) in a document frame;
        /// a language service's code window manager adorns it as Visual Studio has it do when the window opens.
        /// </summary>
        void Window(Doc d)
        {
            var cw = new Com(typeof(IVsCodeWindow), typeof(IVsDropdownBarManager));
            cw.On["GetPrimaryView"] = a => { a[0] = d.View; return VSConstants.S_OK; };
            cw.On["GetSecondaryView"] = a => { a[0] = null; return VSConstants.E_FAIL; };
            cw.On["GetLastActiveView"] = a => { a[0] = d.View; return VSConstants.S_OK; };
            cw.On["GetBuffer"] = a => { a[0] = d.Buffer; return VSConstants.S_OK; };
            // AddDropdownBar(cCombos, pClient): the bar is made and handed to its client.
            cw.On["AddDropdownBar"] = a =>
            {
                var bar = new DropdownBar((int)a[0], (IVsDropdownBarClient)a[1]);
                Bars[d] = bar;
                return ((IVsDropdownBarClient)a[1]).SetDropdownBar(bar.Com.As<IVsDropdownBar>());
            };
            cw.On["GetDropdownBar"] = a => { DropdownBar b; a[0] = Bars.TryGetValue(d, out b) ? b.Com.As<IVsDropdownBar>() : null; return VSConstants.S_OK; };
            cw.On["RemoveDropdownBar"] = a => { Bars.Remove(d); return VSConstants.S_OK; };
            CodeWindows[d] = cw.As<IVsCodeWindow>();
            var frame = new Com(typeof(IVsWindowFrame));
            frame.On["Show"] = a => { Open(d.Path); return VSConstants.S_OK; };
            // QueryViewInterface(riid, out ppv): the code window in the frame.
            frame.On["QueryViewInterface"] = a =>
            {
                if ((Guid)a[0] != typeof(IVsCodeWindow).GUID) return VSConstants.E_NOINTERFACE;
                a[1] = Marshal.GetIUnknownForObject(CodeWindows[d]);
                return VSConstants.S_OK;
            };
            DocFrames[d] = frame.As<IVsWindowFrame>();
            if (d.Language != null)
                ErrorHandler.ThrowOnFailure(new CodeWindowManager(d.Language, CodeWindows[d], d.Source).AddAdornments());
        }

        /// <summary>
        /// ILocalRegistry.CreateInstance(clsid, punkOuter, riid, dwFlags, out ppvObj): the editor's method tip
        /// window, which keeps the method data it is given.
        /// </summary>
        public object CreateInstance(object[] a)
        {
            if ((Guid)a[0] != typeof(VsMethodTipWindowClass).GUID) return unchecked((int)0x80040154);   // REGDB_E_CLASSNOTREG
            var tip = new Com(typeof(IVsMethodTipWindow), typeof(IVsTipWindow));
            tip.On["SetMethodData"] = b =>
            {
                tips.RemoveAll(t => ReferenceEquals(t.Key, tip.Proxy));
                tips.Add(new KeyValuePair<object, IVsMethodData>(tip.Proxy, (IVsMethodData)b[0]));
                return VSConstants.S_OK;
            };
            tip.On["Dismiss"] = b => VSConstants.S_OK;
            a[4] = Marshal.GetIUnknownForObject(tip.Proxy);
            return VSConstants.S_OK;
        }

        /// <summary>The method data of the tip window a view shows (null: none).</summary>
        public IVsMethodData MethodData(IVsTipWindow window)
        {
            return tips.Where(t => ReferenceEquals(t.Key, window)).Select(t => t.Value).FirstOrDefault();
        }
    }

    /// <summary>A code window's dropdown bar: it shows the entries its client gives for each combo when told to refresh.</summary>
    sealed class DropdownBar
    {
        public readonly Com Com = new Com(typeof(IVsDropdownBar));
        /// <summary>Each combo's entries and selected entry, as last shown.</summary>
        public readonly List<string>[] Entries;
        public readonly int[] Selected;

        public DropdownBar(int combos, IVsDropdownBarClient client)
        {
            Entries = Enumerable.Range(0, combos).Select(i => new List<string>()).ToArray();
            Selected = Enumerable.Repeat(-1, combos).ToArray();
            Com.On["GetClient"] = a => { a[0] = client; return VSConstants.S_OK; };
            Com.On["GetCurrentSelection"] = a => { a[1] = Selected[(int)a[0]]; return VSConstants.S_OK; };
            Com.On["SetCurrentSelection"] = a => { Selected[(int)a[0]] = (int)a[1]; return VSConstants.S_OK; };
            // RefreshCombo(iCombo, iNewSel): the combo reads its entries from the client again.
            Com.On["RefreshCombo"] = a =>
            {
                int combo = (int)a[0];
                uint count, type;
                IntPtr images;
                ErrorHandler.ThrowOnFailure(client.GetComboAttributes(combo, out count, out type, out images));
                Entries[combo].Clear();
                for (int i = 0; i < count; i++)
                {
                    string text;
                    client.GetEntryText(combo, i, out text);
                    Entries[combo].Add(text);
                }
                Selected[combo] = (int)a[1];
                return VSConstants.S_OK;
            };
        }
    }
}
