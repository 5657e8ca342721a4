/*
 * Builds a COM-visible project designer page whose UI is a DebugPropertyControl; the constructor
 * creates that control around this designer, and property binding is handed straight to it.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Configuration;
using EnvDTE;
using EnvDTE80;
using IXBEREX.ProjectManager;
using iDebugger;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using WeldeLia;
using UserInterface;
using Debugger = iDebugger32.Debugger;
using Process = System.Diagnostics.Process;
using Microsoft.Win32;
using Microsoft.Build.Evaluation;
using System.Security;
using IXBEREX.LanguageService;

namespace IXBEREX.ProjectManager
{
    [ComVisible(true)]
    [Guid("D24A2F6F-57C0-42E3-A814-5A7BFDD6D470")]
    public class DebugPropertyDesigner : EVMERIAProjectDesigner
    {
        public DebugPropertyDesigner()
            : base()
        {
            control = new DebugPropertyControl(this);
            title = "调试";
        }

        /// <summary>
        /// The cast relies on control still holding the DebugPropertyControl created in the
        /// constructor; any other control type makes it throw InvalidCastException.
        /// </summary>
        protected override void BindProperties()
        {
            ((DebugPropertyControl)control).BindProperties();
        }
    }
}
