using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Designer for the device tab: the chip, its configuration word and crystal, and the target
    /// name, shown in a property grid through a GeneralPropertyPage (whose ChipEditor and
    /// ConfigEditor expect that page as the grid's object). Apply writes them to the project.
    /// </summary>
    [ComVisible(true)]
    [Guid("7C2E3F61-0D8B-4B5E-9E3A-2F4C8A1D6B90")]
    public class DevicePropertyDesigner : EVMERIAProjectDesigner
    {
        private GeneralPropertyPage page = new GeneralPropertyPage();
        private PropertyGrid grid = new PropertyGrid();

        public DevicePropertyDesigner()
        {
            this.control = new UserControl();
            this.control.Size = new System.Drawing.Size(550, 300);
            grid.Dock = DockStyle.Fill;
            grid.ToolbarVisible = false;
            grid.PropertyValueChanged += (s, e) => IsDirty = page.IsDirty;
            this.control.Controls.Add(grid);
            this.title = "器件";
        }

        protected override void BindProperties()
        {
            page.SetObjects(1, new object[] { ProjectMgr });
            grid.SelectedObject = page;
        }

        public override int Apply()
        {
            int result = page.Apply();
            IsDirty = page.IsDirty;
            return result;
        }
    }
}
