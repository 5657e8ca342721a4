// The start program's project commands: what Visual Studio does for New Project, the edits of the
// project tree in Solution Explorer (each node command after its status, as the context menu gives
// it), File > Save All, and the project's Properties dialog:
//   new <type> <folder> <name>     a project of the type from its template (IVsSolution.CreateProject → the factory)
//   add filter <name> [to <node>]  Add Filter on the node (the project when none), then the new filter's label is typed
//   add new <name> [to <node>]     Add New Item: the dialog's blank file under the name
//   add <file> [to <node>]         Add Existing Item: the file picked in the dialog
//   rename <node> to <name>        Rename: the name typed as the node's label
//   remove <node>                  Remove (a question the node asks is answered with its default button)
//   save                           save the open projects
//   pages [<page> <field>=<value> ...]  the project's property pages and their controls; with values,
//                                  the page's controls (by name) or grid rows get them and OK applies the pages
// A node is named by its captions from the project node, joined with '/' ("Source Files/main.c").
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VSHost
{
    static partial class Program
    {
        /// <summary>New Project: the type's template beside the package, created through the solution in the folder under the name.</summary>
        static void New(string args)
        {
            string[] a = args.Split(new[] { ' ' }, 3);
            string template = Path.Combine(Path.GetDirectoryName(typeof(IXBEREX.ProjectManager.EVMERIAProjectNode).Assembly.Location), "Templates", "Projects", a[0], a[0] + ".hrccproj");
            if (!File.Exists(template)) throw new ArgumentException("no project template " + a[0]);
            Guid type = Guid.Empty, iid = VSConstants.IID_IUnknown;
            IntPtr unk;
            int hr = ((IVsSolution)shell.Get(typeof(SVsSolution))).CreateProject(ref type, template, Path.GetFullPath(a[1]), a[2], (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE, ref iid, out unk);
            if (unk == IntPtr.Zero) { Say("[project] not created (0x" + hr.ToString("X8") + ")"); return; }
            var node = (ProjectNode)Marshal.GetObjectForIUnknown(unk);
            Say("[project] " + node.Caption + " (" + node.GetProjectProperty("ProjectType") + ", " + node.GetProjectProperty("ChipType") + ") created: " + node.Url);
            Tree(node, "  ");
        }

        /// <summary>A node of the startup project by its captions from the project node ("" is the project).</summary>
        static HierarchyNode Node(string path)
        {
            HierarchyNode n = Startup();
            foreach (string caption in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                n = n.FirstChild;
                while (n != null && !string.Equals(n.Caption, caption, StringComparison.OrdinalIgnoreCase)) n = n.NextSibling;
                if (n == null) throw new ArgumentException("no node " + path);
            }
            return n;
        }

        /// <summary>"x to y" → x, y ("" when there is no " to ").</summary>
        static string[] To(string args)
        {
            int i = args.LastIndexOf(" to ", StringComparison.Ordinal);
            return i < 0 ? new[] { args, "" } : new[] { args.Substring(0, i).Trim(), args.Substring(i + 4).Trim() };
        }

        /// <summary>A command on a node as Solution Explorer gives it: its status first, and only an enabled command runs.</summary>
        static bool NodeCommand(string name, HierarchyNode node, Guid group, uint id)
        {
            var status = QueryStatusResult.NOTSUPPORTED;
            node.QueryStatusCommand(group, id, ref status);
            if ((status & QueryStatusResult.ENABLED) == 0)
            {
                Say("[" + name + "] " + ((status & QueryStatusResult.INVISIBLE) != 0 ? "hidden" : "disabled"));
                return false;
            }
            int hr = node.ExecCommand(group, id);
            Application.DoEvents();
            if (hr != VSConstants.S_OK) Say("[" + name + "] 0x" + hr.ToString("X8"));
            return hr == VSConstants.S_OK;
        }

        static void Add(string args)
        {
            string[] w = args.Split(new[] { ' ' }, 2);
            string[] a = To(w[0] == "filter" || w[0] == "new" ? w[1] : args);
            HierarchyNode node = Node(a[1]);
            if (w[0] == "filter")
            {
                var before = new HashSet<HierarchyNode>();
                for (HierarchyNode n = node.FirstChild; n != null; n = n.NextSibling) before.Add(n);
                if (!NodeCommand("add", node, VsMenus.guidStandardCommandSet2K, (uint)VsCommands2K.ADDNEWFILTER)) return;
                HierarchyNode filter = node.FirstChild;
                while (filter != null && before.Contains(filter)) filter = filter.NextSibling;
                // The new filter's label is open for editing: the name is typed there.
                if (filter != null) filter.SetEditLabel(a[0]);
            }
            else
            {
                shell.Pick = new[] { w[0] == "new" ? a[0] : Path.GetFullPath(a[0]) };
                NodeCommand("add", node, VsMenus.guidStandardCommandSet97, (uint)(w[0] == "new" ? VSConstants.VSStd97CmdID.AddNewItem : VSConstants.VSStd97CmdID.AddExistingItem));
                shell.Pick = null;
            }
            Tree(Startup(), "  ");
        }

        static void Rename(string args)
        {
            string[] a = To(args);
            HierarchyNode node = Node(a[0]);
            var status = QueryStatusResult.NOTSUPPORTED;
            node.QueryStatusCommand(VsMenus.guidStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.Rename, ref status);
            if ((status & QueryStatusResult.ENABLED) == 0) { Say("[rename] disabled"); return; }
            // The label typed in Solution Explorer (IVsUIHierarchy.SetProperty(VSHPROPID_EditLabel)).
            int hr = node.SetEditLabel(a[1]);
            Application.DoEvents();
            Say("[rename] " + (hr == VSConstants.S_OK ? node.Caption : "0x" + hr.ToString("X8")));
            Tree(Startup(), "  ");
        }

        static void Remove(string args)
        {
            NodeCommand("remove", Node(args), VsMenus.guidStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.Remove);
            Tree(Startup(), "  ");
        }

        /// <summary>File > Save All: each open project saves its file (IVsPersistHierarchyItem.SaveItem on the project item).</summary>
        static void Save()
        {
            foreach (ProjectNode p in shell.Projects.Where(x => !x.IsClosed))
            {
                int cancelled;
                int hr = p.SaveItem(VSSAVEFLAGS.VSSAVE_Save, null, VSConstants.VSITEMID_ROOT, IntPtr.Zero, out cancelled);
                Say("[save] " + p.Url + (hr == VSConstants.S_OK ? "" : " 0x" + hr.ToString("X8")));
            }
        }

        /// <summary>
        /// The project's Properties command: the pages its browse object names (ISpecifyPropertyPages),
        /// each made from its registration (CLSID → class), given the browse object, activated on its
        /// tab of the dialog and shown. Values given for a page go into its controls as a user types
        /// them (then leaves the box), and OK applies each page.
        /// </summary>
        static void Pages(string args)
        {
            ProjectNode p = Startup();
            var status = QueryStatusResult.NOTSUPPORTED;
            p.QueryStatusCommand(VsMenus.guidStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.ProjectProperties, ref status);
            if ((status & QueryStatusResult.ENABLED) == 0) { Say("[pages] hidden"); return; }
            string[] edit = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            object browse = p.NodeProperties;
            var pages = new CAUUID[1];
            ((ISpecifyPropertyPages)browse).GetPages(pages);
            var site = new Com(typeof(IPropertyPageSite));
            site.On["OnStatusChange"] = a => null;
            using (var dialog = new Form { Text = p.Caption + " Property Pages", Width = 700, Height = 500, ShowInTaskbar = false })
            {
                var tabs = new TabControl { Dock = DockStyle.Fill };
                dialog.Controls.Add(tabs);
                dialog.Show();
                var shown = new List<IPropertyPage>();
                for (int i = 0; i < pages[0].cElems; i++)
                {
                    var guid = (Guid)Marshal.PtrToStructure(new IntPtr(pages[0].pElems.ToInt64() + i * Marshal.SizeOf(typeof(Guid))), typeof(Guid));
                    Dictionary<string, object> cls = shell.Registry[@"CLSID\" + guid.ToString("B")];
                    var page = (IPropertyPage)Activator.CreateInstance(Assembly.LoadFrom((string)cls["CodeBase"]).GetType((string)cls["Class"], true));
                    page.SetPageSite(site.As<IPropertyPageSite>());
                    page.SetObjects(1, new[] { browse });
                    var info = new PROPPAGEINFO[1];
                    page.GetPageInfo(info);
                    var tab = new TabPage(info[0].pszTitle);
                    tabs.TabPages.Add(tab);
                    tabs.SelectedTab = tab;
                    page.Activate(tab.Handle, new[] { new RECT { right = tab.ClientSize.Width, bottom = tab.ClientSize.Height } }, 1);
                    page.Show(1);
                    Application.DoEvents();
                    shown.Add(page);
                    if (edit.Length > 0 && edit[0] == page.GetType().Name)
                        foreach (string v in edit.Skip(1))
                            SetPageValue(tab, v.Substring(0, v.IndexOf('=')), v.Substring(v.IndexOf('=') + 1));
                    Describe("[page] " + page.GetType().Name + ": ", tab);
                    foreach (PropertyGrid grid in All(tab).OfType<PropertyGrid>().Where(g => g.SelectedObject != null))
                    {
                        var rows = new List<string>();
                        Properties(grid.SelectedObject, "", TypeDescriptor.GetProperties(grid.SelectedObject, Browsable), rows);
                        foreach (string r in rows) Say("[page]   " + r);
                    }
                }
                Marshal.FreeCoTaskMem(pages[0].pElems);
                // OK: each page with changes applies them; then the pages leave the dialog.
                foreach (IPropertyPage page in shown)
                {
                    if (edit.Length > 0 && page.IsPageDirty() == VSConstants.S_OK)
                        Say("[pages] " + page.GetType().Name + " applied" + (page.Apply() == VSConstants.S_OK ? "" : " with an error"));
                    page.Deactivate();
                }
            }
        }

        /// <summary>
        /// A value typed into a page: a control by its name (its text, or a check box's state), after
        /// which the box is left; or a row of a property grid on the page (set as the grid sets it).
        /// </summary>
        static void SetPageValue(Control tab, string field, string value)
        {
            Control c = All(tab).FirstOrDefault(x => x.Name == field);
            if (c != null)
            {
                if (c is CheckBox) ((CheckBox)c).Checked = value == "1" || value == "true";
                else c.Text = value;
                foreach (string on in new[] { "OnLeave", "OnLostFocus" })
                    typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
                return;
            }
            foreach (PropertyGrid grid in All(tab).OfType<PropertyGrid>().Where(g => g.SelectedObject != null))
            {
                PropertyDescriptor p = TypeDescriptor.GetProperties(grid.SelectedObject, Browsable).Cast<PropertyDescriptor>()
                    .FirstOrDefault(x => x.Name == field || x.DisplayName == field);
                if (p == null) continue;
                object old = p.GetValue(grid.SelectedObject);
                p.SetValue(grid.SelectedObject, p.Converter.ConvertFromString(value));
                grid.Refresh();
                typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(grid, new object[] { new PropertyValueChangedEventArgs(grid.SelectedGridItem, old) });
                return;
            }
            throw new ArgumentException("no field " + field);
        }
    }
}
