using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Tool window with the peripheral registers of a 32-bit chip (IntSFR): one tab per peripheral
    /// the project shows, read from the target while it is stopped.
    /// </summary>
    [Guid("6A4C1E93-2B7D-4F58-8E0A-9D3B5C7F1E26")]
    public class IntSFRWindow : ToolWindowPane
    {
        private IntSFR control;

        public IntSFRWindow()
            : base(null)
        {
            this.Caption = Resources.IntSFR;
            control = new IntSFR();
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        public void SetProjectNode(EVMERIAProjectNode node)
        {
            control.ProjectNode = node;
        }

        public void SetPeripherals(Dictionary<string, List<Configuration.Peripheral>> groups)
        {
            control.SetPeripherals(groups);
        }

        public void SetEdit(bool edit)
        {
            control.SetEdit(edit);
        }

        /// <summary>
        /// Every tab is read again when it is next shown.
        /// </summary>
        public void SetDirty()
        {
            control.SetDirty();
        }

        public void Reset()
        {
            control.Reset();
        }

        /// <summary>
        /// Reads the shown tab from the target again, on the control's UI thread (this is called
        /// from the debugger's memory callback thread too).
        /// </summary>
        public void Refresh()
        {
            RefreshDataEventHandler refresh_handler = RefreshData;
            control.Invoke(refresh_handler, new object[] { this, EventArgs.Empty });
        }

        public void RefreshData(object sender, EventArgs e)
        {
            control.RefreshCurrentTab();
        }
    }
}
