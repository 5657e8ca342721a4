/*
 * Property-grid object for a real folder node: it gives the folder's full path with a trailing
 * separator and a localized class name.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using LocDisplayNameAttribute = Microsoft.VisualStudio.Project.LocDisplayNameAttribute;

namespace IXBEREX.ProjectManager
{
    [CLSCompliant(false), ComVisible(true)]
    public class EVMERIAFolderNodeProperties : NodeProperties
    {
        #region Properties
        /// <summary>
        /// Listed in the grid under the Misc category but not browsable through automation.
        /// </summary>
        [SRCategoryAttribute(SR.Misc)]
        [LocDisplayName(SR.FullPath)]
        [SRDescriptionAttribute(SR.FullPathDescription)]
        [AutomationBrowsable(false)]
        public string FullPath
        {
            get
            {
                // The separator is appended only when it is missing, so D:\P\Src becomes D:\P\Src\
                // while D:\P\ is left as it is.
                string url = this.Node.GetMkDocument();

                // GetMkDocument() can return a path ending with Path.DirectorySeparatorChar if this is the folder node corresponding to the project node
                return url.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? url : url + Path.DirectorySeparatorChar;
            }
        }
        #endregion

        #region ctors
        public EVMERIAFolderNodeProperties(HierarchyNode node)
            : base(node)
        {
        }
        #endregion

        #region overridden methods
        public override string GetClassName()
        {
            // The class name is looked up in the localized resource table for the current UI
            // culture.
            return SR.GetString(SR.FolderProperties, CultureInfo.CurrentUICulture);
        }
        #endregion
    }
}
