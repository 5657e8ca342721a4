/*
 * Save-or-discard dialog: each button sets DialogResult, which closes the window and makes
 * ShowDialog return true (save) or false (don't save).
 */
using System.Windows;

namespace ProgramUI
{
    public partial class CloseHex : Window
    {
        public CloseHex()
        {
            InitializeComponent();
        }

        private void btn_OkSave_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog.
            this.DialogResult = true;
        }

        private void btn_NoSave_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
