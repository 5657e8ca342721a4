/*
 * Two modal property-grid editors. Both need the grid's IWindowsFormsEditorService and return the
 * incoming value unchanged when it is missing or the dialog is not confirmed. MultiLineEditor
 * splits the stored text at commas into lines, shows them in a text box and, on OK, rebuilds the
 * text through JoinLines. DirEditor opens a folder browser at the current path when that folder
 * exists.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Edits a comma-separated list (e.g. the predefined macros) one entry per line in a dialog
    /// titled Title; the lines go back joined with commas, blank lines dropped.
    /// </summary>
    public class MultiLineEditor : UITypeEditor
    {
        public string Title = "";

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // Without a provider or the editor service no dialog can be shown, so the value stays
            // as it was.
            IWindowsFormsEditorService svc = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (svc == null)
                return value;
            using (Form form = new Form())
            using (TextBox text = new TextBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                form.Text = Title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(360, 260);
                text.Multiline = true;
                text.ScrollBars = ScrollBars.Vertical;
                text.AcceptsReturn = true;
                text.SetBounds(8, 8, 344, 208);
                // A null or non-string value starts as an empty box. Split does not trim, so "A,
                // B" shows as lines "A" and " B"; JoinLines trims them again, giving "A,B" back.
                string current = value as string ?? "";
                text.Text = string.Join(Environment.NewLine, current.Split(','));
                ok.Text = "确定";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(196, 226, 75, 25);
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(277, 226, 75, 25);
                form.Controls.AddRange(new Control[] { text, ok, cancel });
                // Only a CancelButton is set, so Esc closes with Cancel. With AcceptsReturn, Enter
                // starts a new line instead of closing the form.
                form.CancelButton = cancel;
                // Any result but OK, including closing the window, keeps the old value.
                if (svc.ShowDialog(form) != DialogResult.OK)
                    return value;
                return JoinLines(text.Lines);
            }
        }

        /// <summary>
        /// The non-blank lines, trimmed and joined with commas.
        /// </summary>
        public static string JoinLines(string[] lines)
        {
            System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
            foreach (string line in lines)
            {
                // Blank and whitespace-only lines are dropped, so lines "A", "  ", " B " give
                // "A,B", and all-blank input gives "".
                if (line.Trim() != "")
                    items.Add(line.Trim());
            }
            return string.Join(",", items.ToArray());
        }
    }

    /// <summary>
    /// Picks a folder for a property grid row.
    /// </summary>
    public class DirEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService svc = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (svc == null)
                return value;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                string current = value as string;
                // A path that no longer exists is not preselected, and the browser opens at its
                // default folder.
                if (!string.IsNullOrEmpty(current) && System.IO.Directory.Exists(current))
                    dialog.SelectedPath = current;
                // This dialog is shown directly rather than through svc. A cancel falls through to
                // return the unchanged value below.
                if (dialog.ShowDialog() == DialogResult.OK)
                    return dialog.SelectedPath;
            }
            return value;
        }
    }
}
