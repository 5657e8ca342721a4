/*
 * A tool window whose content is an OpenHeaderControl created in the constructor. Initialize
 * passes the service provider and the file list straight to that control, and Window exposes the
 * control to the shell.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;


namespace IXBEREX.EvnoDex
{
    [Guid("AAF8F71F-DAEB-4EFF-BA37-33557B326B3B")]
    public class OpenHeaderWindow : ToolWindowPane
    {
        private OpenHeaderControl headerResults = null;

        public OpenHeaderWindow()
            : base(null)
        {
            base.Caption = "打开头文件结果";

            headerResults = new OpenHeaderControl();
        }

        /// <summary>
        /// Returns the same control instance on every call.
        /// </summary>
        public override IWin32Window Window
        {
            get
            {
                return headerResults;
            }
        }

        public void Initialize(System.IServiceProvider svr,List<string> files)
        {
            headerResults.Initialize(svr,files);
        }
    }
}
