/*
 * Shows memory-mapped peripheral registers as tabs of property grids, one tab for each peripheral
 * the user has ticked in a menu. SetPeripherals takes grouped peripheral descriptions, restores
 * the ticked names from the "Peripherals" project property, rebuilds the menu and opens a tab for
 * each ticked peripheral. Ticking or unticking a menu item adds or removes a tab and writes the
 * list back through SaveChecked. AddTab turns each register into a BitColloction and each register
 * field into a Bit, so the grid shows registers as expandable rows with bit-field children.
 * RefreshTab fills register values by reading target memory through the debug engine, and NotDirty
 * records which tabs are current so that switching tabs re-reads memory only after SetDirty.
 */
namespace IXBEREX.ProjectManager
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Configuration;

    public class IntSFR : UserControl
    {
        /// <summary>
        /// Maps a group key to its peripherals. A group with one peripheral becomes a single menu
        /// item named after that peripheral; a larger group becomes a submenu named after the key.
        /// SetPeripherals compares this reference to decide whether to reload.
        /// </summary>
        public Dictionary<string, List<Peripheral>> Groups;
        public List<Peripheral> Peripherals;
        /// <summary>
        /// Names of the peripherals that have open tabs, matched against Peripheral.Name and menu
        /// item text. It is persisted as a semicolon-joined string.
        /// </summary>
        public List<string> CheckedPeripherals;
        /// <summary>
        /// Names of tabs whose values have been read since the last SetDirty. Tab names equal
        /// peripheral names, so this list is keyed the same way as CheckedPeripherals.
        /// </summary>
        public List<string> NotDirty;

        /// <summary>
        /// Must be set before SetPeripherals, SaveChecked or AddTab, because they read or write
        /// project properties through it and AddTab hands it to every BitColloction.
        /// </summary>
        public EVMERIAProjectNode ProjectNode;
        private Panel panel1;
        private TabControl myTabControl;
        private MenuStrip menuStrip;

        public IntSFR()
        {
            InitializeComponent();
            NotDirty = new List<string>();
            CheckedPeripherals = new List<string>();
        }

        /// <summary>
        /// Empties all state and removes every tab, but leaves the menu items in place. Groups
        /// becomes a new empty dictionary, so the next SetPeripherals call passes its reference
        /// check and reloads.
        /// </summary>
        public void Reset()
        {
            NotDirty = new List<string>();
            CheckedPeripherals = new List<string>();
            Groups = new Dictionary<string, List<Peripheral>>();
            Peripherals = new List<Peripheral>();
            myTabControl.Controls.Clear();
        }

        public void SetEdit(bool edit)
        {
            this.menuStrip.Enabled = edit;
            this.myTabControl.Enabled = edit;
        }

        /// <summary>
        /// Reloads only when a different dictionary instance is passed. Passing the same instance
        /// again does nothing, even if its contents have changed.
        /// </summary>
        public void SetPeripherals(Dictionary<string, List<Peripheral>> groups)
        {
            if (Groups != groups)
            {
                Groups = groups;
                string propertyValue = ProjectNode.GetProjectProperty("Peripherals", true);
                CheckedPeripherals = new List<string>();
                // A missing or empty property leaves no names checked. Otherwise "A;B" yields the
                // two names A and B.
                if (propertyValue != null && propertyValue != "")
                {
                    CheckedPeripherals.AddRange(propertyValue.Split(';'));
                }
                Peripherals = new List<Peripheral>();
                foreach (KeyValuePair<string, List<Peripheral>> pair in groups)
                {
                    Peripherals.AddRange(pair.Value);
                }

                // The menu is built after CheckedPeripherals is loaded so that its items start
                // with the right check state. Tabs then open in the flattened order of
                // Peripherals, not in the order stored in the property.
                SetItems();
                foreach (Peripheral pr in Peripherals)
                {
                    if (CheckedPeripherals.Contains(pr.Name))
                    {
                        TabPage tab = AddTab(pr);
                        RefreshTab(tab);
                    }
                }
            }
        }

        public void SetItems()
        {
            SetMenuItems();
        }

        /// <summary>
        /// Builds one top-level item whose drop-down holds one entry per non-empty group. Every
        /// leaf item's text is a peripheral name, which MenuCheckedChanged relies on to find the
        /// peripheral and its tab.
        /// </summary>
        public void SetMenuItems()
        {
            menuStrip.Items.Clear();
            ToolStripMenuItem groupItem = new ToolStripMenuItem();
            groupItem.Size = new System.Drawing.Size(38, 21);
            groupItem.Text = "分组";

            
            foreach (KeyValuePair<string, List<Peripheral>> pair in Groups)
            {
                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Size = new System.Drawing.Size(38, 21);

                // Empty groups get no menu entry at all.
                if (pair.Value.Count == 0)
                {
                    continue;
                }
                
                    if (pair.Value.Count == 1)
                    {
                        item.Text = pair.Value[0].Name;
                        if (CheckedPeripherals.Contains(pair.Value[0].Name))
                        {
                            item.Checked = true;
                        }
                        else
                        {
                            item.Checked = false;
                        }
                        // The handler is attached only after Checked has been set, so building the
                        // menu does not fire MenuCheckedChanged and does not open tabs a second
                        // time.
                        item.CheckOnClick = true;
                        item.CheckedChanged += new EventHandler(MenuCheckedChanged);
                    }
                    else
                    {
                        item.Text = pair.Key;
                        foreach (Peripheral per in pair.Value)
                        {
                            ToolStripMenuItem childItem = new ToolStripMenuItem();
                            childItem.Size = new System.Drawing.Size(38, 21);
                            childItem.Text = per.Name;
                            if (CheckedPeripherals.Contains(per.Name))
                            {
                                childItem.Checked = true;
                            }
                            else
                            {
                                childItem.Checked = false;
                            }
                            childItem.CheckOnClick = true;
                            childItem.CheckedChanged += new EventHandler(MenuCheckedChanged);
                            item.DropDownItems.Add(childItem);
                        }
                    }

                    groupItem.DropDownItems.Add(item);
                
            }

            menuStrip.Items.AddRange(new ToolStripItem[] { groupItem });
        }

        /// <summary>
        /// Uses the clicked item's text as the peripheral name. Checking the item records the name,
        /// opens a tab for the first peripheral with that name, selects the tab and reads its
        /// values. Unchecking removes one occurrence of the name and closes the tab by name. Both
        /// paths end by persisting the list.
        /// </summary>
        public void MenuCheckedChanged(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (item.Checked)
            {
                CheckedPeripherals.Add(item.Text);
                foreach (Peripheral per in Peripherals)
                {
                    if (per.Name == item.Text)
                    {
                        TabPage tab = AddTab(per);
                        // RefreshTab then reads the register values and adds the tab's name to
                        // NotDirty.
                        myTabControl.SelectedTab = tab;
                        RefreshTab(tab);
                        break;
                    }
                }
            }
            else
            {
                CheckedPeripherals.Remove(item.Text);
                foreach (Peripheral per in Peripherals)
                {
                    if (per.Name == item.Text)
                    {
                        // The loop only confirms that the name belongs to a known peripheral
                        // before RemoveTab looks the tab up by that name.
                        RemoveTab(item.Text);
                        break;
                    }
                }
            }
            SaveChecked();
        }

        /// <summary>
        /// Persists only when ProjectType is "HR32Bit" or "CPP"; for any other type the checked
        /// list is kept in memory only. Names are joined with ';', so ["UART0","TIM1"] becomes
        /// "UART0;TIM1", the same format SetPeripherals splits. An empty list writes "".
        /// </summary>
        public void SaveChecked()
        {
            if (ProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || ProjectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                if (CheckedPeripherals.Count > 0)
                {
                    string[] array = CheckedPeripherals.ToArray();
                    string value = string.Join(";", array);

                    ProjectNode.SetProjectProperty("Peripherals", value);
                }
                else
                {
                    ProjectNode.SetProjectProperty("Peripherals", "");
                }
            }
        }

        public TabPage AddTab(Peripheral peripheral)
        {
            TabPage tabItem = new TabPage();
            tabItem.Name = peripheral.Name;
            tabItem.Text = peripheral.Name;
            // Naming the tab after the peripheral is what lets RemoveTab find it and lets NotDirty
            // track it.
            tabItem.Size = myTabControl.Size;
            PropertyGrid grid = new PropertyGrid();
            grid.Dock = DockStyle.Fill;
            grid.Font = new Font("Courier New", 9F);
            grid.ToolbarVisible = false;

            RegCollection myColl = new RegCollection();
            myColl.BaseAddr = peripheral.BaseAddr;
            myColl.Window = this;
            foreach (Register reg in peripheral.Registers)
            {
                BitColloction myColl2 = new BitColloction();
                myColl2.Category = peripheral.Name;
                myColl2.Name = reg.Name;
                myColl2.Offset = reg.Offset;
                myColl2.BaseAddr = myColl.BaseAddr;
                myColl2.Project = ProjectNode;
                myColl2.Window = this;
                // Access bit value 2 marks a register as writable and bit value 1 marks it as
                // visible. For example, 3 gives writable and visible, 1 gives read-only and
                // visible, and 2 gives writable but hidden.
                if ((reg.Access & 2) == 2)
                {
                    myColl2.ReadOnly = false;
                }
                else
                {
                    myColl2.ReadOnly = true;
                }
                if ((reg.Access & 1) == 1)
                {
                    myColl2.Visible = true;
                }
                else
                {
                    myColl2.Visible = false; 
                }

                string comment = reg.Description;
                // Appends the absolute address as 8 upper-case hex digits. For example, base
                // 0x40001000 plus offset 0x10 gives " @0x40001010".
                comment += " @0x" + Convert.ToString((int)(peripheral.BaseAddr + reg.Offset), 16).PadLeft(8, '0').ToUpper();
                myColl2.Description = comment;

                if (reg.Fields != null)
                {
                    myColl2.Converter = new RegExpandableConverter();
                    foreach (RegisterField field in reg.Fields)
                    {
                        Bit bit = new Bit();
                        bit.Name = field.Name;
                        bit.ComponentType = typeof(Enum);
                        bit.Value = 0;
                        bit.Offset = field.Offset;
                        bit.Length = field.Length;
                        // A field is read-only whenever its register is read-only, and otherwise
                        // follows its own write bit. In the same way, a field is visible only if
                        // both the register and the field are visible.
                        if (myColl2.ReadOnly)
                        {
                            bit.ReadOnly = true;
                        }
                        else
                        {
                            if ((field.Access & 2) == 2)
                            {
                                bit.ReadOnly = false;
                            }
                            else
                            {
                                bit.ReadOnly = true;
                            }
                        }
                        if (myColl2.Visible)
                        {
                            if ((field.Access & 1) == 1)
                            {
                                bit.Visible = true;
                            }
                            else
                            {
                                bit.Visible = false;
                            }
                        }
                        else
                        {
                            bit.Visible = false;
                        }

                        string fieldComment = field.Description;
                        // Appends the bit range as high:low. For example, Offset 4 and Length 3
                        // give " @[6:4]".
                        fieldComment += " @[" + (field.Offset + field.Length - 1) + ":" + field.Offset + "]\n";
                        string[] textList;
                        int[] valueList;
                        if (field.EnumValues != null)
                        {
                            textList = new string[field.EnumValues.Count];
                            valueList = new int[field.EnumValues.Count];
                            for (int i = 0; i < field.EnumValues.Count; ++i)
                            {
                                EnumeratedValue e = field.EnumValues[i];
                                // A named value shows its name in the drop-down and adds a "name
                                // -> description" line to the help text. An unnamed value shows
                                // its description instead and adds no help line.
                                if (e.Name != "") 
                                {
                                    textList[i] = e.Name; 
                                    valueList[i] = e.Value;
                                    fieldComment += e.Name + " -> " + e.Description + " \n";
                                }
                                else
                                {
                                    textList[i] = e.Description;
                                    valueList[i] = e.Value;
                                }
                            }
                        }
                        else
                        {
                            // Fields without enumerations get empty arrays, so their BitConverter
                            // is built with no choices.
                            textList = new string[0];
                            valueList = new int[0];
                        }
                        bit.ValueList = valueList;
                        bit.TextList = textList;
                        bit.Converter = new BitConverter(textList, valueList);
                        bit.Description = fieldComment;
                        myColl2.Add(bit);
                    }
                }
                else
                {
                    // Registers without fields get no child Bits and are shown through
                    // RegStringConverter.
                    myColl2.Converter = new RegStringConverter();
                }
                // This is set after every Bit has been added, so the BitColloction.Value setter
                // splits the reset value into each field.
                myColl2.Value = reg.ResetValue;
                myColl.Add(myColl2);
            }

            grid.SelectedObject = myColl;
            // NoSort keeps the registers in the order they were added, which is the peripheral's
            // register order.
            grid.PropertySort = PropertySort.NoSort;
            tabItem.Controls.Add(grid);
            myTabControl.Controls.Add(tabItem);
            return tabItem;
        }

        public void RemoveTab(string name)
        {
            Control[] cons = myTabControl.Controls.Find(name, true);
            foreach (Control item in cons)
            {
                myTabControl.Controls.Remove(item);
            }
        }

        public void RefreshCurrentTab()
        {
            if (myTabControl.SelectedTab != null)
            {
                RefreshTab(myTabControl.SelectedTab);
            }
        }

        /// <summary>
        /// Reads every register of the tab's grid from target memory, reusing blocks already read
        /// within this call. It then redraws the grid and marks the tab as current in NotDirty.
        /// </summary>
        public void RefreshTab(TabPage tab)
        {
            foreach (Control item in tab.Controls)
            {
                if (item.GetType() == typeof(PropertyGrid))
                {
                    PropertyGrid grid = item as PropertyGrid;
                    RegCollection propertys = grid.SelectedObject as RegCollection;

                    // Maps an inclusive address range (start, end) to the bytes read for it. The
                    // cache lives only for one refresh.
                    Dictionary<Tuple<uint, uint>, byte[]> memories = new Dictionary<Tuple<uint, uint>, byte[]>();
                    //缓存数据,尽量读取多的内存
                    foreach (BitColloction prop in propertys)
                    {
                        uint addr = propertys.BaseAddr + (uint)prop.Offset;
                        bool hit = false;

                        foreach (var key in memories.Keys)
                        {
                            // A 4-byte register at addr fits in a block when addr >= start and
                            // addr + 3 <= end. For example, the block 0x1000–0x104F covers addr
                            // 0x104C but not 0x104D.
                            if (addr >= key.Item1 && addr + 3 <= key.Item2)
                            {
                                // Decodes the four bytes in the machine's byte order, starting at
                                // the register's offset within the cached block.
                                prop.Value = System.BitConverter.ToInt32(memories[key], (int)(addr - key.Item1));
                                hit = true;
                                break;
							}
						}

                        if (!hit)
                        {
                            // With no debug process attached, every register shows 0.
                            if (draleLia.iDebugEngine.Utils.Instance.IDebugProcess == null)
                            {
                                prop.Value = 0;
                            }
                            else
                            {
                                Dictionary<uint, byte[]> mem2;
                                // Requests 80 bytes starting at the register. The result may come
                                // back as several blocks keyed by start address, and each block is
                                // cached so that following registers inside it need no read of
                                // their own. If no returned block covers all four bytes, the
                                // register keeps its previous value.
                                draleLia.iDebugEngine.Utils.Instance.ReadMemory(addr, 80, out mem2);
                                foreach (uint key in mem2.Keys)
                                {
                                    var tuple = new Tuple<uint, uint>(key, (uint)(key + mem2[key].Length - 1));
                                    memories[tuple] = mem2[key];
                                    if (addr >= tuple.Item1 && addr + 3 <= tuple.Item2)
                                    {
                                        prop.Value = System.BitConverter.ToInt32(mem2[key], (int)(addr - tuple.Item1));
                                    }
                                }
                            }
                        }
                    }
                    grid.Refresh();

                }
            }
            // The tab name is recorded even when the tab holds no grid.
            if (!NotDirty.Contains(tab.Name))
            {
                NotDirty.Add(tab.Name);
            }
        }

        /// <summary>
        /// After this, every tab is re-read the next time it is selected. The tab currently shown
        /// is not refreshed here.
        /// </summary>
        public void SetDirty()
        {
            NotDirty.Clear();
        }

        /// <summary>
        /// Re-reads only tabs not listed in NotDirty, so switching back and forth between tabs does
        /// not repeat memory reads until SetDirty is called.
        /// </summary>
        private void myTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (myTabControl.SelectedTab != null)
            {
                if (!NotDirty.Contains(myTabControl.SelectedTab.Name))
                {
                    RefreshCurrentTab();
                }
            }
        }

        #region Components Generated by the Designer
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.myTabControl = new System.Windows.Forms.TabControl();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.myTabControl);
            this.panel1.Controls.Add(this.menuStrip);
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(366, 435);
            this.panel1.TabIndex = 0;
            // 
            // myTabControl
            // 
            this.myTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.myTabControl.Location = new System.Drawing.Point(4, 27);
            this.myTabControl.Name = "myTabControl";
            this.myTabControl.SelectedIndex = 0;
            this.myTabControl.Size = new System.Drawing.Size(359, 405);
            this.myTabControl.TabIndex = 0;
            this.myTabControl.SelectedIndexChanged += new System.EventHandler(this.myTabControl_SelectedIndexChanged);
            // 
            // menuStrip
            // 
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(366, 24);
            this.menuStrip.TabIndex = 1;
            this.menuStrip.Text = "IntSFRMenuStrip";
            // 
            // IntSFR
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Name = "IntSFR";
            this.Size = new System.Drawing.Size(372, 441);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Represents one register for a PropertyGrid. It holds the register's address, access flags,
    /// display settings and its Bit fields, and through ICustomTypeDescriptor it exposes each Bit
    /// as a child property using BitPropertyDescriptor.
    /// </summary>
    public class BitColloction : CollectionBase, ICustomTypeDescriptor
    {
        private EVMERIAProjectNode project = null;
        public EVMERIAProjectNode Project
        {
            get { return project; }
            set { project = value; }
        }
        private IntSFR window = null;
        public IntSFR Window
        {
            get { return window; }
            set { window = value; }
        }

        private string name = string.Empty;
        private bool bReadOnly = false;
        private bool bVisible = true;
        private object objValue = null;
        private string sCategory = string.Empty;
        private Type tComponet = null;
        private TypeConverter tConverter = null;
        private string description = string.Empty;
        private int offset = 0;
        public int Offset
        {
            get { return offset; }
            set { offset = value; }
        }
        private UInt32 base_addr = 0;
        public UInt32 BaseAddr
        {
            get { return base_addr; }
            set { base_addr = value; }
        }

        public BitColloction()
            : base()
        {

        }

        public bool ReadOnly
        {
            get
            {
                return bReadOnly;
            }
            set
            {
                bReadOnly = value;
            }
        }

        public bool Visible
        {
            get
            {
                return bVisible;
            }
            set
            {
                bVisible = value;
            }
        }
        /// <summary>
        /// Null is ignored. Any other value must be a boxed int for the unboxing cast. Each field
        /// is extracted by shifting left until its top bit lands at bit 31, then shifting right as
        /// unsigned by 32 - Length. For example, with Offset 4 and Length 3, the value 0x70 shifted
        /// left by 25 gives 0xE0000000, and shifting that right by 29 gives 7.
        /// </summary>
        public object Value
        {
            get
            {
                return objValue;
            }
            set
            {
                if (value != null)
                {
                    objValue = value;
                    foreach (Bit bit in this.List)
                    {
                        bit.Value = (int)((uint)((int)value << (32 - bit.Offset - bit.Length)) >> (32 - bit.Length));
                    }
                }
            }
        }

        public string Category
        {
            get
            {
                return sCategory;
            }
            set
            {
                sCategory = value;
            }
        }

        public Type ComponentType
        {
            get
            {
                return tComponet;
            }
            set
            {
                tComponet = value;
            }
        }

        public TypeConverter Converter
        {
            get
            {
                return tConverter;
            }
            set
            {
                tConverter = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public void Add(Bit Value)
        {
            this.List.Add(Value);
        }

        /// <summary>
        /// Removes only the first Bit with a matching name and returns at once, so the enumeration
        /// never continues after the list has changed.
        /// </summary>
        public void Remove(string Name)
        {
            foreach (Bit bit in this.List)
            {
                if (bit.Name == Name)
                {
                    this.List.Remove(bit);
                    return;
                }
            }
        }

        /// <summary>
        /// Reading through this indexer casts to Bit, so only Bit objects should be stored.
        /// </summary>
        public Bit this[int index]
        {
            get
            {
                return ((Bit)(this.List[index]));
            }
            set
            {
                this.List[index] = value;
            }
        }

        #region ICustomTypeDescriptor Members

        public String GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public String GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        /// <summary>
        /// Ignores the attribute filter and returns one descriptor per Bit, in list order. This is
        /// what makes the grid show fields as child rows. The parameterless overload below falls
        /// back to the default type description instead.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            PropertyDescriptor[] newProps = new PropertyDescriptor[this.Count];
            for (int i = 0; i < this.Count; i++)
            {
                BitPropertyDescriptor prop =
                    new BitPropertyDescriptor(this, i);
                newProps[i] = prop;
            }

            return new PropertyDescriptorCollection(newProps);
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return TypeDescriptor.GetProperties(this, true);
        }

        /// <summary>
        /// Returning this makes the collection the component that every BitPropertyDescriptor reads
        /// from and writes to.
        /// </summary>
        public Object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        #endregion
    }

    /// <summary>
    /// Represents one bit field of a register: its position (Offset and Length), the value shown in
    /// the grid, and parallel TextList and ValueList arrays for enumerated choices.
    /// </summary>
    public class Bit
    {
        private string sName = string.Empty;
        private bool bReadOnly = false;
        private bool bVisible = true;
        private object objValue = null;
        private string sCategory = string.Empty;
        private Type tComponet = null;
        private TypeConverter tConverter = null;
        private string[] textlist = new string[0];
        private int[] valuelist = new int[0];
        private string description = string.Empty;
        private int offset = 0;
        /// <summary>
        /// Defaults to a single-bit field.
        /// </summary>
        private int length = 1;
        public int Length
        {
            get { return length; }
            set { length = value; }
        }
        public int Offset
        {
            get { return offset; }
            set { offset = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        /// <summary>
        /// TextList[i] is the label for ValueList[i]; AddTab always builds the two arrays with the
        /// same length.
        /// </summary>
        public string[] TextList
        {
            get { return textlist; }
            set { textlist = value; }
        }
        public int[] ValueList
        {
            get { return valuelist; }
            set { valuelist = value; }
        }
        public bool ReadOnly
        {
            get
            {
                return bReadOnly;
            }
            set
            {
                bReadOnly = value;
            }
        }

        public string Name
        {
            get
            {
                return sName;
            }

            set
            {
                sName = value;
            }
        }

        public bool Visible
        {
            get
            {
                return bVisible;
            }
            set
            {
                bVisible = value;
            }
        }
        public object Value
        {
            get
            {
                return objValue;
            }
            set
            {
                objValue = value;
            }
        }

        public string Category
        {
            get
            {
                return sCategory;
            }
            set
            {
                sCategory = value;
            }
        }

        public Type ComponentType
        {
            get
            {
                return tComponet;
            }
            set
            {
                tComponet = value;
            }
        }

        public TypeConverter Converter
        {
            get
            {
                return tConverter;
            }
            set
            {
                tConverter = value;
            }
        }
    }
}
