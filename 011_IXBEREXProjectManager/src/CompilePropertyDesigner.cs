/*
 * Hosts the compile page of the project designer. The constructor creates a CompilePropertyControl
 * bound to this designer and sets the page title, and BindProperties passes the binding work on to
 * that control.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Project;
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using IXBEREX.EvnoDex;


namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// This class implements the compile page of the project designer,
    /// hosting a CompilePropertyControl.
    /// </summary>
    [Guid("32BDC86F-4705-4631-BDC2-B0B00880FB5D"), ComVisible(true)]
    public class CompilePropertyDesigner : EVMERIAProjectDesigner {

        public CompilePropertyDesigner() {
            control = new CompilePropertyControl(this);
            title = "编译";
        }

        /// <summary>
        /// The cast succeeds as long as control still holds the CompilePropertyControl created in
        /// the constructor.
        /// </summary>
        protected  override void BindProperties(){
            ((CompilePropertyControl)(object)control).BindProperties();
        }
   
  
    
    }

}
