// Stand-in for Visual Studio's text editor as the language services use it: the text manager (the
// active view), the open documents (Doc.cs: text buffers and views over a file's lines), the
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
                }
                return VSConstants.S_OK;
            };
            // IConnectionPointContainer: the text manager's events, which a language service's preferences listen to
            tm.On["FindConnectionPoint"] = Doc.ConnectionPoint;
            TextManager = tm.Proxy;
            var cdv = new Com(typeof(IVsCodeDefView));
            cdv.On["SetContext"] = a => VSConstants.S_OK;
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
                Shell.Say("[editor] opened " + path + (ls == null ? "" : " (" + ls.Name + ")"));
            }
            Active = d;
            return d;
        }
    }
}
