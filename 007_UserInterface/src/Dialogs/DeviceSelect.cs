using System;
using System.Windows.Forms;
using Configuration;

namespace UserInterface
{
    /// <summary>
    /// Chooses the chip of a project from the chips the chip files offer for its project type
    /// (ChipConfig.GetUsefulChips); shows the chosen chip's sizes and programmers. OK sets CurChip.
    /// </summary>
    public class DeviceSelect : DialogForm
    {
        public ListBox lstChips;
        public Label lblInfo;

        private ChipConfig chip_config = new ChipConfig();

        public DeviceSelect(string chip, string project_type)
        {
            CurChip = chip;
            this.Text = Resource.ChipList;
            lstChips = AddRow(Resource.ChipName, new ListBox { Width = 200, Height = 150 });
            lblInfo = AddRow(Resource.ChipInfo, new Label { AutoSize = true });
            lstChips.SelectedIndexChanged += (s, e) => ShowInfo();
            lstChips.Items.AddRange(chip_config.GetUsefulChips(project_type));
            lstChips.SelectedItem = chip;
        }

        /// <summary>The chip the project has, or the one chosen once OK was pressed.</summary>
        public string CurChip { get; private set; }

        private void ShowInfo()
        {
            if (lstChips.SelectedItem == null)
            {
                lblInfo.Text = "";
                return;
            }
            string name = lstChips.SelectedItem.ToString();
            string[] info = chip_config.GetChipInfo(name);
            lblInfo.Text = "ROM: " + info[0] + "\nRAM: " + info[1] + "\nPins: " + info[2]
                + "\n" + Resource.SupportedDevice + ": " + string.Join(", ", chip_config.GetChipDeviceInfo(name));
        }

        protected override void OnOK()
        {
            if (lstChips.SelectedItem == null)
            {
                ShowError(Resource.NoChipSelected);
                return;
            }
            CurChip = lstChips.SelectedItem.ToString();
            this.DialogResult = DialogResult.OK;
        }
    }
}
