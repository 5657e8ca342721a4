/*
 * Hosts an EEPROMGrid, constructed with the argument 256, in a Visual Studio tool window captioned
 * EEPROM. The Window property hands that grid to the shell, and SetData forwards to the grid's own
 * SetData.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using UserInterface;
using System.Runtime.InteropServices;

namespace IXBEREX.ProjectManager
{
    [Guid("230D20A3-0F7D-4451-A7F8-A9FEE0EAF131")]
    public class EEPROMWindow : ToolWindowPane
    {
        public EEPROMGrid control;

        public EEPROMWindow()
            : base(null)
        {
            base.Caption = "EEPROM";

            control = new EEPROMGrid(256);
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        public void SetSymbol()
        {
        }

        public void SetData()
        {
            control.SetData();
        }
    }
}
