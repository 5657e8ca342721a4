/*
 * Offers the voltage strings in a fixed drop-down list. Index starts at the given value and
 * changes only when OK is pressed with an entry selected, so a cancelled dialog keeps the old
 * index.
 */
using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>Chooses the programmer's supply voltage from the chip's list; Index is the choice.</summary>
    public class VoltageDialog : DialogForm
    {
        public ComboBox cmbVoltage;

        public VoltageDialog(string[] items, int index)
        {
            this.Text = Resource.VoltageSetting;
            cmbVoltage = AddRow(Resource.CurrentVoltage, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            cmbVoltage.Items.AddRange(items);
            // An index outside the list leaves nothing selected, and OK then shows an error until
            // an entry is chosen.
            if (index >= 0 && index < items.Length)
                cmbVoltage.SelectedIndex = index;
            Index = index;
        }

        public int Index { get; private set; }

        protected override void OnOK()
        {
            if (cmbVoltage.SelectedIndex < 0)
            {
                ShowError(Resource.InvalidValue);
                return;
            }
            Index = cmbVoltage.SelectedIndex;
            this.DialogResult = DialogResult.OK;
        }
    }
}
