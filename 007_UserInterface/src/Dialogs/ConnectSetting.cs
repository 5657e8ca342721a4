using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>Chooses the debug adapter to connect to from the names the caller adds.</summary>
    public class ConnectSetting : DialogForm
    {
        public ListBox lstDevices;

        public ConnectSetting()
        {
            this.Text = Resource.DebugSetting;
            lstDevices = AddRow(Resource.DebugInterface, new ListBox { Width = 250, Height = 100 });
        }

        public void AddItem(string name)
        {
            lstDevices.Items.Add(name);
        }

        public void SetSelectedItem(object item)
        {
            lstDevices.SelectedItem = item;
        }

        public void SetSelectedItem(int index)
        {
            if (index >= 0 && index < lstDevices.Items.Count)
                lstDevices.SelectedIndex = index;
        }

        /// <summary>The chosen name, or "" when none is chosen.</summary>
        public string Selected
        {
            get { return lstDevices.SelectedItem == null ? "" : lstDevices.SelectedItem.ToString(); }
        }
    }
}
