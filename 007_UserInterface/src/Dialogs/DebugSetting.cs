using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// The debug options of an 8-bit project: verify after download, and whether interrupts are
    /// debugged (the box shows the inverse, "ignore interrupt"). When the chip's condition word
    /// decides the interrupt setting, the box shows it and cannot be changed.
    /// </summary>
    public class DebugSetting : DialogForm
    {
        public CheckBox chkVerify;
        public CheckBox chkIgnoreInterrupt;

        public DebugSetting()
        {
            this.Text = Resource.DebugSetting;
            chkVerify = AddWide(new CheckBox { Text = Resource.VerifyAfterDownload, AutoSize = true });
            chkIgnoreInterrupt = AddWide(new CheckBox { Text = Resource.IgnoreInterrupt, AutoSize = true });
        }

        public bool IsInterrupt { get; set; }
        public bool IsVerify { get; set; }

        public void SetCheckBox()
        {
            chkVerify.Checked = IsVerify;
        }

        public void SetInterrupt()
        {
            DebugInterruptState state;
            using (ConditionBreakpointForm form = new ConditionBreakpointForm())
            {
                state = form.GetInterrputState();
            }
            if (state == DebugInterruptState.None)
            {
                chkIgnoreInterrupt.Enabled = true;
                chkIgnoreInterrupt.Checked = !IsInterrupt;
            }
            else
            {
                chkIgnoreInterrupt.Enabled = false;
                chkIgnoreInterrupt.Checked = state == DebugInterruptState.SkipInterrupt;
            }
        }

        protected override void OnOK()
        {
            IsVerify = chkVerify.Checked;
            IsInterrupt = !chkIgnoreInterrupt.Checked;
            this.DialogResult = DialogResult.OK;
        }
    }
}
