/*
 * Registers a COM-visible property page that pairs a DebugPropertyControl with the title of the
 * debug tab.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Designer for the debug property tab
    /// </summary>
    [ComVisible(true)]
    [Guid("D24A2F6F-57C0-42E3-A814-5A7BFDD6D470")]
    public class DebugPropertyDesigner : EVMERIAProjectDesigner
    {
        #region constructor
        public DebugPropertyDesigner()
        {
            this.control = new DebugPropertyControl(this);
            this.title = "调试";
        }
        #endregion

        #region nonpublic methods
        /// <summary>
        /// Binding is delegated to the control, which loads the project's stored values.
        /// </summary>
        protected override void BindProperties()
        {
            (this.control as DebugPropertyControl).BindProperties();
        }
        #endregion
    }
}
