using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// Fills a RAM range of the target with one byte through IDebugProcess.FillMemory. The caller
    /// sets start_addr, fill_range and max_addr, then SetRange; OK fills and closes with
    /// DialogResult.OK only when the target accepted the fill.
    /// </summary>
    public class FillRam : DialogForm
    {
        public int start_addr;
        public int fill_range;
        public int max_addr;

        public TextBox txtStart;
        public TextBox txtEnd;
        public TextBox txtValue;
        public Label lblRange;

        // 1: 8-bit chips (4 hex digits per address), 2: 32-bit chips (8 hex digits).
        private int digits;

        public FillRam(int type)
        {
            digits = type == 2 ? 8 : 4;
            this.Text = Resource.FillRam;
            lblRange = AddWide(new Label { AutoSize = true });
            txtStart = AddRow(Resource.StartAddr, new TextBox());
            txtEnd = AddRow(Resource.EndAddr, new TextBox());
            txtValue = AddRow(Resource.FilledValue, new TextBox { Text = "00" });
        }

        private string Hex(long value)
        {
            return value.ToString("X").PadLeft(digits, '0');
        }

        /// <summary>Shows the allowed range and proposes the whole of it.</summary>
        public void SetRange()
        {
            lblRange.Text = string.Format(Resource.RamRange, Hex(start_addr), Hex(max_addr));
            txtStart.Text = Hex(start_addr);
            txtEnd.Text = Hex(start_addr + fill_range - 1);
        }

        protected override void OnOK()
        {
            long start, end, value;
            if (!TryHex(txtStart.Text, out start) || !TryHex(txtEnd.Text, out end) || start > end)
            {
                ShowError(Resource.InvalidAddr);
                return;
            }
            if (start < start_addr || end > max_addr)
            {
                ShowError(string.Format(Resource.OutOfRange, Hex(start_addr), Hex(max_addr)));
                return;
            }
            if (!TryHex(txtValue.Text, out value) || value > 0xFF)
            {
                ShowError(Resource.InvalidValue);
                return;
            }
            WeldeLia.IDebugProcess process = draleLia.iDebugEngine.Utils.Instance.IDebugProcess;
            if (process == null || process.FillMemory((int)start, (int)(end - start + 1), (byte)value) != 0)
            {
                ShowError(Resource.FillFailed);
                return;
            }
            this.DialogResult = DialogResult.OK;
        }
    }
}
