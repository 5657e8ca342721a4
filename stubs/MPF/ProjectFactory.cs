// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// ProjectPackage (a Shell.Package that registers project factories) and ProjectFactory, which the
// shell asks to create or open a project file.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public abstract class ProjectPackage : Microsoft.VisualStudio.Shell.Package
    {
        /// <summary>The F1 help context of the product.</summary>
        public abstract string ProductUserContext { get; }
    }

    public abstract class ProjectFactory : IVsProjectFactory
    {
        private readonly Microsoft.VisualStudio.Shell.Package package;
        private Microsoft.VisualStudio.OLE.Interop.IServiceProvider site;

        protected ProjectFactory(Microsoft.VisualStudio.Shell.Package package)
        {
            this.package = package;
        }

        protected Microsoft.VisualStudio.Shell.Package Package { get { return package; } }

        protected abstract ProjectNode CreateProject();

        /// <summary>Makes the project node and loads (or, from a template, creates) the project file.</summary>
        protected virtual void CreateProject(string fileName, string location, string name, uint flags, ref Guid projectGuid, out IntPtr project, out int canceled)
        {
            ProjectNode node = CreateProject();
            node.Package = package;
            node.Load(fileName, location, name, flags, ref projectGuid, out canceled);
            project = Marshal.GetIUnknownForObject(node);
        }

        int IVsProjectFactory.CanCreateProject(string fileName, uint flags, out int canCreate)
        {
            canCreate = string.IsNullOrEmpty(fileName) ? 0 : 1;
            return VSConstants.S_OK;
        }

        int IVsProjectFactory.CreateProject(string fileName, string location, string name, uint flags, ref Guid iidProject, out IntPtr project, out int canceled)
        {
            CreateProject(fileName, location, name, flags, ref iidProject, out project, out canceled);
            return VSConstants.S_OK;
        }

        int IVsProjectFactory.SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider site)
        {
            this.site = site;
            return VSConstants.S_OK;
        }

        int IVsProjectFactory.Close()
        {
            site = null;
            return VSConstants.S_OK;
        }
    }
}
