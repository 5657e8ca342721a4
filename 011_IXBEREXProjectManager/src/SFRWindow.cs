/*
 * Hosts the SFR register view as a tool window and keeps its values in step with the debug target,
 * and supplies property-grid descriptors that check edits before storing them. The window builds
 * its control once, then forwards device, length, path and editable settings to it. Refresh
 * marshals RefreshData onto the control's thread, which fills DataDict and then calls SetRegValue
 * to redraw. For two device codes the values come from register buffers; for any other device they
 * come from memory reads over the package's SFRRanges. CustomPropertyDescriptor passes grid reads
 * straight to a CustomProperty and checks writes for a few property names, setting the page's
 * Need_Clean flag only when it accepts a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MPF = Microsoft.VisualStudio.Project;
using Microsoft.Win32;
using Microsoft.VisualStudio.Project;
using IServiceProvider = System.IServiceProvider;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using EnvDTE80;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using UserInterface;
using draleLia.iDebugEngine;

namespace IXBEREX.ProjectManager
{
    [Guid("b7e2a1fd-a428-442f-82da-313fb305b93b")]
    public class SFRWindow : ToolWindowPane
    {
        /// <summary>
        /// Created once in the constructor and returned as Window, so every setter below acts on
        /// the same control instance.
        /// </summary>
        private SFR control;
        public SFRWindow() : base(null)
        {
            this.Caption = Resources.SFRTitle;
            control = new SFR();
            // Any label edit in the tree list reaches AfterEdit, which raises the package's write
            // flag.
            control.treeListView1.AfterLabelEdit += AfterEdit;
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        public void SetLength(int length)
        {
            control.DataLength = length;
        }

        public void SetCaption(string name)
        {
            Caption = name;
        }
        public void SetFilePath(string filepath)
        {
            // The tree list is rebuilt only when the path really changes, so setting the same path
            // again keeps the current tree and its values.
            if (control.FilePath != filepath)
            {
                control.FilePath = filepath;
                control.InitTreeList();
            }
        }
        public void SetDevice(int device)
        {
            control.Device = device;
        }



        /// <summary>
        /// InvalidAddress is cleared at the start of each call; after the call it holds the
        /// addresses that no read supplied, while DataDict keeps its earlier entries for them.
        /// </summary>
        public void RefreshData(object sender, EventArgs e)
        {
            
                try
                {
                    control.InvalidAddress.Clear();
                    ProjectManagerPackage ProManagePackage = this.Package as ProjectManagerPackage;
                    if (control.Device == 1537 || control.Device == 1538)
                    {
                        // Every known address starts out invalid, and each one found in a buffer
                        // is removed below.
                        control.InvalidAddress.AddRange(control.AddrDict.Values);

                        byte[] buffer;
                        Utils.Instance.ReadRegisters(0, out buffer);
                        if (buffer != null)
                        {
                            Dictionary<int, int> data = new Dictionary<int, int>();
                            // Records are five bytes: one byte for the address, then a four-byte
                            // BitConverter value. A 10-byte buffer gives two records, at offsets 0
                            // and 5, and a trailing partial record is dropped by the integer
                            // division. A repeated address keeps its last value.
                            for (int j = 0; j < buffer.Length / 5; j++)
                            {
                                data[(int)buffer[j * 5]] = BitConverter.ToInt32(buffer, j * 5 + 1);
                            }
                            // The loop runs backwards so that RemoveAt does not shift entries that
                            // have not been checked yet.
                            for (int j = control.InvalidAddress.Count - 1; j >= 0; j--)
                            {
                                if (data.ContainsKey(control.InvalidAddress[j]))
                                {
                                    control.DataDict[control.InvalidAddress[j]] = data[control.InvalidAddress[j]];
                                    control.InvalidAddress.RemoveAt(j);
                                }
                            }
                        }

                        if (control.HasCSR)
                        {
                            // The second read, passed -1, is done only when the control has CSR
                            // registers. Its records are eight bytes: a four-byte address followed
                            // by a four-byte value.
                            Utils.Instance.ReadRegisters(-1, out buffer);
                            if (buffer != null)
                            {
                                Dictionary<int, int> data = new Dictionary<int, int>();
                                for (int j = 0; j < buffer.Length / 8; j++)
                                {
                                    data[BitConverter.ToInt32(buffer, j * 8)] = BitConverter.ToInt32(buffer, j * 8 + 4);
                                }
                                for (int j = control.InvalidAddress.Count - 1; j >= 0; j--)
                                {
                                    if (data.ContainsKey(control.InvalidAddress[j]))
                                    {
                                        control.DataDict[control.InvalidAddress[j]] = data[control.InvalidAddress[j]];
                                        control.InvalidAddress.RemoveAt(j);
                                    }
                                }
                            }
                        }


                    }
                    else
                    {
                        byte[] buffer;
                        Dictionary<uint, byte[]> data;
                        int num;

                        // Each range is (start address, byte length). When ReadMemory returns
                        // nonzero, a zero-filled buffer is used, so the registers in that range
                        // show 0.
                        foreach (Tuple<int, int> i in ProManagePackage.debug_config.SFRRanges)
                        {
                            if (Utils.Instance.ReadMemory((uint)i.Item1, i.Item2, out data) != 0)
                            {
                                buffer = new byte[i.Item2];
                                for (num = 0; num < i.Item2; num++)
                                    buffer[num] = 0;
                            }

                            else
                                buffer = data[(uint)i.Item1];

                            foreach (KeyValuePair<string, int> entry in control.AddrDict)
                            {
                                // Only addresses in [start, start + length) take a value from this
                                // range. With start 0x80 and length 16, address 0x85 reads
                                // buffer[5]. Each value is a single byte, 0 to 255.
                                if (entry.Value >= i.Item1 && entry.Value < i.Item1 + i.Item2)
                                {
                                    control.DataDict[entry.Value] = (int)(buffer[entry.Value - i.Item1]);
                                }
                            }
                        }
                    }
                    control.SetRegValue();

                }
                catch (Exception excp)
                {
                    // Any failure during the refresh is shown in a message box. DataDict and
                    // InvalidAddress can be left partly updated, and SetRegValue is skipped.
                    MessageBox.Show("Refresh exception:" + excp.Message.ToString());

                }
            
        }

        /// <summary>
        /// Invoke runs RefreshData on the thread that owns the control and waits for it to finish.
        /// </summary>
        public void Refresh()
        {
            RefreshDataEventHandler RefreshTemp = new RefreshDataEventHandler(RefreshData);
            EventArgs e = new EventArgs();
            control.Invoke(RefreshTemp, this, e);
        }


        public void SetEditable(bool editable)
        {
            control.SetEditable(editable);
        }


        /// <summary>
        /// Every label edit sets the package's write_memory_flag to 1, and nothing in this class
        /// clears it.
        /// </summary>
        public void AfterEdit(object sender, TreeListViewLabelEditEventArgs e)
        {
            ProjectManagerPackage ProManagePackage = this.Package as ProjectManagerPackage;
            ProManagePackage.write_memory_flag = 1;
        }
    }

    /// <summary>
    /// Adapts a CustomProperty to the PropertyDescriptor API so that a property grid can show it.
    /// Reads are forwarded, and writes are checked according to the property's name.
    /// </summary>
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        public CustomProperty property;
        public CustomPropertyDescriptor(ref CustomProperty my_property, Attribute[] attrs)
            : base(my_property.Name, attrs)
        {
            property = my_property;
        }


        /// <summary>
        /// This method and ResetValue together mean the grid offers no reset for these properties.
        /// </summary>
        public override bool CanResetValue(object component)
        {
            return false;
        }
        public override Type ComponentType
        {
            get
            {
                return property.ComponentType;
            }
        }

        /// <summary>
        /// The component argument is ignored, so every component sees the same stored value.
        /// </summary>
        public override object GetValue(object component)
        {
            return property.Value;
        }
        public override string Description
        {
            get
            {
                return property.Description;
            }
        }
        public override string Category
        {
            get
            {
                return property.Category;
            }
        }
        public override string DisplayName
        {
            get
            {
                return property.DisplayName;
            }
        }
        public override TypeConverter Converter
        {
            get
            {
                return property.Converter;
            }
        }
        public override bool IsReadOnly
        {
            get
            {
                return property.ReadOnly;
            }
        }
        public override void ResetValue(object component)
        {
        }
        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
        /// <summary>
        /// Input that is rejected returns without changing Value or Need_Clean. Only an accepted
        /// value marks the page for cleaning.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            if (property.Name == "TargetPath")
            {
                try
                {
                    string path = value.ToString().Trim();
                    // A path containing ':' is handled as absolute. An existing directory is
                    // accepted. Otherwise the code tests that the directory can be made by
                    // creating it and deleting it again, and if that fails it goes on to the
                    // project-relative check.
                    if (path.Contains(":"))
                    {
                        if (Directory.Exists(path))
                        {
                            property.Value = path;
                            property.PropertPage.Need_Clean = true;
                            return;
                        }
                        else
                        {
                            try
                            {
                                Directory.CreateDirectory(path);
                                property.Value = path;
                                property.PropertPage.Need_Clean = true;
                                Directory.Delete(path);
                                return;
                            }
                            catch (Exception)
                            { }
                        }
                    }
                    // Relative paths are resolved from the project file's folder: with the project
                    // at C:\p\a.proj, "out" is tested as C:\p\out, but the stored value stays
                    // "out". If both checks fail, the change is dropped without any message.
                    string ProjectPath = Path.GetDirectoryName(property.Project.Url);
                    string RelativePath = ProjectPath + "\\" + path;
                    if (Directory.Exists(RelativePath))
                    {
                        property.Value = path;
                        property.PropertPage.Need_Clean = true;
                        return;
                    }
                    else
                    {
                        try
                        {
                            Directory.CreateDirectory(RelativePath);
                            property.Value = path;
                            property.PropertPage.Need_Clean = true;
                            Directory.Delete(RelativePath);
                            return;
                        }
                        catch (Exception)
                        { }
                    }
                }
                catch (Exception)
                { }
                return;
            }


            else if (property.Name == "LDFilePath")
            {
                // An empty path is accepted and stored, which clears the setting. A non-empty path
                // must name an existing file, either absolute or relative to the project folder;
                // if it does not, a message is shown and the value is not changed.
                string path = value.ToString().Trim();

                if (path != "")
                {
                    if (path.Contains(":"))
                    {
                        if (!File.Exists(path))
                        {
                            MessageBox.Show(Resources.LDFileMiss);
                            return;
                        }
                    }
                    else
                    {
                        string ProjectPath = Path.GetDirectoryName(property.Project.Url);
                        string RelativePath = ProjectPath + "\\" + path;
                        if (!File.Exists(RelativePath))
                        {
                            MessageBox.Show(Resources.LDFileMiss);
                            return;
                        }
                    }
                }
                property.Value = path;
                property.PropertPage.Need_Clean = true;
                return;
            }
            else if (property.Name == "GCCRamAddress" || property.Name == "GCCRomAddress"
                       || property.Name == "GCCRamSize" || property.Name == "GCCRomSize")
            {
                // An empty entry restores DefaultValue. Any other entry is read as hexadecimal.
                string data = value.ToString().Trim();
                if (data == "")
                {
                    property.Value = property.DefaultValue;
                    property.PropertPage.Need_Clean = true;
                    return;
                }
                int data_hex = 0;
                int max = 0;
                try
                {
                    data_hex = Convert.ToInt32(data, 16);
                    max = Convert.ToInt32(property.Max, 16);
                }
                catch
                {
                    // If either the entry or Max is not valid hex, the edit is dropped without any
                    // message.
                    return;
                }

                // ROM address and size, and RAM size, are limited by Max. GCCRamAddress has no
                // upper limit here.
                if (property.Name == "GCCRomAddress" || property.Name == "GCCRomSize")
                {
                    if (data_hex > max)
                    {
                        MessageBox.Show(Resources.RomOutOfRange);
                        return;
                    }
                }
                if (property.Name == "GCCRamSize")
                {
                    if (data_hex > max)
                    {
                        MessageBox.Show(Resources.RamOutOfRange);
                        return;
                    }
                }
                // The value is written back in a standard form: "1a00" parses to 6656, becomes
                // "1a00", is padded to "00001a00", and is stored as "0x00001A00".
                string res = Convert.ToString(data_hex, 16);
                res = res.PadLeft(8, '0').ToUpper();
                property.Value = "0x" + res;
                property.PropertPage.Need_Clean = true;
                return;
            }

            else
            {
                // Properties with any other name are stored exactly as given, with no checks.
                property.Value = value;
                property.PropertPage.Need_Clean = true;
                return;
            }



        }
        public override Type PropertyType
        {
            get
            {

                // When the property declares no type of its own, its ComponentType is reported
                // instead.
                if (property.PropertyType != null)
                    return property.PropertyType;
                else
                    return property.ComponentType;
            }
        }

        public override object GetEditor(Type editorBaseType)
        {
            // A custom editor on the property takes the place of the default editor lookup.
            if (property.Editor != null)
                return property.Editor;
            else
                return base.GetEditor(editorBaseType);
        }



    }
}
