using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXBEREX.EvnoDex;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using VSHost;

namespace EvnoDex.Tests
{
    // The test's own Visual Studio: the shell services the C language service and its package
    // call, around the documents (text buffers and views) of the Visual Studio stand-in, and made
    // of its COM objects (stubs/VSHost/Doc.cs and Com.cs).

    /// <summary>
    /// The shell around the C language service: the package that sites it (its services are the
    /// text manager with the active view, DTE.ItemOperations.OpenFile),
    /// and the documents the editor opens, each with the language service's own source.
    /// </summary>
    sealed class Host : Package
    {
        public readonly Dictionary<Guid, object> Services = new Dictionary<Guid, object>();
        public readonly List<Doc> Docs = new List<Doc>();
        public readonly TestLanguageService Ls = new TestLanguageService();
        public Doc Active;

        public Host()
        {
            var tm = new Com(typeof(IVsTextManager));
            tm.On["GetActiveView"] = a => { a[2] = Active == null ? null : Active.View; return Active == null ? VSConstants.E_FAIL : 0; };
            Services[typeof(SVsTextManager).GUID] = tm.Proxy;
            var ops = new Com(typeof(EnvDTE.ItemOperations));
            ops.On["OpenFile"] = a => { Active = Open((string)a[0]); return null; };
            var dte = new Com(typeof(EnvDTE._DTE), typeof(EnvDTE.DTE));
            dte.On["get_ItemOperations"] = a => ops.Proxy;
            Services[typeof(SDTE).GUID] = dte.Proxy;
            Ls.SetSite(this);
        }

        protected override object GetService(Type t)
        {
            object s;
            if (t == typeof(Package)) return this;
            if (t == typeof(EVMERIALanguageService)) return Ls;
            return Services.TryGetValue(t.GUID, out s) ? s : null;
        }

        /// <summary>Opens a file in the editor (once), joined to the language service, and makes it the active view.</summary>
        public Doc Open(string path)
        {
            Doc d = Docs.FirstOrDefault(x => x.Path == path);
            if (d == null)
            {
                d = new Doc(path, File.ReadAllText(path));
                Docs.Add(d);
                d.Attach(Ls);
            }
            Active = d;
            return d;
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
