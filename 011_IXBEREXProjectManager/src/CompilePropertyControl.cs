using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Shows the compile property page (CompilePropertyPage, the options of the project's chip in
    /// the shell's property grid) inside the compile designer tab.
    /// </summary>
    public class CompilePropertyControl : UserControl
    {
        private CompilePropertyDesigner designer;
        private CompilePropertyPage page = new CompilePropertyPage();

        public CompilePropertyControl(CompilePropertyDesigner designer)
        {
            this.designer = designer;
            Size = new System.Drawing.Size(550, 300);
        }

        /// <summary>
        /// Reads the options of the designer's project into the page and shows it in this control.
        /// </summary>
        public void BindProperties()
        {
            page.SetObjects(1, new object[] { designer.ProjectMgr });
            RECT[] rect = { new RECT { left = 0, top = 0, right = Width, bottom = Height } };
            page.Activate(Handle, rect, 0);
        }
    }
}
