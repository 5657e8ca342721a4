/*
 * Creates EVMERIA project nodes for the shell, then prepares each new project's language-service
 * and build settings from its stored properties. The parameterless CreateProject builds the node,
 * hides a package menu, sites the node and keeps it in curr_project. The filename overload refuses
 * names containing a comma; otherwise it lets the base factory run and then calls InitConfig on
 * curr_project. InitConfig uses the project type to pick a parser, an icon offset, include paths
 * and macros, fills a missing chip type or chip config with defaults written back to the project,
 * and passes includes, macros, keywords and watch variables to the language service before
 * SetBuildInfo. The chip, debug and compile option objects are fields of the factory, so each
 * InitConfig call overwrites the values left by the previous project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using Microsoft.VisualStudio.Project;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// The GUID attribute gives this factory class a fixed COM identity.
    /// </summary>
    [Guid("39F91901-BA3E-4766-9ADB-AC16DDCC0D9C")]
    public class EVMERIAProjectFactory : ProjectFactory
    {
        /// <summary>
        /// Holds the node most recently built by the parameterless CreateProject; the filename
        /// overload hands it to InitConfig.
        /// </summary>
        public EVMERIAProjectNode curr_project;
        private ProjectManagerPackage package;
        /// <summary>
        /// Shared by every project this factory sets up; it is asked for the chips a project type
        /// allows, a chip's default config and a chip's info array.
        /// </summary>
        private Configuration.ChipConfig chip_config = new Configuration.ChipConfig();
        /// <summary>
        /// Receives the chosen chip name, chip config and condition break of the project being
        /// initialized; each InitConfig call overwrites them.
        /// </summary>
        private Configuration.DebugConfig debug_config = new Configuration.DebugConfig();
        private Configuration.CompileOption compile_option = new Configuration.CompileOption();

        #region constructor

        public EVMERIAProjectFactory(ProjectManagerPackage package)
            : base(package)
        {
            this.package = package;
        }

        #endregion

        #region overridden methods

        /// <summary>
        /// Sites the new node with the package's OLE service provider, fetched through the managed
        /// IServiceProvider interface of the package.
        /// </summary>
        protected override ProjectNode CreateProject()
        {
            curr_project = new EVMERIAProjectNode(package);
            package.HideMenu();
            curr_project.SetSite((IOleServiceProvider)((IServiceProvider)package).GetService(typeof(IOleServiceProvider)));
            
            return curr_project;
        }

        /// <summary>
        /// A file name with a comma is refused with a message box; no project pointer is returned
        /// and canceled is set to 1.
        /// </summary>
        protected override void CreateProject(string filename, string location, string name, uint flags, ref Guid projectGuid, out IntPtr project, out int canceled)
        {
            if (Path.GetFileName(filename).Contains(","))
            {
                MessageBox.Show(Resources.InvalidProjectName, Resources.AppName);
                project = IntPtr.Zero;
                canceled = 1;
            }
            else
            {
                base.CreateProject(filename, location, name, flags, ref projectGuid, out project, out canceled);
                // InitConfig uses curr_project, so the parameterless override must have set it
                // during the base call above.
                InitConfig(curr_project);
            }
        }

        #endregion

        /// <summary>
        /// The order matters: the chip name is settled before chip_info is read and before a
        /// default chip config is chosen, and chip_info[8] then feeds both the file processors and
        /// the device macro.
        /// </summary>
        public void InitConfig(EVMERIAProjectNode project_node)
        {
            // 32-bit and CPP projects use the CLR parser; every other type uses the EVMERIA parser.
            if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" ||
                    project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                EvnoDex.EVMERIALanguageService.InitializeParser(EvnoDex.ParserBase.ParserType.CLRParser);
            }
            else
            {
                EvnoDex.EVMERIALanguageService.InitializeParser(EvnoDex.ParserBase.ParserType.EVMERIAParser);
            }
            project_node.CheckToolchains(true);
            (project_node.Package as ProjectManagerPackage).SetToolChain(project_node);

            #region img
            // Offsets are added to the node's current ImgIndex: EVMERIA +5, HR32Bit or CPP +7,
            // EVMERIALib or ES32Lib +8, and any other type +6.
            if (project_node.GetProjectProperty("ProjectType") == "EVMERIA")
            {
                project_node.ImgIndex = project_node.ImgIndex + 5;
            }
            else if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" ||
                project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                project_node.ImgIndex = project_node.ImgIndex + 7;
            }
            else if (project_node.GetProjectProperty("ProjectType") == "EVMERIALib" ||
                project_node.GetProjectProperty("ProjectType") == "ES32Lib")
            {
                project_node.ImgIndex = project_node.ImgIndex + 8;
            }
            else
            {
                project_node.ImgIndex = project_node.ImgIndex + 6;
            }
            #endregion

            compile_option.ProjectFile = project_node.ProjectFile;

            //process chip type
            string chip = project_node.GetProjectProperty("ChipType", false);
            // A missing ChipType or the "$defaultchip$" placeholder selects the first chip allowed
            // for the project type, and that choice is saved back to the project.
            if (chip == null || chip == "$defaultchip$")
            {
                debug_config.ChipName = chip_config.GetUsefulChips(project_node.GetProjectProperty("ProjectType", false))[0];
                project_node.SetProjectProperty("ChipType", debug_config.ChipName);
            }
            else
            {
                // A stored chip outside the allowed list is replaced, after a warning, by the
                // first allowed chip, and ChipConfig is reset to that chip's default, so the later
                // ChipConfig check finds a value for the new chip.
                if (!chip_config.GetUsefulChips(project_node.GetProjectProperty("ProjectType", false)).Contains(chip))
                {
                    MessageBox.Show(string.Format(Resources.ChipNotSupported, Path.GetFileNameWithoutExtension(project_node.Url), chip));
                    debug_config.ChipName = chip_config.GetUsefulChips(project_node.GetProjectProperty("ProjectType", false))[0];
                    project_node.SetProjectProperty("ChipType", debug_config.ChipName);
                    debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
                    project_node.SetProjectProperty("ChipConfig", debug_config.ChipConfig);
                }
                else
                {
                    debug_config.ChipName = chip;
                }
            }
            //process condition break
            string condition_break = project_node.GetProjectProperty("ConditionBreak", false);
            // Null and empty both leave the condition break empty; any other value is kept
            // unchanged.
            if (condition_break == null || condition_break == "")
            {
                debug_config.ConditionBreak =  "";
            }
            else
            {
                debug_config.ConditionBreak = condition_break;
            }

            //add processor to files
            string[] chip_info = chip_config.GetChipInfo(debug_config.ChipName);
            // Index 8 of the chip info is the processor name. It also forms the
            // "__IXRIDEX_<processor>__" macro for non-32-bit projects.
            compile_option.Processor = chip_info[8];
            // Item ids are walked from 1 up to Count inclusive. Only nodes whose exact type is
            // EVMERIAFileNode get the processor; subclasses are skipped.
            for (uint itemid = 1; itemid <= project_node.ItemIdMap.Count; itemid++)
            {
                if (project_node.ItemIdMap[itemid] != null && typeof(EVMERIAFileNode) == project_node.ItemIdMap[itemid].GetType())
                {
                    EVMERIAFileNode fn = project_node.ItemIdMap[itemid] as EVMERIAFileNode;
                    fn.SetProcessor(chip_info[8]);
                }
            }
            //process chip config
            string chip_config_value = project_node.GetProjectProperty("ChipConfig", false);
            // Null, empty or "$defaultconfig$" takes the default config of the chosen chip and
            // writes it back; any other stored value is used as is.
            if (chip_config_value == null || chip_config_value == "$defaultconfig$" || chip_config_value == "")
            {
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
                project_node.SetProjectProperty("ChipConfig", debug_config.ChipConfig);
            }
            else
            {
                debug_config.ChipConfig = chip_config_value;
            }

            #region preprocess includes

            // Both lists are rebuilt on every call, so paths from an earlier initialization are
            // dropped.
            project_node.user_include = new List<string>();
            project_node.sys_include = new List<string>();
            if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" ||
                    project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                // For 32-bit and CPP projects the system includes come first, then the user paths
                // from GCCCInclude; the language service gets the user paths alone and also the
                // combined list as search directories.
                project_node.sys_include.AddRange(compile_option.GCCSysIncludes);
                string inc = project_node.GetProjectProperty("GCCCInclude", false);
                if (inc == null)
                    inc = "";
                string[] includes = inc.Split(',');
                foreach (string i in includes)
                {
                    // Example: " inc/sub " becomes "inc\sub\" and, being relative, is resolved
                    // against the project folder; "C:/lib" becomes "C:\lib\" and is kept as it is,
                    // because its second character is a colon.
                    string i_ = i.Trim().Replace("/", "\\");
                    if (i_ != "")
                    {
                        if (!i_.EndsWith("\\"))
                            i_ += "\\";
                        if (i_.Length > 1 && i_[1] == ':')
                        {
                            project_node.user_include.Add(i_);
                        }
                        else
                        {
                            project_node.user_include.Add(Path.GetFullPath(Path.Combine(project_node.ProjectFolder, i_)));
                        }
                    }
                }

                EvnoDex.EVMERIALanguageService.SetUserPath(project_node.Url, project_node.user_include);
                List<string> all_inc = new List<string>();
                all_inc.AddRange(project_node.sys_include);
                all_inc.AddRange(project_node.user_include);
                EvnoDex.EVMERIALanguageService.SetSearchDirectories(project_node.Url, all_inc);
            }
            else
            {
                // Other project types search only the single C include path; user paths from
                // HiccInclude go to the language service separately, get no trailing backslash and
                // are not added to the search directories.
                project_node.sys_include.Add(compile_option.CIncludePath);
                EvnoDex.EVMERIALanguageService.SetSearchDirectories(project_node.Url, project_node.sys_include);

                string inc = project_node.GetProjectProperty("HiccInclude", false);
                if (inc == null)
                    inc = "";
                string[] includes = inc.Split(',');
                foreach (string i in includes)
                {
                    string i_ = i.Trim().Replace("/", "\\");
                    if (i_ != "")
                    {
                        if (i_.Length > 1 && i_[1] == ':')
                        {
                            project_node.user_include.Add(i_);
                        }
                        else
                        {
                            project_node.user_include.Add(Path.GetFullPath(Path.Combine(project_node.ProjectFolder, i_)));
                        }
                    }
                }
                EvnoDex.EVMERIALanguageService.SetUserPath(project_node.Url, project_node.user_include);
            }
            #endregion

            // Rebuilt on every call; entries are passed to the language service exactly as they
            // are listed.
            project_node.macro_list = new List<string>();
            if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" ||
                    project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                //pre-define
                string def = project_node.GetProjectProperty("GCCCDefine", false);
                if (def == null)
                    def = "";
                // A missing or empty GCCCDefine still adds one empty entry, because splitting ""
                // on ',' returns a single empty string; entries are not trimmed.
                string[] defs = def.Split(',');
                foreach (string d in defs)
                {
                    project_node.macro_list.Add(d);
                }
                //pre-undef
                string undef = project_node.GetProjectProperty("GCCCUndefine", false);
                if (undef == null)
                    undef = "";
                // Undefines are marked with a leading "@". Only the whole string is trimmed, so
                // "A, B" gives "@A" and "@ B", while an empty value adds nothing.
                undef = undef.Trim();
                if (undef != "")
                {
                    string[] undefs = undef.Split(',');
                    foreach (string d in undefs)
                    {
                        project_node.macro_list.Add("@" + d);
                    }
                }
            }
            else
            {
                // Example: processor "X1" yields "__IXRIDEX_X1__", placed ahead of the user macros
                // from PredefinitionMacro.
                project_node.macro_list.Add("__IXRIDEX_" + chip_info[8] + "__");
                string def = project_node.GetProjectProperty("PredefinitionMacro", false);
                if (def == null)
                    def = "";
                string[] defs = def.Split(',');
                foreach (string d in defs)
                {
                    project_node.macro_list.Add(d);
                }
            }

            EvnoDex.EVMERIALanguageService.SetMacros(project_node.Url, project_node.macro_list);
            // Keywords are set without a project URL, unlike the per-project calls around it.
            EvnoDex.EVMERIALanguageService.SetUserKeywords(compile_option.UserKeywords);


            //process watch variables
            string watch = project_node.GetProjectProperty("watch1", false);
            // Missing or empty watch1 registers an empty list; otherwise the value is split on
            // ';', so "a;b" registers a and b.
            if (watch == null || watch == "")
            {
                watch = "";
                List<string> watch_name = new List<string>();
                EvnoDex.EVMERIALanguageService.SetProjectWatchVariables(project_node.Url, watch_name);
            }
            else
            {
                string[] watch_name = watch.Split(';');
                List<string> lw = watch_name.ToList<string>();
                EvnoDex.EVMERIALanguageService.SetProjectWatchVariables(project_node.Url, lw);
            }
            // Runs last, after every property read or defaulted above has been set.
            project_node.SetBuildInfo();
        }
    }
}
