/*
 * Automation wrapper that lets automation clients treat a filter node as a project item whose
 * children are the nodes beneath it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Project.Automation;
using Microsoft.VisualStudio.Project;

namespace IXBEREX.ProjectManager
{
    [CLSCompliant(false), ComVisible(true)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    public class OAFilterItem : OAProjectItem<EVMERIAFilterNode>
    {
        public OAFilterItem(OAProject project, EVMERIAFilterNode node)
            : base(project, node)
        {

        }

        /// <summary>
        /// Returns an instance of ProjectItems (Files under the folder) collection object.
        /// </summary>
        public override ProjectItems Collection
        {
            get
            {
                ProjectItems projectItems;

                // A new OAProjectItems over this node is built on every access; no collection is
                // cached here.
                projectItems = new OAProjectItems(this.Project, this.Node);

                return projectItems;
            }
        }

        public override ProjectItems ProjectItems
        {
            get
            {
                // ProjectItems forwards to Collection, so both give a fresh collection over the
                // same node.
                return this.Collection;
            }
        }

    }
}
