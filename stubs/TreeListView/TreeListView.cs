// Stand-in for the third-party WinForms TreeListView control (System.Windows.Forms.TreeListView and its
// family: TreeListViewItem, TreeListViewItemCollection with its comparer, the label-edit event args and
// handlers). The control is not served by any package registry; this is a small working replacement
// written from its callers (007's SFR and 011's SFRWindow), with only the members they use:
// a ListView whose rows are a tree (children shown indented under an expanded parent), sorted per
// collection by a column comparer, with in-place editing of any column that raises
// BeforeLabelEdit / AfterLabelEdit with the column index.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace System.Windows.Forms
{
    public delegate void TreeListViewLabelEditEventHandler(object sender, TreeListViewLabelEditEventArgs e);
    public delegate void TreeListViewBeforeLabelEditEventHandler(object sender, TreeListViewBeforeLabelEditEventArgs e);

    /// <summary>An edit of one cell: the row, the column, the text and whether to drop the edit.</summary>
    public class TreeListViewLabelEditEventArgs : EventArgs
    {
        public TreeListViewLabelEditEventArgs(TreeListViewItem item, int column, string label)
        {
            Item = item;
            ColumnIndex = column;
            Label = label;
        }

        public TreeListViewItem Item { get; private set; }
        public int ColumnIndex { get; private set; }
        public string Label { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>Raised before the editor opens; Label holds the cell's current text.</summary>
    public class TreeListViewBeforeLabelEditEventArgs : TreeListViewLabelEditEventArgs
    {
        public TreeListViewBeforeLabelEditEventArgs(TreeListViewItem item, int column, string label)
            : base(item, column, label)
        {
        }
    }

    /// <summary>A row of the tree; its children are in Items.</summary>
    public class TreeListViewItem : ListViewItem
    {
        private TreeListViewItemCollection items;

        public TreeListViewItem(string text) : base(text)
        {
            // Each cell keeps its own colour (SFR colours changed values).
            UseItemStyleForSubItems = false;
            items = new TreeListViewItemCollection(this);
        }

        public TreeListViewItemCollection Items
        {
            get { return items; }
        }

        public TreeListViewItem Parent { get; internal set; }

        internal TreeListView Owner { get; set; }

        public bool IsExpanded { get; private set; }

        public int Level
        {
            get { return Parent == null ? 0 : Parent.Level + 1; }
        }

        public void Expand()
        {
            IsExpanded = true;
            TreeListView view = TreeView;
            if (view != null)
                view.RefreshRows();
        }

        public void Collapse()
        {
            IsExpanded = false;
            TreeListView view = TreeView;
            if (view != null)
                view.RefreshRows();
        }

        internal TreeListView TreeView
        {
            get { return Parent != null ? Parent.TreeView : Owner; }
        }
    }

    /// <summary>The children of a TreeListView or of a TreeListViewItem, kept in Comparer order.</summary>
    public class TreeListViewItemCollection : IEnumerable
    {
        /// <summary>Orders rows by the text of one column; SortOrder.None keeps the order of adding.</summary>
        public class TreeListViewItemCollectionComparer : IComparer<TreeListViewItem>
        {
            public TreeListViewItemCollectionComparer()
            {
                Column = 0;
                SortOrder = SortOrder.Ascending;
            }

            public int Column { get; set; }
            public SortOrder SortOrder { get; set; }

            public int Compare(TreeListViewItem x, TreeListViewItem y)
            {
                string a = Column < x.SubItems.Count ? x.SubItems[Column].Text : "";
                string b = Column < y.SubItems.Count ? y.SubItems[Column].Text : "";
                long na, nb;
                int result = TryNumber(a, out na) && TryNumber(b, out nb) ? na.CompareTo(nb) : string.Compare(a, b, StringComparison.CurrentCulture);
                return SortOrder == SortOrder.Descending ? -result : result;
            }

            private static bool TryNumber(string s, out long value)
            {
                if (s != null && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    return long.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
                return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
        }

        private readonly List<TreeListViewItem> list = new List<TreeListViewItem>();
        private readonly TreeListViewItem parent;
        internal TreeListView Owner;

        internal TreeListViewItemCollection(TreeListViewItem parent)
        {
            this.parent = parent;
            Comparer = new TreeListViewItemCollectionComparer();
        }

        internal TreeListViewItemCollection(TreeListView owner)
        {
            Owner = owner;
            Comparer = new TreeListViewItemCollectionComparer();
        }

        public TreeListViewItemCollectionComparer Comparer { get; set; }

        public int Count
        {
            get { return list.Count; }
        }

        public TreeListViewItem this[int index]
        {
            get { return list[index]; }
        }

        public TreeListViewItem Add(TreeListViewItem item)
        {
            item.Parent = parent;
            item.Owner = Owner;
            int index = list.Count;
            if (Comparer != null && Comparer.SortOrder != SortOrder.None)
            {
                // After the last row that does not sort after the new one: equal rows keep their order.
                while (index > 0 && Comparer.Compare(list[index - 1], item) > 0)
                    index--;
            }
            list.Insert(index, item);
            Changed();
            return item;
        }

        public void Clear()
        {
            list.Clear();
            Changed();
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        private void Changed()
        {
            TreeListView view = parent != null ? parent.TreeView : Owner;
            if (view != null)
                view.RefreshRows();
        }
    }

    /// <summary>A ListView that shows a tree of rows and edits any column in place.</summary>
    public class TreeListView : ListView
    {
        private readonly TreeListViewItemCollection items;
        private TextBox editor;
        private TreeListViewItem edit_item;
        private int edit_column = -1;
        private TreeListViewItem focused;

        public new event TreeListViewLabelEditEventHandler AfterLabelEdit;
        public new event TreeListViewBeforeLabelEditEventHandler BeforeLabelEdit;

        public TreeListView()
        {
            View = View.Details;
            FullRowSelect = true;
            items = new TreeListViewItemCollection(this);
        }

        public new TreeListViewItemCollection Items
        {
            get { return items; }
        }

        /// <summary>The comparer of the top-level rows.</summary>
        public TreeListViewItemCollection.TreeListViewItemCollectionComparer Comparer
        {
            get { return items.Comparer; }
            set { items.Comparer = value; }
        }

        /// <summary>The row being edited, else the selected row.</summary>
        public new TreeListViewItem FocusedItem
        {
            get
            {
                if (focused != null)
                    return focused;
                if (SelectedIndices.Count > 0)
                    return base.Items[SelectedIndices[0]] as TreeListViewItem;
                return base.FocusedItem as TreeListViewItem;
            }
        }

        /// <summary>True while a cell editor is open.</summary>
        public bool IsEditing
        {
            get { return edit_item != null; }
        }

        /// <summary>Rebuilds the shown rows from the tree: each expanded row is followed by its children.</summary>
        internal void RefreshRows()
        {
            BeginUpdate();
            base.Items.Clear();
            foreach (TreeListViewItem item in items)
                AddRow(item);
            EndUpdate();
        }

        private void AddRow(TreeListViewItem item)
        {
            item.IndentCount = item.Level;
            base.Items.Add(item);
            if (item.IsExpanded)
            {
                foreach (TreeListViewItem child in item.Items)
                    AddRow(child);
            }
        }

        /// <summary>
        /// Opens the editor on one cell (double-click or F2 do this for the cell under the mouse or
        /// the selected row's value column). BeforeLabelEdit may cancel it.
        /// </summary>
        public void StartEditing(TreeListViewItem item, int column)
        {
            if (!LabelEdit || item == null || column < 0 || column >= item.SubItems.Count)
                return;
            EndEditing(true);
            TreeListViewBeforeLabelEditEventArgs before = new TreeListViewBeforeLabelEditEventArgs(item, column, item.SubItems[column].Text);
            if (BeforeLabelEdit != null)
                BeforeLabelEdit(this, before);
            if (before.Cancel)
                return;

            edit_item = item;
            edit_column = column;
            focused = item;
            if (editor == null)
            {
                editor = new TextBox();
                editor.BorderStyle = BorderStyle.FixedSingle;
                editor.KeyDown += Editor_KeyDown;
                editor.LostFocus += (s, e) => EndEditing(false);
                Controls.Add(editor);
            }
            Rectangle bounds = Rectangle.Empty;
            try
            {
                if (item.Index >= 0)
                    bounds = item.SubItems[column].Bounds;
            }
            catch (Exception)
            {
                // A row that is not laid out yet has no bounds; the editor opens at the top left.
            }
            editor.Bounds = new Rectangle(bounds.X, bounds.Y, Math.Max(bounds.Width, 40), Math.Max(bounds.Height, editor.PreferredHeight));
            editor.Text = item.SubItems[column].Text;
            editor.Visible = true;
            editor.Focus();
            editor.SelectAll();
        }

        /// <summary>The text typed into the open editor.</summary>
        public string EditText
        {
            get { return editor != null ? editor.Text : null; }
            set { if (editor != null) editor.Text = value; }
        }

        /// <summary>
        /// Closes the editor. Unless cancel is set, AfterLabelEdit receives the typed text and, when
        /// it does not cancel, the cell takes the text.
        /// </summary>
        public void EndEditing(bool cancel)
        {
            if (edit_item == null)
                return;
            TreeListViewItem item = edit_item;
            int column = edit_column;
            edit_item = null;
            edit_column = -1;
            string text = editor.Text;
            editor.Visible = false;
            if (!cancel)
            {
                TreeListViewLabelEditEventArgs after = new TreeListViewLabelEditEventArgs(item, column, text);
                if (AfterLabelEdit != null)
                    AfterLabelEdit(this, after);
                if (!after.Cancel)
                    item.SubItems[column].Text = after.Label;
            }
            focused = null;
        }

        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                EndEditing(e.KeyCode == Keys.Escape);
                Focus();
            }
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            System.Drawing.Point p = PointToClient(MousePosition);
            ListViewHitTestInfo hit = HitTest(p);
            TreeListViewItem item = hit.Item as TreeListViewItem;
            if (item == null)
                return;
            int column = hit.SubItem != null ? item.SubItems.IndexOf(hit.SubItem) : 0;
            if (column <= 0 && item.Items.Count > 0)
            {
                // The name column opens or closes the row's children.
                if (item.IsExpanded)
                    item.Collapse();
                else
                    item.Expand();
                return;
            }
            StartEditing(item, column);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            TreeListViewItem item = FocusedItem;
            if (item != null)
            {
                if (e.KeyCode == Keys.F2)
                    StartEditing(item, item.SubItems.Count > 1 ? 1 : 0);
                else if (e.KeyCode == Keys.Right && item.Items.Count > 0)
                    item.Expand();
                else if (e.KeyCode == Keys.Left)
                    item.Collapse();
            }
            base.OnKeyDown(e);
        }

        protected override void OnBeforeLabelEdit(LabelEditEventArgs e)
        {
            // The ListView's own editor (first column only) is replaced by StartEditing.
            e.CancelEdit = true;
        }
    }
}
