#define CODE_ANALYSIS
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace Microsoft.VisualStudio.Project.Automation
{
    /// <summary>
    /// Represents the automatable object associated with a ReferenceNode
    /// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [CLSCompliant(false), ComVisible(true)]
    public class OAReferenceItem : OAProjectItem<ReferenceNode>
    {

        #region ctors
        /// <summary>
        /// constructs an instance of the class
        /// </summary>
        public OAReferenceItem(OAProject project, ReferenceNode node) : base(project, node) { }

        #endregion ctors

        #region overridden methods
		/// <summary>
		/// References cannot be removed through automation, so this always throws
		/// InvalidOperationException and the node stays in the project.
		/// </summary>
		public override void Delete() {
			throw new InvalidOperationException();
		}

        /// <summary>
        /// Opening a reference in a window is not supported for any view kind.
        /// </summary>
        public override EnvDTE.Window Open(string viewKind)
        {
			throw new InvalidOperationException();
        }

		public override string Name {
			get {
				return base.Name;
			}
			// Reading the name is passed to the base, but renaming a reference through automation
			// always throws.
			set {
				throw new InvalidOperationException();
			}
		}

        /// <summary>
        /// Overridden method. Creates a collection based on the hierarchy this
        /// nodes is located.
        /// </summary>
        /// <value>The parent folder node.</value>
        /// <devdoc>We need to implement this method for the sake of polymorphism.
        /// This way we treat subitems of projects/folders uniformly.
        /// </devdoc>		
        public override EnvDTE.ProjectItems Collection
        {
            get
            {
                // We need to return a collection from the parent node, if one exists
                ReferenceContainerNode parentNode = this.Node.Parent as ReferenceContainerNode;
                // Only a reference container parent is expected to expose an OAReferenceFolderItem
                // to borrow ProjectItems from; any other parent gives null.
                if(parentNode != null)
                    return ((OAReferenceFolderItem)parentNode.GetAutomationObject()).ProjectItems;
                return null;

            }
        }


        #endregion

    }
}
