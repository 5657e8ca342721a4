using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using EnvDTE;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Tool window with the function call stack of the stopped target (EVMERIA projects): one row
    /// per frame, innermost first, with the function and its module, as the debugger
    /// reports them.
    /// </summary>
    [Guid("8B5E2D74-C316-4A9F-B0E7-4D2A6F9C1B58")]
    public class StackInfoWindow : ToolWindowPane
    {
        private ListView control;

        public StackInfoWindow()
            : base(null)
        {
            this.Caption = Resources.StackInfoTitle;
            control = new ListView();
            control.View = View.Details;
            control.FullRowSelect = true;
            control.Columns.Add("函数", 160);
            control.Columns.Add("模块", 240);
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        public void SetCaption(string caption)
        {
            Caption = caption;
        }

        /// <summary>
        /// Reads the stack frames of the debugger's current thread again, on the control's UI
        /// thread.
        /// </summary>
        public void Refresh()
        {
            RefreshDataEventHandler refresh_handler = RefreshData;
            control.Invoke(refresh_handler, new object[] { this, EventArgs.Empty });
        }

        public void RefreshData(object sender, EventArgs e)
        {
            control.Items.Clear();
            DTE dte = GetService(typeof(DTE)) as DTE;
            if (dte == null || dte.Debugger.CurrentThread == null)
                return;
            foreach (StackFrame frame in dte.Debugger.CurrentThread.StackFrames)
            {
                ListViewItem item = new ListViewItem(frame.FunctionName);
                item.SubItems.Add(frame.Module);
                control.Items.Add(item);
            }
        }
    }
}
