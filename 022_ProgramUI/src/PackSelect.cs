/*
 * Lists the given package names in a dialog, with an OK button below that closes it with
 * DialogResult.OK.
 */
using System.Windows.Forms;

namespace ProgramUI
{
    // 封装选择: picks one of the package names that match the current chip.
    public class PackSelect : Form
    {
        public string current_chip;
        private ListBox list = new ListBox();

        public PackSelect(string[] chips)
        {
            Text = "封装选择";
            StartPosition = FormStartPosition.CenterParent;
            list.Dock = DockStyle.Fill;
            list.Items.AddRange(chips);
            // Preselecting the first entry means OK always yields a name, but an empty array makes
            // this line throw.
            list.SelectedIndex = 0;
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            // current_chip is set only by OK or Enter; closing the window another way leaves it
            // null.
            ok.Click += (s, e) => current_chip = (string)list.SelectedItem;
            Controls.Add(list);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
