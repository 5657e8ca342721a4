using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using UserInterface;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The tool chains installed on this machine, read from HKCU\SOFTWARE\IXBEREX\ToolChains: one
    /// subkey per tool chain (its name) with the values path, type, support (the project types it
    /// builds, e.g. "HR32Bit,CPP") and version; the key's value "current" names the default (current) one.
    /// A project keeps the name of its tool chain in its ToolChain property.
    /// </summary>
    public class ToolChainsManager
    {
        private const string ToolChainsKey = @"SOFTWARE\IXBEREX\ToolChains";

        private ProjectManagerPackage package;
        private EVMERIAProjectNode project;

        public Dictionary<string, ToolChain> ToolChains = new Dictionary<string, ToolChain>(StringComparer.OrdinalIgnoreCase);
        public string DefaultTool = "";

        public ToolChainsManager(ProjectManagerPackage package)
        {
            this.package = package;
        }

        public bool NoToolsInstalled
        {
            get { return ToolChains.Count == 0; }
        }

        public void ReadReg()
        {
            ToolChains.Clear();
            DefaultTool = "";
            using (RegistryKey toolchains = Registry.CurrentUser.OpenSubKey(ToolChainsKey))
            {
                if (toolchains == null)
                    return;
                foreach (string name in toolchains.GetSubKeyNames())
                {
                    using (RegistryKey key = toolchains.OpenSubKey(name))
                    {
                        ToolChain tool = new ToolChain();
                        tool.Name = name;
                        tool.Path = Convert.ToString(key.GetValue("path", ""));
                        tool.Type = Convert.ToString(key.GetValue("type", ""));
                        tool.Support = Convert.ToString(key.GetValue("support", ""));
                        tool.Version = Convert.ToString(key.GetValue("version", ""));
                        ToolChains[name] = tool;
                    }
                }
                DefaultTool = Convert.ToString(toolchains.GetValue("current", ""));
            }
            // Without a valid default the first tool chain is the default.
            if (!ToolChains.ContainsKey(DefaultTool) && ToolChains.Count > 0)
                DefaultTool = ToolChains.Keys.First();
        }

        /// <summary>
        /// The project whose tool chain the next calls read and the settings dialog changes.
        /// </summary>
        public void InitProjectObjects(EVMERIAProjectNode project_node)
        {
            project = project_node;
        }

        /// <summary>
        /// The tool chain the project names; one with an empty Path when it names none that is
        /// installed.
        /// </summary>
        public ToolChain GetCurrentToolPath(EVMERIAProjectNode project_node)
        {
            string name = project_node.GetProjectProperty("ToolChain");
            ToolChain tool;
            if (name != null && ToolChains.TryGetValue(name, out tool))
                return tool;
            ToolChain none = new ToolChain();
            none.Name = "";
            none.Path = "";
            none.Type = "";
            none.Support = "";
            none.Version = "";
            return none;
        }

        /// <summary>
        /// Lets the user pick, among the installed tool chains that support the project's type,
        /// the one the project (set by InitProjectObjects) uses.
        /// </summary>
        public void ShowToolchainSetting()
        {
            ReadReg();
            if (project == null)
                return;
            string project_type = project.GetProjectProperty("ProjectType") ?? "";
            using (Form form = new Form())
            using (ComboBox list = new ComboBox())
            using (Label info = new Label())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                form.Text = "工具链";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(420, 130);
                list.DropDownStyle = ComboBoxStyle.DropDownList;
                list.SetBounds(12, 12, 396, 24);
                info.SetBounds(12, 44, 396, 40);
                ok.Text = "确定";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(252, 94, 75, 25);
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(333, 94, 75, 25);
                foreach (ToolChain tool in ToolChains.Values)
                {
                    if (tool.Support.ToUpper().Contains(project_type.ToUpper()))
                        list.Items.Add(tool.Name);
                }
                list.SelectedIndexChanged += (s, e) =>
                {
                    ToolChain tool = ToolChains[(string)list.SelectedItem];
                    info.Text = tool.Type + " " + tool.Version + "\r\n" + tool.Path;
                };
                string current = project.GetProjectProperty("ToolChain");
                if (current != null && list.Items.Contains(current))
                    list.SelectedItem = current;
                else if (list.Items.Count > 0)
                    list.SelectedIndex = 0;
                ok.Enabled = list.Items.Count > 0;
                form.Controls.AddRange(new Control[] { list, info, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() == DialogResult.OK && list.SelectedItem != null)
                {
                    project.SetProjectProperty("ToolChain", (string)list.SelectedItem);
                }
            }
        }
    }
}
