using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace IXBEREX.EvnoDex
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("AAF8F71F-DAEB-4EFF-BA37-33557B326B3B")]
    public class OpenHeaderWindow : ToolWindowPane
    {
        private OpenHeaderControl headerResults;
        /// <summary>
        /// Standard constructor for the tool window.
        /// </summary>
        public OpenHeaderWindow() :
            base(null)
        {
            // Caption is the title the shell shows on this tool window's frame and tab.
            this.Caption = "打开头文件结果";

            // This is the user control hosted by the tool window; it is exposed to the base class 
            // using the Window property. Note that, even if this class implements IDispose, we are
            // not calling Dispose on this object. This is because ToolWindowPane calls Dispose on 
            // the object returned by the Window property.
            headerResults = new OpenHeaderControl();
        }

        /// <summary>
        /// The shell hosts whatever this returns, so it must keep returning the one control created
        /// in the constructor.
        /// </summary>
        public override IWin32Window Window
        {
            get
            {
                return headerResults;
            }
        }

        /// <summary>
        /// Hands the service provider and header paths straight to the control; the pane keeps no
        /// copy of either.
        /// </summary>
        public void Initialize(IServiceProvider svr, List<string> files)
        {
            headerResults.Initialize(svr, files);
        }
    }
}
