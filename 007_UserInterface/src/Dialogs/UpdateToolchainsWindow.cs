/*
 * Lists tool chain names with check boxes. Init fills the list with every name checked, and after
 * the dialog GetCheckedItems returns the names still checked, in list order.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>Asks which installed tool chains an imported chip pack is copied into; all are checked at first.</summary>
    public class UpdateToolchainsWindow : DialogForm
    {
        public CheckedListBox lstToolchains;

        public UpdateToolchainsWindow()
        {
            this.Text = Resource.ImportToolchain;
            AddWide(new Label { Text = Resource.ToolchianTip, AutoSize = true });
            lstToolchains = AddWide(new CheckedListBox { Width = 300, Height = 120, CheckOnClick = true });
            btnOK.Text = Resource.InstallToolchain;
        }

        public void Init(List<string> toolchains)
        {
            // Clearing first keeps a second Init call from adding the names twice.
            lstToolchains.Items.Clear();
            foreach (string name in toolchains)
                lstToolchains.Items.Add(name, true);
        }

        public List<string> GetCheckedItems()
        {
            List<string> result = new List<string>();
            foreach (object item in lstToolchains.CheckedItems)
                result.Add(item.ToString());
            return result;
        }
    }
}
