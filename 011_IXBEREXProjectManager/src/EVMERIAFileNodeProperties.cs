/*
 * Shows an EVMERIAFileNode in the Properties window and to automation. It offers a read-only URL
 * entry under the miscellaneous category, and its class name is taken from localized resources.
 */
using System;
using System.Text;
using Microsoft.VisualStudio.Project;
using LocDisplayNameAttribute = Microsoft.VisualStudio.Project.LocDisplayNameAttribute;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using System.Globalization;


using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;



namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Properties-window object for EVMERIAFileNode. It is ComVisible so automation can read it.
    /// </summary>
    [CLSCompliant(false)]
    [ComVisible(true)]
    public class EVMERIAFileNodeProperties : NodeProperties
    {
        #region Properties

        [AutomationBrowsable(true)]
        [SRCategoryAttribute(SR.Misc)]
        [LocDisplayName("URL")]
        [SRDescriptionAttribute("URL")]
        public string URL
        {
            get
            {
                // The value is read from the node on each access, so it follows renames.
                return this.Node.Url;
            }
        }
        #endregion

        #region ctors
        public EVMERIAFileNodeProperties(EVMERIAFileNode node)
            : base(node)
        {

        }
        #endregion

        #region overriden methods

        public override string GetClassName()
        {
            // The class name comes from the FileProperties resource for the current UI culture,
            // not from the node itself.
            return SR.GetString(SR.FileProperties, CultureInfo.CurrentUICulture);
        }

        #endregion
    }
}
