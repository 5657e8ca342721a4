using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.VisualStudio.Project.Automation
{
    /// <summary>
    /// Represents the automation object for OAVSProjectItem and is returned
    /// for the VSProperty property on ProjectItem objects.
    /// </summary>
    [CLSCompliant(false), ComVisible(true)]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "OAVS")]
    public class OAVSProjectItem : VSLangProj.VSProjectItem
    {
        #region fields
        /// <summary>
        /// Every member reads this field at call time, so a node assigned later through FileNode
        /// takes effect for all of them.
        /// </summary>
        private FileNode fileNode;
        #endregion

        #region ctors
        /// <summary>
        /// Constructor for the OAVSProjectItem object.
        /// </summary>
        public OAVSProjectItem(FileNode fileNode)
        {
            // Goes through the public setter, the same path used to swap the node later.
            this.FileNode = fileNode;
        }
        #endregion

        #region VSLangProj.VSProjectItem

        /// <summary>
        /// Gets the Project containing the project item.
        /// </summary>
        public virtual EnvDTE.Project ContainingProject
        {
            get
            {
                // Null when the owning project's automation object is not an EnvDTE.Project.
                return this.fileNode.ProjectMgr.GetAutomationObject() as EnvDTE.Project;
            }
        }

        /// <summary>
        /// Gets the parent ProjectItem object of the project item or subproject item.
        /// </summary>
        public virtual EnvDTE.ProjectItem ProjectItem
        {
            get
            {
                return this.fileNode.GetAutomationObject() as EnvDTE.ProjectItem;
            }

        }

        /// <summary>
        /// Returns the automation object for the dte
        /// </summary>
        public virtual EnvDTE.DTE DTE
        {
            get
            {
                return (EnvDTE.DTE)this.fileNode.ProjectMgr.Site.GetService(typeof(EnvDTE.DTE));
            }
        }

        /// <summary>
        /// Runs the generator associted with the item.
        /// </summary>
        public virtual void RunCustomTool()
        {
            // Works on whichever node FileNode holds at the moment of the call.
            this.FileNode.RunGenerator();
        }
        #endregion

        #region helpers
        public FileNode FileNode
        {
            get { return this.fileNode; }
            set { this.fileNode = value; }
        }
        #endregion
    }
}
