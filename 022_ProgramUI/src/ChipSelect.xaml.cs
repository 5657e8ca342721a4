/*
 * Lets the user pick a chip from the list that ChipManagement supplies and shows the ROM and RAM
 * size of the chip currently selected. When the window loads, it fills the combo box, restores the
 * last saved chip and shows its sizes; each later selection change refreshes the sizes. OK writes
 * the choice into ChipManagement, saves it and closes with DialogResult true, after which callers
 * can read Curchip. Cancel closes with DialogResult false and leaves the saved chip unchanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ProgramUI
{
    /// <summary>
    /// 交互逻辑
    /// ChipSelect.xaml 的交互逻辑
    /// </summary>
    public partial class ChipSelect : Window
    {
        private ChipManagement chip_manage;
        /// <summary>
        /// Marker meaning no chip is known yet; ChipSelect_Load compares against this exact text.
        /// </summary>
        private String cur_chip = "$defaultchip$";
        public ChipSelect(ModelDll model)
        {
            InitializeComponent();
            chip_manage = new ChipManagement(model);
        }
        public String Curchip {
            get { return cur_chip;}
            set { cur_chip = value; }
        }
        /// <summary>
        /// Names not in ChipArray are ignored. ChipSelect_Load later overwrites cur_chip with the
        /// saved chip, so a value set here before the window loads does not decide the first
        /// selection.
        /// </summary>
        public void SetCurrentChip(String chip) {
            if (chip_manage.ChipArray.Contains(chip))
            {
                cur_chip = chip;
            }
        }
        private void Selected_OK_Click(object sender, RoutedEventArgs e)
        {
            // Takes the text of the chosen item, then hands it to ChipManagement both as the
            // current chip and as the one saved for the next load.
            cur_chip = cmbChipList.Items[cmbChipList.SelectedIndex].ToString();
            chip_manage.CurrentChip=cur_chip;
            chip_manage.SaveLastChip(cur_chip);
            this.DialogResult = true;
            this.Close();
        }

        private void Selected_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void ChipSelect_Load(object sender, RoutedEventArgs e)
        {
            cur_chip = chip_manage.LoadLastChip();
            String[] chipArray = chip_manage.ChipArray;
            foreach (String chip in chipArray) {
                cmbChipList.Items.Add(chip);
            }
            // The placeholder means no chip has been saved, so the first chip is selected. If a
            // saved chip is no longer in the list, the first chip is selected instead.
            if (cur_chip == "$defaultchip$")
            {
                cmbChipList.SelectedIndex = 0;
            }
            else
            {
                cmbChipList.SelectedIndex = Math.Max(0, cmbChipList.Items.IndexOf(cur_chip));
            }
            ShowChipInfo();
        }



        public void ShowChipInfo() {
            // GetChipInfo returns a string array for the selected name. Element 0 is shown as the
            // ROM size. Element 20, when not empty, is shown as the RAM size in place of element
            // 1; for example, "256" at index 20 shows "RamSize: 256 bytes" whatever index 1 holds.
            String[] chipinfo = chip_manage.GetChipInfo(cmbChipList.Items[cmbChipList.SelectedIndex].ToString());
            if (chipinfo[20] == "")
            {
                rom_info.Content = String.Format("RomSize: {0} words", chipinfo[0]);
                ram_info.Content = String.Format("RamSize: {0} bytes", chipinfo[1]);
            }
            else {
                rom_info.Content = String.Format("RomSize: {0} words", chipinfo[0]);
                ram_info.Content = String.Format("RamSize: {0} bytes", chipinfo[20]);
            }           
        }

        private void cmbChipList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowChipInfo();
        }
    }
}
