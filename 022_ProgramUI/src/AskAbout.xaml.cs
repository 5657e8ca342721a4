using System.Windows;

namespace ProgramUI
{
    // After a config word is set: download the image now (true) or not (false).
    public partial class AskAbout : Window
    {
        public AskAbout()
        {
            InitializeComponent();
        }

        private void Yes_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
        private void No_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
