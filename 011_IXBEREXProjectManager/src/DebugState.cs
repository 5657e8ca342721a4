using System.ComponentModel;
using System.Windows.Forms;

namespace iDebugger
{
    /// <summary>
    /// The state of a stopped 8-bit target as the debug state window shows it: the chip, the PSW
    /// flags, stack overflow and underflow, the bank (Section) and page (Segment) numbers, the A and
    /// B registers and the current and last PC.
    /// </summary>
    public class DebugStateSet
    {
        [Category("芯片")] [DisplayName("芯片")] [ReadOnly(true)]
        public string Chip { get; set; }

        [Category("PSW")] [ReadOnly(true)]
        public int C { get; set; }

        [Category("PSW")] [ReadOnly(true)]
        public int DC { get; set; }

        [Category("PSW")] [ReadOnly(true)]
        public int Z { get; set; }

        [Category("PSW")] [ReadOnly(true)]
        public int OV { get; set; }

        [Category("PSW")] [ReadOnly(true)]
        public int N { get; set; }

        [Category("堆栈")] [DisplayName("上溢")] [ReadOnly(true)]
        public bool Overflow { get; set; }

        [Category("堆栈")] [DisplayName("下溢")] [ReadOnly(true)]
        public bool Underflow { get; set; }

        [Category("存储")] [DisplayName("Bank")] [ReadOnly(true)]
        public int Section { get; set; }

        [Category("存储")] [DisplayName("Page")] [ReadOnly(true)]
        public int Segment { get; set; }

        [Category("寄存器")] [DisplayName("A")] [ReadOnly(true)]
        public string Reg_A { get; set; }

        [Category("寄存器")] [DisplayName("B")] [ReadOnly(true)]
        public string Reg_B { get; set; }

        [Category("寄存器")] [DisplayName("PC")] [ReadOnly(true)]
        public string CurrentPC { get; set; }

        [Category("寄存器")] [DisplayName("上一个PC")] [ReadOnly(true)]
        public string LastPC { get; set; }
    }

    /// <summary>
    /// The debug state window's control: pset shown in a property grid.
    /// </summary>
    public class DebugState : UserControl
    {
        public DebugStateSet pset = new DebugStateSet();
        private PropertyGrid grid = new PropertyGrid();

        public DebugState()
        {
            grid.Dock = DockStyle.Fill;
            grid.ToolbarVisible = false;
            grid.HelpVisible = false;
            Controls.Add(grid);
            ResetData();
            grid.SelectedObject = pset;
        }

        /// <summary>
        /// Every value back to zero (the chip stays).
        /// </summary>
        public void ResetData()
        {
            string chip = pset.Chip;
            pset = new DebugStateSet();
            pset.Chip = chip;
            pset.Reg_A = "0x0";
            pset.Reg_B = "0x0";
            pset.CurrentPC = "0x0";
            pset.LastPC = "0x0";
        }

        /// <summary>
        /// Shows the values of pset.
        /// </summary>
        public void RefreshGrid()
        {
            grid.SelectedObject = pset;
            grid.Refresh();
        }
    }
}
