/*
 * Abstract base for the property pages the shell hosts in the project designer. SetObjects takes
 * the project from the first object that yields one and only then calls the subclass's
 * BindProperties. Activate parents the control in the host window, creates it and sizes it through
 * Move. The IsDirty setter reports status to the site stored by SetPageSite, so changes made
 * before a site is set are not reported.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// A project designer page: an IPropertyPage that shows a UserControl (control) with the title
    /// (title). The control reads the project's properties in BindProperties and writes each change
    /// to the project at once, setting IsDirty; Apply then only clears the dirty state.
    /// </summary>
    [ComVisible(true)]
    public abstract class EVMERIAProjectDesigner : IPropertyPage
    {
        protected UserControl control;
        protected string title = "";

        private IPropertyPageSite site;
        private ProjectNode project;
        private bool dirty;

        public ProjectNode ProjectMgr
        {
            get { return project; }
        }

        public bool IsDirty
        {
            get { return dirty; }
            set
            {
                // Only a real change notifies the site, so setting the same value again sends no
                // status.
                if (dirty != value)
                {
                    dirty = value;
                    if (site != null)
                        site.OnStatusChange((uint)(dirty ? PropPageStatus.Dirty : PropPageStatus.Clean));
                }
            }
        }

        /// <summary>
        /// Fills the control from the project's properties.
        /// </summary>
        protected abstract void BindProperties();

        public virtual void SetPageSite(IPropertyPageSite pPageSite)
        {
            site = pPageSite;
        }

        /// <summary>
        /// The objects are the project's node properties or configurations: the project is taken
        /// from the first one and the control is filled.
        /// </summary>
        public virtual void SetObjects(uint cObjects, object[] ppunk)
        {
            // With no objects the project is cleared and BindProperties is skipped, so the control
            // keeps whatever it showed before.
            if (cObjects == 0 || ppunk == null)
            {
                project = null;
                return;
            }
            foreach (object o in ppunk)
            {
                if (o is NodeProperties)
                    project = ((NodeProperties)o).Node.ProjectMgr;
                else if (o is ProjectConfig)
                    project = ((ProjectConfig)o).ProjectMgr;
                else if (o is HierarchyNode)
                    project = ((HierarchyNode)o).ProjectMgr;
                // The first object that yields a project ends the loop, so later objects are
                // ignored.
                if (project != null)
                    break;
            }
            if (project != null)
                BindProperties();
        }

        public virtual void Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            // If the handle is not a WinForms control, the control is not parented, but it is
            // still created and sized.
            Control parent = Control.FromHandle(hWndParent);
            if (parent != null)
                parent.Controls.Add(control);
            control.CreateControl();
            Move(pRect);
        }

        public virtual void Deactivate()
        {
            if (control.Parent != null)
                control.Parent.Controls.Remove(control);
        }

        public virtual void GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            PROPPAGEINFO info = new PROPPAGEINFO();
            // cb must be the marshalled size of the struct in bytes for the COM caller.
            info.cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO));
            info.dwHelpContext = 0;
            info.pszDocString = null;
            info.pszHelpFile = null;
            info.pszTitle = title;
            // The reported size is the control's current size, e.g. 550x300 from the subclasses'
            // constructors.
            info.SIZE.cx = control.Width;
            info.SIZE.cy = control.Height;
            pPageInfo[0] = info;
        }

        public virtual void Show(uint nCmdShow)
        {
            control.Visible = nCmdShow != 0;
            if (control.Visible)
                control.Show();
        }

        public virtual void Move(RECT[] pRect)
        {
            // A null or empty rectangle leaves the control where it is.
            if (pRect == null || pRect.Length == 0)
                return;
            RECT r = pRect[0];
            control.Location = new System.Drawing.Point(r.left, r.top);
            // RECT holds edges, so left 10 and right 560 give a width of 550.
            control.Size = new System.Drawing.Size(r.right - r.left, r.bottom - r.top);
        }

        public virtual int IsPageDirty()
        {
            return IsDirty ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public virtual int Apply()
        {
            // Changes were already written to the project, so clearing the flag only tells the
            // site the page is clean.
            IsDirty = false;
            return VSConstants.S_OK;
        }

        public virtual void Help(string pszHelpDir)
        {
        }

        public virtual int TranslateAccelerator(MSG[] pMsg)
        {
            // S_FALSE leaves every keystroke for the host to handle.
            return VSConstants.S_FALSE;
        }
    }
}
