/*
 * Modal property-grid editors for project settings, each opening a dialog and returning either a
 * new value or the incoming one. FileEditor picks a linker script and converts the choice to a
 * path relative to its base. ConfigEditor and ChipEditor work on the chip held by a
 * GeneralPropertyPage. ConfigEditor edits the chip's configuration word and crystal. ChipEditor
 * switches the chip, then resets the page's configuration and crystal and resizes the package's
 * compile page. Every editor returns the original value on cancel, when the editor service is
 * missing, or when an exception is caught.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.ComponentModel;
using System.Web;
using Configuration;
using UserInterface;
using System.IO;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Lets the user pick one linker script (*.ld) and stores it as a path relative to base_path
    /// rather than as an absolute path, unless no relative path exists (such as on another drive).
    /// </summary>
    internal class FileEditor : UITypeEditor
    {
        /// <summary>
        /// Parsed with new Uri when a file is chosen, so it must be an absolute path; otherwise
        /// that call throws and the catch returns the original value.
        /// </summary>
        string base_path;
        public FileEditor(string path)
        {
            base_path = path;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            try
            {
                IWindowsFormsEditorService svc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (svc != null && value is string)
                {
                    OpenFileDialog fdlg = new OpenFileDialog();
                    fdlg.Multiselect = false;
                    fdlg.Filter = "ld files (*.ld)|*.ld";
                    try
                    {
                        // Invalid path text makes GetDirectoryName throw; the empty catch leaves
                        // the dialog at its default folder.
                        fdlg.InitialDirectory = Path.GetDirectoryName(value as string);
                    }
                    catch
                    {

                    }

                    if (fdlg.ShowDialog().Equals(DialogResult.OK))
                    {
                        //make filename be the relative path
                        Uri base_uri = new Uri(base_path);
                        Uri file_uri = new Uri(fdlg.FileName);
                        // Example: base "C:\proj\" and file "C:\proj\link\a.ld" give "link/a.ld".
                        // Without the trailing separator, the base's last segment counts as a file
                        // name, giving "proj/link/a.ld".
                        Uri relative_uri = base_uri.MakeRelativeUri(file_uri);
                        // An absolute result means no relative path exists, so the full file name
                        // is stored.
                        if (relative_uri.IsAbsoluteUri)
                        {
                            return fdlg.FileName;
                        }
                        // The relative URI uses forward slashes and percent-escapes, so
                        // "my%20dir/a.ld" becomes "my dir\a.ld" after the replace and decode
                        // steps.
                        string ss = relative_uri.OriginalString;
                        ss = ss.Replace('/', Path.DirectorySeparatorChar);
                        ss = HttpUtility.UrlDecode(ss);
                        // Marks plain relative names as relative: "link\a.ld" becomes
                        // ".\link\a.ld", while "..\x.ld" is left as is.
                        if (!Path.IsPathRooted(ss) && !ss.StartsWith("."))
                        {
                            ss = "." + Path.DirectorySeparatorChar + ss;
                        }
                        return ss;
                    }
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine("PropertyGridFolderBrowserDialog Error : " + e.Message);
                return value;
            }
            return value;
        }

    }

    /// <summary>
    /// Edits a ConfigSettingsControl in place and stores the crystal value back on the
    /// GeneralPropertyPage.
    /// </summary>
    internal class ConfigEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            try
            {
                ConfigSettingsControl cs = value as ConfigSettingsControl;
                ChipConfig ss = new ChipConfig();
                IWindowsFormsEditorService svc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                // Only chips listed in ChipConfig.ChipFileDict get the dialog; any other chip
                // returns the value unchanged.
                if (svc != null && ss.ChipFileDict.ContainsKey(cs.Chip))
                {
                    GeneralPropertyPage page = context.Instance as GeneralPropertyPage;
                    ConfigDialog opdlg = new ConfigDialog(false,page.crystal);
                    opdlg.SetChip(cs.Chip, ss);
                    opdlg.Text = cs.Chip;
                    // With a null ConfigStr the dialog keeps whatever SetChip loaded.
                    if (cs.ConfigStr!=null)
                    {
                        opdlg.SetProperties(cs.ConfigStr);
                    }
                    opdlg.MoveToCenter();
                    opdlg.ShowDialog();
                    // The ShowDialog result is ignored; the dialog's save flag alone decides
                    // whether changes apply.
                    if (opdlg.save)
                    {
                        // The same cs object is modified and returned, and SetDirty marks the page
                        // as changed.
                        cs.ConfigStr = opdlg.ConfigWord;
                        page.crystal = opdlg.crystal_value;
                        page.SetDirty(true);
                        return cs;
                    }
                    return value;
                }

            }
            catch (Exception e)
            {
                // Errors are shown to the user as well as logged, and the value is left unchanged.
                MessageBox.Show(e.Message);
                Console.WriteLine("PropertyGridFolderBrowserDialog Error : " + e.Message);
                return value;
            }
            return value;
        }
    }

    /// <summary>
    /// Replaces the page's chip through a DeviceSelect dialog filtered by the project's ProjectType
    /// property.
    /// </summary>
    internal class ChipEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            try
            {
                ChipSettingControl cs = value as ChipSettingControl;
                ChipConfig ss = new ChipConfig();
                IWindowsFormsEditorService svc = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));

                if (svc != null && ss.ChipFileDict.ContainsKey(cs.Chip))
                {
                    //get page
                    GeneralPropertyPage page = context.Instance as GeneralPropertyPage;
                    EVMERIAProjectNode node = page.ProjectMgr as EVMERIAProjectNode;
                    ProjectManagerPackage package = node.Package as ProjectManagerPackage;
                    //set chip
                    DeviceSelect opdlg = new DeviceSelect(cs.Chip, node.GetProjectProperty("ProjectType"));
                    opdlg.StartPosition = FormStartPosition.CenterScreen;
                    if (opdlg.ShowDialog() == DialogResult.OK)
                    {
                        // Choosing the chip already on the page returns the value with no state
                        // changed.
                        if (page.chip != opdlg.CurChip)
                        {
                            // Both chip fields hold the new chip before SetDefaultConfig runs;
                            // then the crystal is cleared and need_clean is set.
                            cs.Chip = opdlg.CurChip;
                            page.chip = opdlg.CurChip;
                            page.Chip = cs;
                            page.SetDefaultConfig();
                            page.crystal = "";
                            page.need_clean = true;

                            //change compile parameters
                            try
                            {
                                // Skipped when the package has no compile page; any exception from
                                // ResetSize is swallowed so the chip change still completes.
                                if (package.compile_page != null)
                                {
                                    package.compile_page.ResetSize(page.chip);
                                }
                            }
                            catch
                            { }
                            // Dirty is set only after the page has been fully updated for the new
                            // chip.
                            page.SetDirty(true);
                            return cs;
                        }
                        return value;
                    }
                    return value;
                }

            }
            catch (Exception e)
            {
                // Errors are reported through the package's message method with code 0.
                GeneralPropertyPage page = context.Instance as GeneralPropertyPage;
                EVMERIAProjectNode node = page.ProjectMgr as EVMERIAProjectNode;
                ProjectManagerPackage package = node.Package as ProjectManagerPackage;
                package.ShowMessge("PropertyGridFolderBrowserDialog Error : " + e.Message, 0);
                return value;
            }
            return value;
        }
    }
}
