using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// The areas a download writes (the adapter's "区域设置" byte, DebugConfig.OperateSetting):
    /// bit 0 program memory, bit 1 config word (option), bit 2 EEPROM. GetStatus returns the byte
    /// with the other bits as they were.
    /// </summary>
    public class OperationSetting : DialogForm
    {
        public CheckBox chkProgram;
        public CheckBox chkOption;
        public CheckBox chkEEPRom;

        private byte status;

        public OperationSetting()
        {
            status = new Configuration.DebugConfig().OperateSetting;
            this.Text = Resource.OperationSetting;
            chkProgram = AddWide(new CheckBox { Text = Resource.ProgramEnable, AutoSize = true, Checked = (status & 1) != 0 });
            chkOption = AddWide(new CheckBox { Text = Resource.OptionEnable, AutoSize = true, Checked = (status & 2) != 0 });
            chkEEPRom = AddWide(new CheckBox { Text = "EEPROM " + Resource.EEPRomEnable, AutoSize = true, Checked = (status & 4) != 0 });
        }

        public byte GetStatus()
        {
            int value = status & ~7;
            if (chkProgram.Checked) value |= 1;
            if (chkOption.Checked) value |= 2;
            if (chkEEPRom.Checked) value |= 4;
            return (byte)value;
        }
    }
}
