/*
 * Property-grid page for the project's general settings: target name, chip type, project type,
 * chip config string and crystal. BindProperties loads these from project properties into fields.
 * The property setters edit the fields and mark the page dirty. ApplyChanges writes them back. It
 * then updates memory assignment or compile properties, the file processor and macros, and cleans
 * the project if the chip changed. Activate and Deactivate set and clear the package's
 * is_property_shown flag around the base calls.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing.Design;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Designer.Interfaces;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using Configuration;
using System.Text.RegularExpressions;

namespace IXBEREX.ProjectManager
{
    [ComVisible(true)]
    [Guid("30646809-D656-48a5-8ED0-F3D9D16B7395")]
    class GeneralPropertyPage : SettingsPage 
    {
        /// <summary>
        /// The chip name written to ChipType. It is kept equal to chip_setting.Chip by
        /// BindProperties and the Chip setter.
        /// </summary>
        public string chip = "";
        string project_type = "EVMERIA";
        string target_name = "";
        ConfigSettingsControl config_string = new ConfigSettingsControl();
        ChipSettingControl chip_setting = new ChipSettingControl();
        ChipConfig chip_config = new ChipConfig();
        DebugConfig debug_config = new DebugConfig();
        CompileOption compile_option = new CompileOption();
        /// <summary>
        /// Set when the chip changes, then used and reset by ApplyChanges.
        /// </summary>
        public bool need_clean = false;

        public string crystal = "";
        /// <summary>
        /// Allows 1 to 100 characters. The first is a letter, digit or underscore, and the rest may
        /// also be spaces. For example, "My App" matches, but " App" and "a-b" do not.
        /// </summary>
        public Regex rx = new Regex("^([a-zA-Z0-9_]{1})([a-zA-Z0-9_ ]{0,99})$");


        public GeneralPropertyPage()
        {
            Name = "General";
        }


            /// <summary>
        /// 芯片类型
        /// </summary>
        [Category("General")]
        [DisplayName("Chip Type")]
        [Description("芯片类型")]
        [Editor(typeof(ChipEditor), typeof(UITypeEditor))]
        public ChipSettingControl Chip
        {
            get
            {
                
                return chip_setting;
            }
            set
            {
                // Only a different chip does anything. chip is assigned first because
                // SetDefaultConfig reads it. The config string is reset to the new chip's default,
                // crystal is cleared and a clean is scheduled.
                if (chip_setting.Chip != value.Chip)
                {
                    chip = value.Chip;
                    chip_setting.Chip = value.Chip;
                    SetDefaultConfig();
                    crystal = "";
                    IsDirty = true;
                    need_clean = true;
                }
                
            }
        }

        /// <summary>
        /// 项目类型
        /// </summary>
        [Category("General")]
        [DisplayName("Project Type")]
        [Description("项目类型")]
        [ReadOnly(true)]
        public string ProjectType
        {
            get
            {
                return project_type;
            }
            set
            {
                project_type = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// 输出目标名称
        /// </summary>
        [Category("General")]
        [DisplayName("Target Name")]
        [Description("输出目标名称")]
        public string TargetName
        {
            get
            {
                return target_name;
            }
            set
            {
                // An invalid name shows a message and keeps the old value without marking the page
                // dirty.
                if (rx.IsMatch(value))
                {

                    target_name = value;
                    IsDirty = true;
                }
                else
                {
                    MessageBox.Show(Resources.TargetNameInvalid);
                }
            }
        }


        /// <summary>
        /// 芯片配置字
        /// </summary>
        [Category("General")]
        [DisplayName("Chip Config")]
        [Description("芯片配置字")]
        [Editor(typeof(ConfigEditor), typeof(UITypeEditor))]
        public ConfigSettingsControl ConfigString
        {
            get
            {
                // Syncs the config control's chip on every read, so the config editor always sees
                // the current chip.
                config_string.Chip = chip;
                return config_string;
            }
            set
            {
                config_string = value;
                IsDirty = true;
            }
        }

        public void SetDefaultConfig()
        {
            // Replaces the config string with the default that ChipConfig gives for the current
            // chip.
            config_string.ConfigStr = chip_config.GetDefaultConfig(chip);
        }


        protected override void BindProperties()
        {
            target_name = ProjectMgr.GetProjectProperty("Name", false);
            chip = ProjectMgr.GetProjectProperty("ChipType", false);
            chip_setting.Chip = chip;
            project_type = ProjectMgr.GetProjectProperty("ProjectType", false);
            config_string.ConfigStr = ProjectMgr.GetProjectProperty("ChipConfig", false);
            string result = ProjectMgr.GetProjectProperty("Crystal",false);
            // A missing Crystal property becomes an empty string.
            if (result != null)
            {
                crystal = result;
            }
            else
                crystal = "";
        }

        protected override int ApplyChanges()
        {
            // The old chip is read before any property is written, so the comparison below sees
            // the stored value.
            string old_chip = ProjectMgr.GetProjectProperty("ChipType");
            ProjectMgr.SetProjectProperty("Name", target_name);
            ProjectMgr.SetProjectProperty("ChipType", chip);
            ProjectMgr.SetProjectProperty("ProjectType", project_type);
            ProjectMgr.SetProjectProperty("ChipConfig", config_string.ConfigStr);
            ProjectMgr.SetProjectProperty("Crystal", crystal);

            // A chip change resets memory assignment to the defaults. Otherwise only the compile
            // properties are rebound.
            if (old_chip != chip)
            {
                (ProjectMgr.Package as ProjectManagerPackage).SetMemoryAssignToDefault(ProjectMgr as EVMERIAProjectNode);
            }
            else
            {
                ((ProjectManagerPackage)ProjectMgr.Package).RebindCompileProperties();
            }

            // The page is marked clean before the processor, macro and clean steps run.
            IsDirty = false;
            EVMERIAProjectNode node = ProjectMgr as EVMERIAProjectNode;

            node.SetFileProcessor(chip);
            node.SetMacro(chip);


            debug_config.ChipName = chip;
            debug_config.ChipConfig = config_string.ConfigStr;
            
       
            // A clean happens only after a chip change, and the flag is reset so the next apply
            // does not clean again.
            if (need_clean == true)
            {
                node.Clean();
                need_clean = false;
            }

            return NativeMethods.S_OK;
        }

        public void SetDirty(bool dirty)
        {
            IsDirty = dirty;
        }

        public override void Activate(IntPtr parent, Microsoft.VisualStudio.OLE.Interop.RECT[] pRect, int bModal)
        {
            // Lets the package know the property pages are open while this page is shown.
            ProjectManagerPackage package = ProjectMgr.Package as ProjectManagerPackage;
            package.is_property_shown = true;
            base.Activate(parent, pRect, bModal);
        }

        public override void Deactivate()
        {
            ProjectManagerPackage package = ProjectMgr.Package as ProjectManagerPackage;
            package.is_property_shown = false;
            base.Deactivate();
        }
    }


}
