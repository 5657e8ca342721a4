using System;
using System.Drawing;
using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// The common frame of the plain dialogs 011 opens: a two-column table of labelled controls, a
    /// message line for input errors, and OK / Cancel. OK calls OnOK, which closes the dialog with
    /// DialogResult.OK when the input is taken; Cancel closes it with DialogResult.Cancel.
    /// </summary>
    public class DialogForm : Form
    {
        protected TableLayoutPanel table;
        public Label lblMessage;
        public Button btnOK;
        public Button btnCancel;

        public DialogForm()
        {
            this.Font = new Font("Microsoft Sans Serif", 9F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(8);

            table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.AutoSize = true;
            table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.Dock = DockStyle.Fill;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            lblMessage = new Label();
            lblMessage.AutoSize = true;
            lblMessage.ForeColor = Color.Red;
            lblMessage.Dock = DockStyle.Bottom;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;
            buttons.Dock = DockStyle.Bottom;
            btnCancel = new Button();
            btnCancel.Text = Resource.B_Cancel;
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; };
            btnOK = new Button();
            btnOK.Text = Resource.B_OK;
            btnOK.Click += (s, e) => { lblMessage.Text = ""; OnOK(); };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOK);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            this.Controls.Add(table);
            this.Controls.Add(lblMessage);
            this.Controls.Add(buttons);
        }

        /// <summary>Adds a row: the label text on the left, the control on the right.</summary>
        protected T AddRow<T>(string label, T control) where T : Control
        {
            Label l = new Label();
            l.Text = label;
            l.AutoSize = true;
            l.Anchor = AnchorStyles.Left;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            table.Controls.Add(l);
            table.Controls.Add(control);
            return control;
        }

        /// <summary>Adds a control that spans both columns.</summary>
        protected T AddWide<T>(T control) where T : Control
        {
            table.Controls.Add(control);
            table.SetColumnSpan(control, 2);
            return control;
        }

        /// <summary>Shows why the input was not taken; the dialog stays open.</summary>
        protected void ShowError(string text)
        {
            lblMessage.Text = text;
        }

        protected virtual void OnOK()
        {
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>Reads hex text, with or without a 0x prefix.</summary>
        internal static bool TryHex(string text, out long value)
        {
            value = 0;
            if (text == null)
                return false;
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            return text.Length > 0 && long.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier, null, out value);
        }
    }
}
