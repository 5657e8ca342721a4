/*
 * A ListBox that lets the user edit items in place through a DirEditor overlay placed over the
 * selected item. Typing starts an edit seeded with the typed character, while Backspace, Enter or
 * a double-click starts one with the item's current text. ExitEdit writes the result back and
 * hides the editor. EditIndex is shared between ShowEditorControl and ExitEdit and is -1 when no
 * edit is open. A blank last item is kept so there is always a row to type into.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;


  //双击显示编辑框以修改URL
namespace UserInterface
{
  public  class EditListBox:ListBox
    {
      /// <summary>
      /// Only a value of 0 or more lets ExitEdit write text back, so it must stay -1 outside an
      /// edit.
      /// </summary>
      public int EditIndex { get; set; }
      public DirEditor editor;
        public EditListBox()
        {
            EditIndex = -1;
            editor = new DirEditor(this);
            editor.Visible = false;
            editor.Parent = this;
      }
        public string BaseUrl { get; set; }
        protected override void OnKeyDown(KeyEventArgs e)
        {
        //搁置按键消息“警报”
            if (e.Alt || e.Control || e.KeyCode == Keys.Escape)
            {
                // Suppressing the key press keeps Alt, Ctrl and Escape keys from reaching
                // OnKeyPress, so they never open the editor.
                e.SuppressKeyPress = true;
                return;
            }

        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
        //启动编辑模式
            if (this.SelectedIndex >= 0)
            {
                char c = e.KeyChar;
                // Backspace and Enter open the editor with the item's own text instead of
                // inserting their control character.
                if (c == (char)(int)Keys.Back || c == (char)(int)Keys.Enter)
                {
                    ShowEditorControl("");
                }
                else
                {
                    ShowEditorControl(e.KeyChar.ToString());
                }

            }
            // Handled is set even with no selection, so typed characters never reach the base
            // ListBox.
            e.Handled = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            //是否点击在了ListBox的有效区域之内
            int index = IndexFromPoint(e.Location);
            // IndexFromPoint gives -1 in the empty area below the items; clearing and then
            // restoring the index keeps the current item selected.
            if (index < 0)
            {
                int i = this.SelectedIndex;
                ClearSelected();
                this.SelectedIndex = i;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            //是否点击在了ListBox的有效区域之内
            int index = IndexFromPoint(e.Location);
            if (index < 0)
            {
                int i = this.SelectedIndex;
                ClearSelected();
                this.SelectedIndex = i;

            }
            base.OnMouseClick(e); 
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
               
        //拖拽时不允许选中
        if (e.Button == MouseButtons.Left)
            {
                int index = IndexFromPoint(e.Location);
                if (index < 0)
                {
                    int i = this.SelectedIndex;
                    ClearSelected();
                    this.SelectedIndex = i;
                }
            }
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            //双击启动编辑
            if(this.SelectedIndex>=0)
            {
                ShowEditorControl();
            }
        }

        public void ShowEditorControl(string text="")
        {
            //显示edit组件
            EditIndex = this.SelectedIndex;
            Rectangle sr = GetItemRectangle(this.SelectedIndex);
            editor.Width = sr.Width;
            editor.Location = sr.Location;
            editor.Top -= 2;
            editor.Visible = true;
            editor.Focus();
            // An empty string loads and selects the whole item text; for example, typing 'a' over
            // "x" shows just "a" with the cursor at its end.
            if (text == "")
            {
                editor.SetEditText(this.Items[this.SelectedIndex].ToString());
                editor.SelectAll();
            }
            else
            {
                editor.SetEditText(text);
                editor.CursorMoveToEnd();
            }

        }

        public void ExitEdit(bool cancel)
        {
        //编辑结束
        if (!cancel && EditIndex >= 0)
            {
                Items[EditIndex] = editor.GetText();
            }
            editor.Visible = false;

            EditIndex = -1;
            // After editing the blank last row into "abc", a new blank row is appended.
            KeepInputItem();
            this.Focus();
        }

        public void KeepInputItem()
        {
        //保留一个空白项用于继续输入

        if (this.Items.Count <= 0 || this.Items[Items.Count - 1].ToString()!="")
            {
                this.Items.Add("");
            }
        }
    }
}
