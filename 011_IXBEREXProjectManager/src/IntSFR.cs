/*
 * Shows peripheral registers of the target's memory in a user control: a menu lists peripherals by
 * group, each checked peripheral gets a tab holding a PropertyGrid of its registers, and each
 * register can expand into its bit fields. SetPeripherals takes the group table, restores the
 * checked names from the project's Peripherals property, builds the menu and opens tabs; menu
 * clicks add or remove tabs and write the list back through SaveChecked. RegCollection and
 * BitColloction implement ICustomTypeDescriptor so the grid asks RegiPropertyDescriptor and
 * BitPropertyDescriptor for one row per register or field. Tabs are filled through
 * Utils.Instance.ReadMemory, and edits write a whole 32-bit word through WriteMemory and then read
 * it back. NotDirty records which tabs hold current data, so switching tabs reads memory only once
 * until SetDirty clears it.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing;
using System.Collections.Generic;
using draleLia.iDebugEngine;
using System.Text;
using Microsoft.Win32;

namespace IXBEREX.ProjectManager
{
    public partial class IntSFR : UserControl
    {
        /// <summary>
        /// Group name mapped to its peripherals, as passed to SetPeripherals; SetPeripherals
        /// compares the instance by reference and does nothing when the same table is passed again.
        /// </summary>
        public Dictionary<string, List<Configuration.Peripheral>> Groups;
        /// <summary>
        /// Flat list of every peripheral in Groups, in dictionary order; lookups by name take the
        /// first match.
        /// </summary>
        public List<Configuration.Peripheral> Peripherals;
        /// <summary>
        /// Names of the peripherals the user has checked; SaveChecked joins them with ';' into the
        /// project's Peripherals property and SetPeripherals splits them back.
        /// </summary>
        public List<string> CheckedPeripherals;
        /// <summary>
        /// Names of tabs whose registers were read since the last SetDirty; a tab in this list is
        /// not read again when it is selected.
        /// </summary>
        public List<string> NotDirty;
        /// <summary>
        /// Project whose properties store the checked list; it must be set before SetPeripherals or
        /// SaveChecked run, because both dereference it directly.
        /// </summary>
        public EVMERIAProjectNode ProjectNode;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TabControl myTabControl;
        private System.Windows.Forms.MenuStrip menuStrip;


        /// <summary>
        /// Starts with empty name lists; Groups and Peripherals stay null until SetPeripherals or
        /// Reset assigns them.
        /// </summary>
        public IntSFR()
        {
            InitializeComponent();
            NotDirty = new List<string>();
            CheckedPeripherals = new List<string>();
        }

        /// <summary>
        /// Returns the control to an empty state by clearing both name lists, replacing Groups with
        /// a new empty table and dropping every tab. Because Groups becomes a new instance, a later
        /// SetPeripherals call passes its reference check and rebuilds.
        /// </summary>
        public void Reset()
        {
            NotDirty = new List<string>();
            CheckedPeripherals = new List<string>();
            
            Groups = new Dictionary<string, List<Configuration.Peripheral>>();
            Peripherals = new List<Configuration.Peripheral>();
            myTabControl.Controls.Clear();
        }

        /// <summary>
        /// Enables or disables the menu and the tabs together; the descriptors' SetValue methods
        /// disable editing before a write and re-enable it themselves only when the write fails.
        /// </summary>
        public void SetEdit(bool edit)
        {
            menuStrip.Enabled = edit;
            myTabControl.Enabled = edit;
        }

        /// <summary>
        /// Loads a new group table; nothing happens when the same dictionary instance is passed
        /// again. Tabs already present are not removed here, since Reset is what clears them.
        /// </summary>
        public void SetPeripherals(Dictionary<string, List<Configuration.Peripheral>> groups)
        {
            if (Groups != groups)
            {
                Groups = groups;

                //读工程，标记工程中已经选择的项
                string peripherals = ProjectNode.GetProjectProperty("Peripherals", true);
                // The stored value is names joined with ';', as SaveChecked writes them; a null or
                // empty property leaves the list empty, while "A;B" yields ["A", "B"].
                CheckedPeripherals = new List<string>();
                if (peripherals != null && peripherals != "")
                {
                    CheckedPeripherals.AddRange(peripherals.Split(';'));
                }

                //记录外设
                Peripherals = new List<Configuration.Peripheral>();
                // Flattens the groups in dictionary order, so the menu handler and tab restoration
                // can search one list by name.
                foreach (KeyValuePair<string, List<Configuration.Peripheral>> kvp in groups)
                {
                    Peripherals.AddRange(kvp.Value);
                }

                // The menu is built after CheckedPeripherals is loaded so each item starts with
                // the right check mark; Checked is assigned before the handler is attached, so
                // building the menu opens no tabs.
                SetItems();

                //添加项目中已经选择的外设
                TabPage tab;
                // Opens a tab for each checked peripheral in Peripherals order and reads its
                // registers at once, which also records the tab in NotDirty.
                foreach (Configuration.Peripheral peripheral in Peripherals)
                {
                    if (CheckedPeripherals.Contains(peripheral.Name))
                    {
                        tab = AddTab(peripheral);
                        RefreshTab(tab);
                    }
                }
            }

        }

        /// <summary>
        /// Rebuilds the menu from Groups by delegating to SetMenuItems.
        /// </summary>
        public void SetItems()
        {
            //IntSFR Menu
            SetMenuItems();
        }

        /// <summary>
        /// Builds one top-level menu whose entries follow Groups: a group with one peripheral
        /// becomes a checkable leaf named after that peripheral, a group with several becomes a
        /// submenu named by its key with one checkable leaf per peripheral, and an empty group gets
        /// no entry. Example: {"UART": [UART0, UART1], "ADC": [ADC0]} gives a UART submenu holding
        /// UART0 and UART1, plus a leaf named ADC0.
        /// </summary>
        public void SetMenuItems()
        {
            // Clears old entries first so repeated calls do not stack menus.
            menuStrip.Items.Clear();

            ToolStripMenuItem menu = new ToolStripMenuItem();
            menu.Size = new Size(38, 21);
            menu.Text = "分组";

            ToolStripMenuItem item;
            ToolStripMenuItem it;
            foreach (KeyValuePair<string, List<Configuration.Peripheral>> kvp in Groups)
            {
                item = new ToolStripMenuItem();
                item.Size = new Size(38, 21);

                if (kvp.Value.Count != 0)
                {
                    // Single-peripheral groups skip the submenu level and show the peripheral's
                    // own name, not the group key.
                    if (kvp.Value.Count == 1)
                    {
                        item.Text = kvp.Value[0].Name;
                        if (CheckedPeripherals.Contains(kvp.Value[0].Name))
                        {
                            item.Checked = true;
                        }
                        else
                        {
                            item.Checked = false;
                        }

                        // CheckOnClick lets a click flip Checked, which raises CheckedChanged and
                        // reaches MenuCheckedChanged; the initial state was assigned above, before
                        // this handler was attached.
                        item.CheckOnClick = true;
                        item.CheckedChanged += new EventHandler(MenuCheckedChanged);
                    }
                    else
                    {
                        // With several peripherals, the group key names a submenu and only its
                        // leaves are checkable.
                        item.Text = kvp.Key;
                        foreach (Configuration.Peripheral peripheral in kvp.Value)
                        {
                            it = new ToolStripMenuItem();
                            it.Size = new Size(38, 21);

                            it.Text = peripheral.Name;
                            if (CheckedPeripherals.Contains(peripheral.Name))
                            {
                                it.Checked = true;
                            }
                            else
                            {
                                it.Checked = false;
                            }

                            it.CheckOnClick = true;
                            it.CheckedChanged += new EventHandler(MenuCheckedChanged);

                            item.DropDownItems.Add(it);
                        }
                    }

                    menu.DropDownItems.Add(item);
                }
            }

            menuStrip.Items.AddRange(new ToolStripItem[]{ 
                menu});
        }

        /// <summary>
        /// Handles a check toggle on any leaf item; the item's Text is the peripheral name, and it
        /// serves as the key for the checked list, the tab name and the lookup in Peripherals.
        /// </summary>
        public void MenuCheckedChanged(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (item.Checked)
            {
                // Checking opens a new tab for the first peripheral with this name, brings it to
                // the front and reads its registers immediately.
                CheckedPeripherals.Add(item.Text);

                TabPage tab;
                foreach (Configuration.Peripheral peripheral in Peripherals)
                {
                    if (peripheral.Name == item.Text)
                    {
                        tab = AddTab(peripheral);
                        myTabControl.SelectedTab = tab;
                        RefreshTab(tab);
                        break;
                    }
                }
            }
            else
            {
                // Unchecking removes one occurrence of the name, then removes the tab of the same
                // name, provided the name is present in Peripherals.
                CheckedPeripherals.Remove(item.Text);

                foreach (Configuration.Peripheral peripheral in Peripherals)
                {
                    if (peripheral.Name == item.Text)
                    {
                        RemoveTab(item.Text);
                        break;
                    }
                }
            }

            //标记工程中已经选择的项
            SaveChecked();
        }

        /// <summary>
        /// Writes CheckedPeripherals to the project's Peripherals property as a ';'-joined string;
        /// ["UART0", "ADC0"] becomes "UART0;ADC0" and an empty list becomes "". Only projects whose
        /// ProjectType is "HR32Bit" or "CPP" are written; for any other type the property keeps its
        /// previous value.
        /// </summary>
        public void SaveChecked()
        {

            if (ProjectNode.GetProjectProperty("ProjectType") == "HR32Bit" || ProjectNode.GetProjectProperty("ProjectType") == "CPP")
            {
                if (CheckedPeripherals.Count > 0)
                {
                    string[] peripherals = CheckedPeripherals.ToArray();
                    string per = string.Join(";", peripherals);
                    ProjectNode.SetProjectProperty("Peripherals", per);
                }
                else
                {
                    ProjectNode.SetProjectProperty("Peripherals", "");
                }
            }
        }

        /// <summary>
        /// Creates a tab named after the peripheral, holding a PropertyGrid bound to a new
        /// RegCollection. Each register becomes a BitColloction and each of its fields a Bit, so
        /// the grid shows one row per register that can expand into field rows. The tab is added
        /// but not selected and no memory is read here; callers follow with RefreshTab.
        /// </summary>
        public TabPage AddTab(Configuration.Peripheral peripheral)
        {
            TabPage tabPage = new TabPage();
            tabPage.Name = peripheral.Name;
            tabPage.Text = peripheral.Name;
            tabPage.Size = myTabControl.Size;

            PropertyGrid addGrid = new PropertyGrid();
            addGrid.Dock = DockStyle.Fill;
            // A fixed-width font lines up the hex digits of the register values.
            addGrid.Font = new Font("Courier New", 9, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            addGrid.ToolbarVisible = false;

            // The collection keeps the base address, so descriptors can compute each register's
            // address as BaseAddr + Offset, and keeps a back reference to this control for
            // SetEdit.
            RegCollection regarray = new RegCollection();
            regarray.BaseAddr = peripheral.BaseAddr;
            regarray.Window = this;

            foreach (Configuration.Register reg in peripheral.Registers)
            {

                BitColloction bt = new BitColloction();
                bt.Category = peripheral.Name;
                bt.Name = reg.Name;
                bt.Offset = reg.Offset;
                // Each register also carries the base address and the project, which the
                // descriptors use for writes and for setting the package's write flag.
                bt.BaseAddr = regarray.BaseAddr;
                bt.Project = this.ProjectNode;
                bt.Window = this;
                
                // Bit 2 of Access marks the register writable and bit 1 marks it visible: Access 3
                // gives a visible, editable register, Access 1 a visible read-only one, and Access
                // 2 a hidden writable one.
                if ((reg.Access & 2) == 2)
                {
                    bt.ReadOnly = false;
                }
                else
                {
                    bt.ReadOnly = true;
                }

                if ((reg.Access & 1) == 1)
                {
                    bt.Visible = true;
                }
                else
                {
                    bt.Visible = false;
                }

                string description = reg.Description;

                // Appends the absolute address as eight uppercase hex digits; BaseAddr 0x40001000
                // with Offset 0x10 adds " @0x40001010".
                description += " @0x" + Convert.ToString((uint)(peripheral.BaseAddr + reg.Offset), 16).PadLeft(8, '0').ToUpper();

                bt.Description = description;

                // Registers with a field list get the expandable converter, so their row can
                // expand into fields; registers without fields get the plain string converter and
                // show only the hex value.
                if (reg.Fields != null)
                {
                    bt.Converter = new RegExpandableConverter();

                    foreach (Configuration.RegisterField field in reg.Fields)
                    {
                        // Each field becomes a Bit whose Offset and Length place it inside the
                        // 32-bit register; its Value is filled later, when the register's Value is
                        // set.
                        Bit bit = new Bit();
                        bit.Name = field.Name;
                        bit.ComponentType = typeof(Enum);
                        bit.Value = 0;
                        bit.Offset = field.Offset;
                        bit.Length = field.Length;

                        // A field can be editable only when its register is: a read-only register
                        // forces every field read-only, otherwise bit 2 of the field's Access
                        // decides.
                        if (bt.ReadOnly)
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

                        // Likewise a hidden register hides all its fields; otherwise bit 1 of the
                        // field's Access decides visibility.
                        if (bt.Visible)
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

                        string d = field.Description;
                        // Appends the bit range as [high:low]; Offset 4 with Length 3 gives "
                        // @[6:4]".
                        d += " @[" + (field.Offset + field.Length - 1).ToString();
                        d += ":" + field.Offset.ToString() + "]\n";
                        string[] array;
                        int[] values;
                        // TextList and ValueList are parallel, so entry i of one pairs with entry
                        // i of the other; BitPropertyDescriptor.SetValue maps a chosen text back
                        // to its number through this pairing. An enumerated value without a name
                        // uses its description as the text and adds no line to the field
                        // description, and a field without enumerated values gets empty lists.
                        if (field.EnumValues != null)
                        {
                            array = new string[field.EnumValues.Count];
                            values = new int[field.EnumValues.Count];

                            for (int i = 0; i < field.EnumValues.Count; i++)
                            {
                                Configuration.EnumeratedValue item = field.EnumValues[i];
                                if (item.Name != "")
                                {
                                    array[i] = item.Name;
                                    values[i] = item.Value;
                                    d += item.Name + " -> " + item.Description + " \n";
                                }
                                else
                                {
                                    array[i] = item.Description;
                                    values[i] = item.Value;
                                }
                            }
                        }
                        else
                        {
                            array = new string[0];
                            values = new int[0];
                        }

                        bit.ValueList = values;
                        bit.TextList = array;
                        bit.Converter = new BitConverter(array, values);

                        bit.Description = d;

                        bt.Add(bit);
                    }
                }
                else//no fields
                {
                    bt.Converter = new RegStringConverter();
                }

                // This is set after all fields are added because the Value setter splits the
                // number into each Bit already in the list; set any earlier, the fields would keep
                // 0.
                bt.Value = reg.ResetValue;
                regarray.Add(bt);
            }

            addGrid.SelectedObject = regarray;
            // NoSort keeps the registers in the order of the peripheral definition instead of
            // alphabetical order.
            addGrid.PropertySort = PropertySort.NoSort;
            tabPage.Controls.Add(addGrid);
            myTabControl.Controls.Add(tabPage);

            return tabPage;
        }

        /// <summary>
        /// Removes the tab page named after a peripheral: Find searches by Name through the tab
        /// control and its children, and each match is passed to Remove on the tab control's own
        /// collection.
        /// </summary>
        public void RemoveTab(string name)
        {
            Control[] ctrl = myTabControl.Controls.Find(name, true);
            foreach (Control c in ctrl)
            {
                myTabControl.Controls.Remove(c);
            }
        }

        /// <summary>
        /// Re-reads the selected tab, if there is one.
        /// </summary>
        public void RefreshCurrentTab()
        {
            if (myTabControl.SelectedTab != null)
            {
                RefreshTab(myTabControl.SelectedTab);
            }
        }

        /// <summary>
        /// Reads every register of the tab's grid from memory and redraws the grid. Memory is
        /// fetched 80 bytes at a time from a register's address, and each returned block is kept as
        /// an inclusive address range, so later registers whose four bytes lie inside a fetched
        /// block are decoded without another read. With base 0x40000000, a read at offset 0 caches
        /// 0x40000000..0x4000004F if one block comes back; offset 0x4C is served from it (0x4C + 3
        /// = 0x4F), while offset 0x50 triggers a new read.
        /// </summary>
        public void RefreshTab(TabPage tab)
        {
            foreach (Control c in tab.Controls)
            {
                // Only PropertyGrid children are processed; AddTab puts exactly one grid in each
                // tab.
                if (c.GetType() == typeof(PropertyGrid))
                {
                    PropertyGrid grid = c as PropertyGrid;
                    RegCollection regs = grid.SelectedObject as RegCollection;

                    // Cache of the blocks read during this refresh only, keyed by (first address,
                    // last address), both inclusive.
                    Dictionary<Tuple<uint, uint>, byte[]> bytesDic = new Dictionary<Tuple<uint, uint>, byte[]>();
                    foreach (BitColloction reg in regs)
                    {
                        uint addr = regs.BaseAddr + (uint)reg.Offset;

                        bool b = false;
                        foreach (Tuple<uint, uint> t in bytesDic.Keys)
                        {
                            // A register fits a block when both its first and its last byte lie
                            // inside it; the value is then decoded at byte offset addr - start, in
                            // the machine's byte order.
                            if (addr >= t.Item1 && (addr + 3) <= t.Item2)
                            {
                                byte[] bytesTmp = bytesDic[t];
                                reg.Value = System.BitConverter.ToInt32(bytesTmp, (int)(addr - t.Item1));
                                b = true;
                                break;
                            }
                        }
                        if (b)
                        {
                            continue;
                        }

                        // Without a debug process, a register not already covered by a cached
                        // block shows 0.
                        if (Utils.Instance.IDebugProcess == null)
                        {
                            reg.Value = 0;
                            continue;
                        }

                        // read reg
                        Dictionary<uint, byte[]> bytes;
                        // Reads 80 bytes; the result can come back as several address-keyed
                        // blocks, and each block is cached even when it does not contain this
                        // register.
                        Utils.Instance.ReadMemory(addr, 80, out bytes);
                        foreach (uint address in bytes.Keys)
                        {
                            Tuple<uint, uint> t1 = new Tuple<uint, uint>(address, (uint)(address + bytes[address].Length - 1));
                            bytesDic[t1] = bytes[address];
                            if (addr >= t1.Item1 && (addr + 3) <= t1.Item2)
                            {
                                reg.Value = System.BitConverter.ToInt32(bytes[address], (int)(addr - t1.Item1));
                            }
                        }
                    }

                    // Redraws once all values are set, so the register and field values appear
                    // together.
                    grid.Refresh();
                }
            }

            //标记工作区，当前工作区已经显示无需二次读取
            if (!NotDirty.Contains(tab.Name))
            {
                // Marks the tab as current, so selecting it again does not re-read memory until
                // SetDirty runs.
                NotDirty.Add(tab.Name);
            }
        }

        /// <summary>
        /// Marks all tabs stale, so each one is read again the next time it is selected; the tab
        /// currently shown is not re-read by this call.
        /// </summary>
        public void SetDirty()
        {
            NotDirty.Clear();
        }

        //选择新的标签，检查是否需要继续读取内存中的数据
        private void myTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reads the newly selected tab only when it is not in NotDirty.
            if (myTabControl.SelectedTab != null && !NotDirty.Contains(myTabControl.SelectedTab.Name))
            {
                RefreshCurrentTab();
            }
        }

        /// <summary>
        /// Disposes the designer components before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a panel anchored to all four sides, holding the menu strip at the top and the
        /// tab control below it at y = 27, both stretching with the control; the tab control's
        /// SelectedIndexChanged is wired to the refresh-on-select handler.
        /// </summary>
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
    }


    /// <summary>
    /// Register list for one peripheral and the object the PropertyGrid shows. Its GetProperties
    /// with attributes returns one RegiPropertyDescriptor per register, so each register appears as
    /// its own row in place of the collection's normal properties; the other ICustomTypeDescriptor
    /// members fall back to TypeDescriptor defaults.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RegCollection : CollectionBase, ICustomTypeDescriptor
    {
        /// <summary>
        /// Peripheral base address, added to each register's Offset to form that register's memory
        /// address.
        /// </summary>
        private uint base_addr;
        /// <summary>
        /// Owning control; the register descriptors call its SetEdit around writes.
        /// </summary>
        private IntSFR window;

        public RegCollection()
        {
        }


        public IntSFR Window
        {
            get { return window; }
            set { window = value; }
         }

        public uint BaseAddr
        {
            get { return base_addr; }
            set { base_addr = value; }        // Sets and gets the base_addr property.
        }
      
        public void Add(BitColloction Value)
        {
            List.Add(Value);
        }

        /// <summary>
        /// Removes the first register with the given name; any later duplicates stay.
        /// </summary>
        public void Remove(string Name)
        {
            foreach (BitColloction bt in List)
            {
                if (bt.Name == Name)
                {
                    List.Remove(bt);
                    break;
                }
            }
        }

        /// <summary>
        /// Typed access by position; descriptors hold a fixed index into this list, so an index
        /// keeps pointing at the same register only while the list is not reordered or shortened.
        /// </summary>
        public BitColloction this[int index]
        {
            get { return (BitColloction)List[index]; }
            set { List[index] = value; }
        }

        //override the TypeDescriptor.
        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetComponentName()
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
        /// The attributes filter is ignored; one descriptor named "#0", "#1" and so on is created
        /// per register in list order, and each reads its register by index whenever the grid asks.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            PropertyDescriptorCollection pds = new PropertyDescriptorCollection(null);

            for (int i = 0; i < List.Count; i++)
            {
                RegiPropertyDescriptor pd = new RegiPropertyDescriptor(this, i);
                pds.Add(pd);
            }
            return pds;
        }

        /// <summary>
        /// Only the overload with attributes builds per-register descriptors; this one returns the
        /// default set.
        /// </summary>
        public PropertyDescriptorCollection GetProperties()
        {
            return TypeDescriptor.GetProperties(this, true);
        }

        /// <summary>
        /// Descriptors receive this collection as the owner of every property.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

    }

    /// <summary>
    /// One register: it holds its address parts, access flags, grid text and its list of Bit
    /// fields. Like RegCollection it supplies its own descriptors, one BitPropertyDescriptor per
    /// field, which appear under the register row when its converter expands it.
    /// </summary>
    public class BitColloction : CollectionBase, ICustomTypeDescriptor
    {

        private bool bReadOnly;
        private object objValue;
        private Type tComponet;
        private TypeConverter tConverter;
        private int offset;
        private uint base_addr;
        private EVMERIAProjectNode project;
        private IntSFR window;


        private string name = string.Empty;
        private bool bVisible = true;
        private string sCategory = string.Empty;
        private string description = string.Empty;


        public BitColloction()
        {
        }

        public IntSFR Window
        {
            get { return window; }
            set { window = value; }
        }

        public EVMERIAProjectNode Project
        {
            get { return project; }
            set { project = value; }
        }

        public uint BaseAddr
        {
            get { return base_addr; }
            set { base_addr = value; }        // Sets and gets the base_addr property.
        }
        
        public int Offset
        {
            get { return offset; }
            set { offset = value; }        // Sets and gets the offset property.
        }

        public bool ReadOnly
        {
            get { return bReadOnly; }
            set { bReadOnly = value; }        // Sets and gets the ReadOnly property.
        }

        public bool Visible
        {
            get { return bVisible; }
            set { bVisible = value; }        // Sets and gets the Visible property.
        }

        /// <summary>
        /// Register value as a boxed int; setting it also recomputes every field's Value from the
        /// new number, while null is ignored and leaves both unchanged.
        /// </summary>
        public object Value
        {
            get { return objValue; }
            set
            {
                if (value != null)
                {
                    objValue = value;
                    foreach (Bit b in List)	// 对于每个SFR bit设其值
                    {
                        // Shifts the field's top bit up to bit 31, then a logical shift through
                        // uint drops the lower bits. For value 0xF0, Offset 4 and Length 4, a left
                        // shift by 24 gives 0xF0000000 and a right shift by 28 gives 15. The value
                        // must unbox to int, or the cast throws.
                        b.Value = (int)((uint)(((int)value) << (32 - b.Offset - b.Length)) >> (32 - b.Length));
                    }

                }
            }        // Sets and gets the Value property.
        }

        public string Category
        {
            get { return sCategory; }
            set { sCategory = value; }
        }

        public Type ComponentType
        {
            get { return tComponet; }
            set { tComponet = value; }
        }

        public TypeConverter Converter
        {
            get { return tConverter; }
            set { tConverter = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public void Add(Bit Value)
        {
            List.Add(Value);
        }

        /// <summary>
        /// Removes the first field with the given name.
        /// </summary>
        public void Remove(string Name)
        {
            foreach (Bit bt in List)
            {
                if (bt.Name == Name)
                {
                    List.Remove(bt);
                    break;
                }
            }
        }

        public Bit this[int index]
        {
            get { return (Bit)List[index]; }
            set { List[index] = value; }
        }

        //override the TypeDescriptor.
        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetComponentName()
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
        /// Builds one descriptor per field, named "#0", "#1" and so on, ignoring the filter; these
        /// are the rows shown under an expanded register.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            PropertyDescriptor[] pds = new PropertyDescriptor[this.Count];
            for (int i = 0; i < this.Count; i++)
            {
                BitPropertyDescriptor pd = new BitPropertyDescriptor(this, i);
                pds[i] = pd;
            }
            return new PropertyDescriptorCollection(pds);
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return TypeDescriptor.GetProperties(this, true);
        }

        /// <summary>
        /// Every field descriptor reads from this register, so it is the owner for each one.
        /// </summary>
        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

    }

    //The class for the collection element
    public class Bit
    {
        private string sName = string.Empty;
        private bool bVisible = true;
        private string sCategory = string.Empty;
        private bool bReadOnly;
        private object objValue;
        private Type tComponet;
        private TypeConverter tConverter;

        /// <summary>
        /// Enumerated names and values, as parallel arrays filled by AddTab; both are empty when
        /// the field has no enumeration.
        /// </summary>
        private string[] textlist = new string[0];
        private int[] valuelist = new int[0];

        private string description = string.Empty;

        private int offset;
        /// <summary>
        /// Defaults to a one-bit field until AddTab sets the real width.
        /// </summary>
        private int length = 1;
        public int Length
        {
            get { return length; }
            set { length = value; }        // Sets and gets the length property.
        }
        public int Offset
        {
            get { return offset; }
            set { offset = value; }        // Sets and gets the offset property.
        }
        public string Description
        {
            get { return description; }
            set { description = value; }        // Sets and gets the description property.
        }

        public string[] TextList
        {
            get { return textlist; }
            set { textlist = value; }        // Sets and gets the textlist property.
        }

        public int[] ValueList
        {
            get { return valuelist; }
            set { valuelist = value; }        // Sets and gets the valuelist property.
        }

        public bool ReadOnly
        {
            get { return bReadOnly; }
            set { bReadOnly = value; }        // Sets and gets the ReadOnly property.
        }

        public string Name
        {
            get { return sName; }
            set { sName = value; }
        }

        public bool Visible
        {
            get { return bVisible; }
            set { bVisible = value; }        // Sets and gets the Visible property.
        }

        /// <summary>
        /// Field value extracted from the register by BitColloction.Value; this setter writes
        /// nothing to memory.
        /// </summary>
        public object Value
        {
            get { return objValue; }
            set { objValue = value; }        // Sets and gets the Value property.
        }

        public string Category
        {
            get { return sCategory; }
            set { sCategory = value; }        // Sets and gets the Category property.
        }

        public Type ComponentType
        {
            get { return tComponet; }
            set { tComponet = value; }        // Sets and gets the ComponentType property.
        }

        public TypeConverter Converter
        {
            get { return tConverter; }
            set { tConverter = value; }        // Sets and gets the Converter property.
        }

    }

    /// <summary>
    /// Grid row for one field of a register; every call resolves the Bit through the register's
    /// list at a fixed index, so the row reflects whatever Bit currently sits at that position.
    /// </summary>
    public class BitPropertyDescriptor : PropertyDescriptor
    {
        public BitColloction collection = null;
        private int index = -1;

        /// <summary>
        /// The internal name "#" plus the index keeps descriptors unique, while the grid shows
        /// DisplayName, which is the field's name.
        /// </summary>
        public BitPropertyDescriptor(BitColloction coll, int idx) : base("#" + idx.ToString(), null)
        {
            collection = coll;
            index = idx;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// ComponentType and PropertyType both return the Bit's ComponentType, which AddTab sets to
        /// typeof(Enum) for every field.
        /// </summary>
        public override Type ComponentType
        {
            get
            {
                return this.collection[index].ComponentType;
            }
        }

        public override object GetValue(object component)
        {
            return collection[index].Value;
        }

        public override string Description
        {
            get
            {
                return collection[index].Description;
            }
        }

        public override string Category
        {
            get
            {
                return collection[index].Category;
            }
        }

        public override string DisplayName
        {
            get
            {
                return collection[index].Name;
            }
        }

        public override TypeConverter Converter
        {
            get
            {
                return collection[index].Converter;
            }
        }


        /// <summary>
        /// Field rows follow the Bit's ReadOnly flag, which AddTab derives from the register's and
        /// the field's access.
        /// </summary>
        public override bool IsReadOnly
        {
            get { return collection[index].ReadOnly; }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Writes one field by rewriting the whole register word. The new value is either text,
        /// mapped to a number through TextList and ValueList, or an int; text not found in TextList
        /// writes 0 into the field. Editing is disabled first and is re-enabled here only if the
        /// write fails.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            collection.Window.SetEdit(false);

            // Builds a mask of Length ones shifted to the field's position; Length 3 with Offset 4
            // gives 0b111 << 4 = 0x70.
            int b = 1;
            for (int i = 1; i < (int)collection[index].Length; i++)b = (b << 1) | 1;
            b <<= (int)collection[index].Offset;

            int v = 0;
            if (value.GetType() == typeof(string))
            {
                // Linear search for the chosen text; when texts repeat, the first match wins.
                int valueIndex = -1;
                for (int i = 0; i < collection[index].TextList.Length; i++)
                {
                    if (collection[index].TextList[i] == (string)value)
                    {
                        valueIndex = i;
                        break;
                    }
                }

                if (valueIndex != -1)
                {
                    v = collection[index].ValueList[valueIndex];
                }
            }
            else
            {
                v = (int)value;
            }

            // Clears the field's bits in the register's current value and ORs in the new value.
            // For register value 0xFF, mask 0x70 and v = 2, 0xFF & ~0x70 = 0x8F, and adding 2 << 4
            // = 0x20 gives 0xAF.
            int val = (int)collection.Value;
            val = (val & ~b) | (v << (int)collection[index].Offset);

            // The address comes from the register, not the field, because the write covers all 32
            // bits.
            uint addr = collection.BaseAddr + (uint)collection.Offset;

            // A return of 0 counts as success; the package's write flag is then set and the
            // register is read back, so the grid shows what memory now holds rather than the value
            // that was sent.
            int ret = Utils.Instance.WriteMemory(addr, System.BitConverter.GetBytes(val));
            if (ret == 0)
            {
                ProjectManagerPackage package = collection.Project.Package as ProjectManagerPackage;
                package.write_memory_flag = 1;

                // read reg
                Dictionary<uint, byte[]> bytes;
                ret = Utils.Instance.ReadMemory(addr, 4, out bytes);
                // The read-back is applied only when at least four bytes come back in a block
                // starting exactly at the register address; otherwise the register keeps its old
                // value in the grid.
                if (ret == 0 && bytes.ContainsKey(addr) && bytes[addr].Length >= 4)
                {
                    // Setting the register's Value also splits the new number into every field.
                    collection.Value = System.BitConverter.ToInt32(bytes[addr], 0);
                }
            }
            else
            {
                collection.Window.SetEdit(true);
            }
        }

        public override Type PropertyType
        {
            get
            {
                return this.collection[index].ComponentType;
            }
        }

        protected override void OnValueChanged(object component, EventArgs e)
        {
            base.OnValueChanged(component, e);
        }

    }

    /// <summary>
    /// Grid row for one register of a RegCollection. GetValue returns the BitColloction itself, so
    /// the register's converter turns it into the "0x..." text and, with RegExpandableConverter,
    /// expands it into field rows.
    /// </summary>
    public class RegiPropertyDescriptor : PropertyDescriptor
    {
        public RegCollection collection = null;
        private int index = -1;

        public RegiPropertyDescriptor(RegCollection coll, int idx) :
            base("#" + idx.ToString(), null)
        {
            collection = coll;
            index = idx;
        }

        /// <summary>
        /// Returns an empty attribute set for the register row.
        /// </summary>
        public override AttributeCollection Attributes
        {
            get
            {
                AttributeCollection attrs = new AttributeCollection(null);
                return attrs;
            }
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            get
            {
                return this.collection.GetType();
            }
        }

        public override object GetValue(object component)
        {
            return collection[index];
        }

        public override string Description
        {
            get
            {
                return collection[index].Description;
            }
        }

        public override string Category
        {
            get
            {
                return collection[index].Category;
            }
        }

        public override string DisplayName
        {
            get
            {
                return collection[index].Name;
            }
        }

        public override TypeConverter Converter
        {
            get
            {
                return collection[index].Converter;
            }
        }


        /// <summary>
        /// Register rows always accept edits, whatever the register's ReadOnly flag; field rows
        /// check their own flag instead.
        /// </summary>
        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        /// <summary>
        /// Writes a whole register. The value is expected to be the int the register's converter
        /// parsed from hex text; null, which the converter returns for unparsable text, writes
        /// nothing and leaves editing unchanged.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            if (value != null)
            {
                collection.Window.SetEdit(false);

                // Adds the register's own Offset to the shared base address; 0x40001000 + 0x10
                // gives 0x40001010.
                uint addr = collection.BaseAddr + (uint)collection[index].Offset;
                int ret = Utils.Instance.WriteMemory(addr, System.BitConverter.GetBytes((int)value));
                // On success, sets the package's write flag and reads the four bytes back, so the
                // row and its fields show the value memory now holds; on failure, re-enables
                // editing.
                if (ret == 0)
                {
                    ProjectManagerPackage package = collection[index].Project.Package as ProjectManagerPackage;
                    package.write_memory_flag = 1;

                    // read reg
                    Dictionary<uint, byte[]> bytes;
                    ret = Utils.Instance.ReadMemory(addr, 4, out bytes);
                    if (ret == 0 && bytes.ContainsKey(addr) && bytes[addr].Length >= 4)
                    {
                        collection[index].Value = System.BitConverter.ToInt32(bytes[addr], 0);
                    }
                }
                else
                {
                    collection.Window.SetEdit(true);
                }
            }
        }

        /// <summary>
        /// Reported as string, so the grid edits the row as text, which the converter parses as
        /// hexadecimal.
        /// </summary>
        public override Type PropertyType
        {
            get
            {
                return typeof(String);
            }
        }

        public override PropertyDescriptorCollection GetChildProperties(object instance,
                                                                    Attribute[] filter)
        {
            PropertyDescriptorCollection pds = base.GetChildProperties(instance, filter);
            return pds;
        }
    }

    ///<summary> Converts <see cref="Int32"/>  values to register type and vice versa. </summary>
    public class RegExpandableConverter : ExpandableObjectConverter
    {

        public RegExpandableConverter()
        {
        }


        /// <summary>
        /// Accepts conversion from any type, because ConvertFrom turns the value into text and
        /// parses that.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return true;
        }


        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Offers no drop-down of standard values for register rows.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return false;
        }

        ///<summary> Converts the given value object to the register string type </summary>
        ///<param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        ///<param name="culture">The <see cref="CultureInfo"/> to use as the current culture.</param>
        ///<param name="value">The <see cref="Object"/> to convert.</param>
        ///<returns>An <see cref="Int32"/> that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Accepts text such as "1F" or "0x1F" (both give 31); eight hex digits above 7FFFFFFF
            // wrap to negative, so "FFFFFFFF" gives -1. Unparsable text or a null value ends in
            // the catch and yields null, which RegiPropertyDescriptor.SetValue ignores.
            try
            {
                // Parse the hexadecimal text.
                return Convert.ToInt32(value.ToString(), 16);
            }
            catch
            {
                return null;
            }
        }

        ///<summary> Converts the given register type to a string using the specified
        ///<see cref="ITypeDescriptorContext"/> and <see cref="CultureInfo"/>.  </summary>
        ///<param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        ///<param name="culture">The <see cref="CultureInfo"/> to use as the current culture.</param>
        ///<param name="value">The <see cref="BitColloction"/> to convert.</param>
        ///<param name="destinationType">The <see cref="Type"/> to convert the <paramref name="value"/> to</param>
        ///<returns>An <see cref="String"/> that represents the converted register.</returns>
        public override object ConvertTo(ITypeDescriptorContext context,
            System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Create a register <see cref="string" />.
            BitColloction reg = value as BitColloction;
            // Anything other than a register goes to the base converter.
            if (reg == null)
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }

            int v = (int)reg.Value;
            // Formats as eight uppercase hex digits with a 0x prefix, using two's complement for
            // negatives: 255 gives "0x000000FF" and -1 gives "0xFFFFFFFF". The destination type is
            // not checked, so a register always yields this string.
            return "0x" + Convert.ToString(v, 16).ToUpper().PadLeft(8, '0');

        }

        ///<summary> Retrieves a collection containing a set of standard values for the data type this validator is
        ///designed for.  </summary>
        ///<param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        ///<returns>A <see cref="TypeConverter.StandardValuesCollection"/> that holds a standard set of valid values.</returns>
        ///<remarks>Otherwise, returns null.</remarks>
        public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return base.GetStandardValues(context);
        }

        ///<summary>
        /// Gets the properties of the register.
        ///</summary>
        public override PropertyDescriptorCollection GetProperties(
        ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            // The ExpandableObjectConverter lookup reaches BitColloction.GetProperties, so an
            // expanded register lists one row per field.
            PropertyDescriptorCollection pds;
            pds = base.GetProperties(context, value, attributes);
            return pds;
        }
    }

    ///<summary> Converts <see cref="Int32"/>  values to register type and vice versa. </summary>
    public class RegStringConverter : StringConverter
    {
        ///<summary> Converts the given value object to the register string type </summary>
        ///<param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        ///<param name="culture">The <see cref="CultureInfo"/> to use as the current culture.</param>
        ///<param name="value">The <see cref="Object"/> to convert.</param>
        ///<returns>An <see cref="Int32"/> that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Same hex parsing as the expandable converter: text becomes an int, or null when
            // parsing fails.
            try
            {
                // Parse the hexadecimal text.
                return Convert.ToInt32(value.ToString(), 16);
            }
            catch
            {
                return null;
            }
        }

        ///<summary> Converts the given register type to a string using the specified
        ///<see cref="ITypeDescriptorContext"/> and <see cref="CultureInfo"/>.  </summary>
        ///<param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        ///<param name="culture">The <see cref="CultureInfo"/> to use as the current culture.</param>
        ///<param name="value">The <see cref="BitColloction"/> to convert.</param>
        ///<param name="destinationType">The <see cref="Type"/> to convert the <paramref name="value"/> to</param>
        ///<returns>An <see cref="String"/> that represents the converted register.</returns>
        public override object ConvertTo(ITypeDescriptorContext context,
            System.Globalization.CultureInfo culture, object value, Type destinationType)
        {

            // Registers without fields use this converter; a register is shown as its 0x-prefixed
            // eight-digit value, and anything else goes to StringConverter.
            BitColloction reg = value as BitColloction;
            if (reg == null)
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }

            int v = (int)reg.Value;
            return  "0x" + Convert.ToString(v, 16).ToUpper().PadLeft(8, '0');

        }

    }

}
