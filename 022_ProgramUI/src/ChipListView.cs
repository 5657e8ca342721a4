/*
 * Hosts a details-view list of chips with name, memory-size and pin-count columns.
 */
using System.Windows.Forms;

namespace ProgramUI
{
    /// <summary>
    /// ChipListView
    /// </summary>
    public partial class ChipListView : UserControl
    {
        public ChipListView()
        {
            InitializeComponent();
        }
    }
}
