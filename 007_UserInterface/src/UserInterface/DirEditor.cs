using System.Windows.Forms;

namespace UserInterface
{
    /// <summary>
    /// The in-place text box of EditListBox: Enter or leaving the box ends the edit and keeps the
    /// text, Escape ends it and drops the text.
    /// </summary>
    public class DirEditor : TextBox
    {
        private EditListBox owner;

        public DirEditor(EditListBox owner)
        {
            this.owner = owner;
        }

        public void SetEditText(string text)
        {
            this.Text = text;
        }

        public void CursorMoveToEnd()
        {
            this.SelectionStart = this.Text.Length;
            this.SelectionLength = 0;
        }

        public string GetText()
        {
            return this.Text;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                owner.ExitEdit(false);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                owner.ExitEdit(true);
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            if (this.Visible && owner.EditIndex >= 0)
            {
                owner.ExitEdit(false);
            }
        }
    }
}
