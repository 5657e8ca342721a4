using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using UserInterface;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Tool window with the run clock (007's RunClock): the cycles of the last step, read from the
    /// target when it breaks, and the step and total times they take at the crystal frequency.
    /// </summary>
    [Guid("3D8F6A52-9E41-4C7B-A2D5-6B1F0E8C9A37")]
    public class RunClockWindow : ToolWindowPane
    {
        private RunClock control;

        public RunClockWindow()
            : base(null)
        {
            this.Caption = "运行时钟";
            control = new RunClock();
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        public void SetCycle(string cycle)
        {
            control.SetCycle(cycle);
        }

        /// <summary>
        /// Works out the step time of the cycles set and adds it to the total.
        /// </summary>
        public void Calculate()
        {
            control.CalculateTime();
        }

        public void Reset()
        {
            control.Reset();
        }
    }
}
