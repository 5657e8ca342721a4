/*
 * Edits a list of directories kept in an EditListBox, whose last row is a blank input row that
 * KeepInputItem keeps in place. PathString converts between a ";"-joined string and the rows.
 * Browse inserts a chosen folder before the blank row and makes paths under the base folder
 * "."-relative. Delete removes the selected row unless it is the input row. SetBaseURL sets the
 * folder that Browse opens in and measures paths against.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// Edits a ";"-separated list of directories, one per row of an EditListBox (type or
    /// double-click a row to edit it; the last row stays blank for a new entry). Browse adds a
    /// folder, relative to the project folder (SetBaseURL) when it lies below it.
    /// </summary>
    public class MultiDirSetting : DialogForm
    {
        public EditListBox lstDirs;
        public Button btnBrowse;
        public Button btnDelete;

        /// <summary>
        /// Empty until SetBaseURL; it may be a file: URI or a plain path.
        /// </summary>
        private string base_url = "";

        public MultiDirSetting()
        {
            this.Text = Resource.IncludeDirSetting;
            lstDirs = AddWide(new EditListBox { Width = 400, Height = 150 });
            lstDirs.KeepInputItem();
            FlowLayoutPanel row = AddWide(new FlowLayoutPanel { AutoSize = true });
            btnBrowse = new Button { Image = Resource.folder_new, Text = "...", AutoSize = true };
            btnDelete = new Button { Text = "X", AutoSize = true };
            row.Controls.Add(btnBrowse);
            row.Controls.Add(btnDelete);
            btnBrowse.Click += Browse;
            btnDelete.Click += (s, e) =>
            {
                // The last row is excluded, so the blank input row always stays.
                if (lstDirs.SelectedIndex >= 0 && lstDirs.SelectedIndex < lstDirs.Items.Count - 1)
                    lstDirs.Items.RemoveAt(lstDirs.SelectedIndex);
            };
        }

        public void SetBaseURL(string url)
        {
            // Null becomes "" so that the StartsWith calls in Browse have a string to work on.
            base_url = url ?? "";
            lstDirs.BaseUrl = base_url;
        }

        /// <summary>The non-blank rows joined with ";".</summary>
        public string PathString
        {
            get
            {
                System.Collections.Generic.List<string> dirs = new System.Collections.Generic.List<string>();
                foreach (object item in lstDirs.Items)
                {
                    string dir = item.ToString().Trim();
                    // Blank rows, including the input row, are left out of the joined string.
                    if (dir != "")
                        dirs.Add(dir);
                }
                return string.Join(";", dirs);
            }
            set
            {
                lstDirs.Items.Clear();
                // Entries are trimmed and empty ones dropped: "inc; ;src;" gives the rows "inc"
                // and "src".
                foreach (string dir in (value ?? "").Split(';'))
                {
                    if (dir.Trim() != "")
                        lstDirs.Items.Add(dir.Trim());
                }
                // Clear removed the input row as well, so it is added back here.
                lstDirs.KeepInputItem();
            }
        }

        private void Browse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                string root = base_url.StartsWith("file:") ? new Uri(base_url).LocalPath : base_url;
                dialog.SelectedPath = root;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                string dir = dialog.SelectedPath;
                // The prefix test ignores a trailing separator on the root: with root "C:\proj\",
                // choosing "C:\proj\inc" gives ".\inc".
                if (root != "" && dir.StartsWith(root.TrimEnd('\\', '/')))
                    dir = "." + dir.Substring(root.TrimEnd('\\', '/').Length);
                // Inserted before the last row so the blank input row stays at the end.
                lstDirs.Items.Insert(lstDirs.Items.Count - 1, dir);
            }
        }
    }
}
