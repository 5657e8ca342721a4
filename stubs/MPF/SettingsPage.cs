// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// SettingsPage: a property page (IPropertyPage) that shows the page object in a property grid on a
// panel, reads the project's properties when objects are set and writes them back on Apply.
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Designer.Interfaces;
using Microsoft.VisualStudio.OLE.Interop;

namespace Microsoft.VisualStudio.Project
{
    /// <summary>The status a property page reports to its site.</summary>
    public enum PropPageStatus
    {
        Dirty = 0x1,
        Validate = 0x2,
        Clean = 0x4
    }

    [ComVisible(true)]
    public abstract class SettingsPage : IPropertyPage, IDisposable
    {
        private Panel panel;
        private bool active;
        private bool dirty;
        private IPropertyPageSite site;
        private ProjectNode project;
        private IVSMDPropertyGrid grid;
        private string name;

        [Browsable(false)]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        [Browsable(false)]
        public ProjectNode ProjectMgr { get { return project; } }

        [Browsable(false)]
        protected IVSMDPropertyGrid Grid { get { return grid; } }

        [Browsable(false)]
        protected Panel ThePanel { get { return panel; } }

        /// <summary>Changing it tells the page site (the property pages dialog) so Apply is enabled.</summary>
        [Browsable(false)]
        public bool IsDirty
        {
            get { return dirty; }
            set
            {
                if (dirty != value)
                {
                    dirty = value;
                    if (site != null) site.OnStatusChange((uint)(dirty ? PropPageStatus.Dirty : PropPageStatus.Clean));
                }
            }
        }

        protected abstract void BindProperties();

        protected abstract int ApplyChanges();

        /// <summary>The page is shown: a panel with a property grid (from the shell's property browser) is made in the parent window.</summary>
        public virtual void Activate(IntPtr parent, RECT[] pRect, int bModal)
        {
            if (panel == null)
            {
                if (pRect == null) throw new ArgumentNullException("pRect");
                panel = new Panel();
                panel.Size = new System.Drawing.Size(pRect[0].right - pRect[0].left, pRect[0].bottom - pRect[0].top);
                panel.Text = "Settings";
                panel.Visible = false;
                panel.Size = new System.Drawing.Size(550, 300);
                panel.CreateControl();
                // A parent window that is not a Windows Forms control gives null here, so the
                // panel is then placed in no window. The MPF SettingsPage instead reparents the
                // panel's native handle into the parent window with SetParent.
                Control parentControl = Control.FromHandle(parent);
                if (parentControl != null) parentControl.Controls.Add(panel);
            }
            if (grid == null && project != null && project.Site != null)
            {
                IVSMDPropertyBrowser pb = project.Site.GetService(typeof(IVSMDPropertyBrowser)) as IVSMDPropertyBrowser;
                if (pb != null)
                {
                    grid = pb.CreatePropertyGrid();
                    grid.GridSort = _PROPERTYGRIDSORT.PGSORT_CATEGORIZED | _PROPERTYGRIDSORT.PGSORT_ALPHABETICAL;
                    // As with the panel, the grid is only placed on the panel when its handle
                    // belongs to a Windows Forms control. MPF sets the grid's native parent to the
                    // panel directly.
                    Control gridControl = Control.FromHandle(grid.Handle);
                    if (gridControl != null)
                    {
                        gridControl.Parent = panel;
                        gridControl.Size = new System.Drawing.Size(544, 294);
                        gridControl.Location = new System.Drawing.Point(3, 3);
                        gridControl.Visible = true;
                    }
                }
            }
            active = true;
            Move(pRect);
        }

        public virtual void Deactivate()
        {
            if (panel != null)
            {
                panel.Dispose();
                panel = null;
            }
            grid = null;
            active = false;
        }

        public virtual void GetPageInfo(PROPPAGEINFO[] arrInfo)
        {
            if (arrInfo == null) throw new ArgumentNullException("arrInfo");
            PROPPAGEINFO info = new PROPPAGEINFO();
            info.cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO));
            info.dwHelpContext = 0;
            info.pszTitle = name;
            info.SIZE.cx = 550;
            info.SIZE.cy = 300;
            arrInfo[0] = info;
        }

        public virtual void Move(RECT[] arrRect)
        {
            if (arrRect == null || arrRect.Length == 0 || panel == null) return;
            RECT r = arrRect[0];
            panel.Location = new System.Drawing.Point(r.left, r.top);
            panel.Size = new System.Drawing.Size(r.right - r.left, r.bottom - r.top);
        }

        /// <summary>The objects are the project's node properties or configurations: the page reads the project from them.</summary>
        public virtual void SetObjects(uint count, object[] punk)
        {
            if (count == 0)
            {
                project = null;
                return;
            }
            if (punk == null) return;
            foreach (object o in punk)
            {
                NodeProperties np = o as NodeProperties;
                ProjectConfig config = o as ProjectConfig;
                HierarchyNode node = o as HierarchyNode;
                if (np != null) project = np.Node.ProjectMgr;
                else if (config != null) project = config.ProjectMgr;
                else if (node != null) project = node.ProjectMgr;
                if (project != null) break;
            }
            if (project != null) BindProperties();
            // Shown in the grid only while the page is active (Activate shows them).
            if (active && project != null) UpdateObjects();
        }

        /// <summary>The grid shows this page again.</summary>
        protected virtual void UpdateObjects()
        {
            if (grid != null && active)
            {
                IntPtr unk = Marshal.GetIUnknownForObject(this);
                try
                {
                    grid.SetSelectedObjects(1, new IntPtr[] { unk });
                    grid.Refresh();
                }
                finally
                {
                    Marshal.Release(unk);
                }
            }
        }

        public virtual void SetPageSite(IPropertyPageSite pPageSite)
        {
            site = pPageSite;
        }

        public virtual void Show(uint cmd)
        {
            if (panel != null) panel.Visible = cmd != 0;
        }

        public virtual int IsPageDirty()
        {
            return IsDirty ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        /// <summary>Writes the page's values to the project (ApplyChanges) when something changed.</summary>
        public virtual int Apply()
        {
            if (IsDirty) return ApplyChanges();
            return VSConstants.S_OK;
        }

        public virtual void Help(string pszHelpDir)
        {
        }

        public virtual int TranslateAccelerator(MSG[] pMsg)
        {
            // Every message is declined here. The MPF SettingsPage instead passes keyboard and
            // mouse messages to the panel through IsDialogMessage, so this stub does no dialog key
            // handling for the page.
            return VSConstants.S_FALSE;
        }

        public void Dispose()
        {
            Deactivate();
        }
    }
}
