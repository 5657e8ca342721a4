/*
 * Creates EVMERIA project nodes for Visual Studio and, once a project is loaded, fills in its
 * chip, debug, include, macro and watch settings. The host calls the five-argument CreateProject,
 * which rejects file names that contain a comma. Otherwise it calls the base factory and then runs
 * InitConfig on curr_project, the node that the parameterless CreateProject builds and sites.
 * InitConfig reads project properties and writes defaults back when the chip type or chip config
 * is missing. It pushes include paths, macros, keywords and watch variables into the static
 * EVMERIALanguageService, keyed by the project's Url. The ChipConfig, DebugConfig and
 * CompileOption instances are shared by every project this factory initializes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using IXBEREX.EvnoDex;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;
using Configuration;
using System.Linq;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace IXBEREX.ProjectManager
{
    [Guid("39F91901-BA3E-4766-9ADB-AC16DDCC0D9C")]
    public class EVMERIAProjectFactory : ProjectFactory
    {
        /// <summary>
        /// Holds the node most recently built by the parameterless CreateProject and is replaced on
        /// each creation; the overloaded CreateProject passes it to InitConfig.
        /// </summary>
        public EVMERIAProjectNode curr_project;
        private ProjectManagerPackage package;

        /// <summary>
        /// These three objects live as long as the factory, so values such as ChipName or
        /// ProjectFile set for one project stay until InitConfig overwrites them for the next.
        /// </summary>
        private ChipConfig chip_config = new ChipConfig();
        private DebugConfig debug_config = new DebugConfig();
        private CompileOption compile_option = new CompileOption();

        public EVMERIAProjectFactory(ProjectManagerPackage package)
            : base(package)
        {
            this.package = package;
        }

        /// <returns>newly-created project node</returns>
        protected override ProjectNode CreateProject()
        {
            curr_project = new EVMERIAProjectNode(package);
            package.HideMenu();
            // The package is cast to System.IServiceProvider so it can be asked for the OLE
            // IServiceProvider that SetSite takes.
            curr_project.SetSite((IServiceProvider)((System.IServiceProvider)package).GetService(typeof(IServiceProvider)));
            return curr_project;
        }

        protected override void CreateProject(string filename, string location, string name, uint flags, ref Guid project_guid, out IntPtr project, out int canceled)
        {
            // Only the file name part is checked for a comma. If one is found, the base factory is
            // never called, and the caller gets a zero project pointer with canceled set to 1.
            if (!Path.GetFileName(filename).Contains(","))
            {
                base.CreateProject(filename, location, name, flags, ref project_guid, out project, out canceled);

                InitConfig(curr_project);
            }
            else
            {
                MessageBox.Show(Resources.InvalidProjectName, Resources.AppName);
                project = IntPtr.Zero;
                canceled = 1;
            }
        }

        public void InitConfig(EVMERIAProjectNode project_node)
        {
            // A ProjectType of HR32Bit or CPP selects the 32-bit parser; any other value,
            // including a missing one, selects the default parser.
            if (project_node.GetProjectProperty("ProjectType") == "HR32Bit"
                || project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                EVMERIALanguageService.InitializeParser(ParserBase.ParserType.Parser32);
            }
            else
            {
                EVMERIALanguageService.InitializeParser(ParserBase.ParserType.Parser);
            }

            project_node.CheckToolchains(true);
            (project_node.Package as ProjectManagerPackage).SetToolChain(project_node);

            // The offset is added to the node's current ImgIndex rather than assigned: EVMERIA
            // adds 5, HR32Bit and CPP add 7, the two library types add 8, and every other type
            // adds 6.
            if (project_node.GetProjectProperty("ProjectType") == "EVMERIA")
            {
                project_node.ImgIndex += 5;
            }
            else if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" || project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                project_node.ImgIndex += 7;
            }
            else if (project_node.GetProjectProperty("ProjectType") == "EVMERIALib" ||
          project_node.GetProjectProperty("ProjectType") == "ES32Lib")
            {
                project_node.ImgIndex += 8;
            }
            else
            {
                project_node.ImgIndex += 6;
            }

            compile_option.ProjectFile = project_node.ProjectFile;

            #region chip and config
            // A missing ChipType or the "$defaultchip$" placeholder is replaced by the first chip
            // that GetUsefulChips lists for the ProjectType, and that chip is saved back to the
            // project. This indexing needs the list to be non-empty.
            string chip_type = project_node.GetProjectProperty("ChipType", false);
            if (chip_type == null || chip_type == "$defaultchip$")
            {
                debug_config.ChipName = chip_config.GetUsefulChips(project_node.GetProjectProperty("ProjectType", false))[0];
                project_node.SetProjectProperty("ChipType", debug_config.ChipName);
            }
            else
            {
                if (chip_config.GetUsefulChips(project_node.GetProjectProperty("ProjectType", false)).Contains(chip_type))
                {
                    debug_config.ChipName = chip_type;
                }
                else
                {
                    // For an unsupported chip, ChipConfig is also reset to the replacement chip's
                    // default, so the saved config matches the new chip; the ChipConfig read below
                    // then keeps that value.
                    MessageBox.Show(string.Format(Resources.ChipNotSupported,
                        Path.GetFileNameWithoutExtension(project_node.Url), chip_type));
                    debug_config.ChipName = chip_config.GetUsefulChips(project_node.GetProjectProperty("ProjectType", false))[0];
                    project_node.SetProjectProperty("ChipType", debug_config.ChipName);
                    debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
                    project_node.SetProjectProperty("ChipConfig", debug_config.ChipConfig);
                }
            }
            // Both branches leave ConditionBreak non-null: a missing or empty property becomes "".
            string conditionbreak = project_node.GetProjectProperty("ConditionBreak", false);
            if (conditionbreak == null || conditionbreak == "")
            {
                debug_config.ConditionBreak = "";
            }
            else
            {
                debug_config.ConditionBreak = conditionbreak;
            }
            // Entry 8 of the chip info is the processor name. It is used for the compile option,
            // for each plain EVMERIAFileNode and for the chip macro, so the array must have at
            // least nine entries.
            string[] chip_info = chip_config.GetChipInfo(debug_config.ChipName);
            compile_option.Processor = chip_info[8];
            // ItemIdMap is walked from 1 up to Count inclusive, and empty slots are skipped. The
            // exact type check means subclasses of EVMERIAFileNode are not given the processor.
            for (uint i = 1; i <= project_node.ItemIdMap.Count; i++)
            {
                if (project_node.ItemIdMap[i] != null)
                {
                    if (typeof(EVMERIAFileNode) == project_node.ItemIdMap[i].GetType())
                    {
                        EVMERIAFileNode file_node = project_node.ItemIdMap[i] as EVMERIAFileNode;
                        file_node.SetProcessor(chip_info[8]);
                    }
                }
            }
            // A missing, empty or "$defaultconfig$" ChipConfig gets the default config for the
            // chosen chip, and that value is saved to the project.
            string chip_config_prop = project_node.GetProjectProperty("ChipConfig", false);
            if (chip_config_prop == null || chip_config_prop == "$defaultconfig$" || chip_config_prop == "")
            {
                debug_config.ChipConfig = chip_config.GetDefaultConfig(debug_config.ChipName);
                project_node.SetProjectProperty("ChipConfig", debug_config.ChipConfig);
            }
            else
            {
                debug_config.ChipConfig = chip_config_prop;
            }
            #endregion
   
            #region compile settings
            // Fresh lists on each call keep include paths from an earlier initialization from
            // piling up.
            project_node.user_include = new List<string>();
            project_node.sys_include = new List<string>();
            if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" || project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                project_node.sys_include.AddRange(compile_option.GCCSysIncludes);

                string include_paths = project_node.GetProjectProperty("GCCCInclude", false);
                if (include_paths == null)
                {
                    include_paths = "";
                }
                // Only the exact string "True" adds the two MagicoKit folders under the
                // application's startup path, and they come before the paths from GCCCInclude.
                string is_magico = project_node.GetProjectProperty("isMagicoKit", false);
                if (is_magico != null && is_magico == "True")
                {
                    project_node.user_include.Add(Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include"));
                    project_node.user_include.Add(Path.Combine(Application.StartupPath, "Configure\\MagicoKitInclude\\Include_view"));
                }
                string[] path_list = include_paths.Split(',');
                foreach (string path in path_list)
                {
                    // Each comma-separated entry is trimmed, its slashes are turned into
                    // backslashes and a trailing backslash is added; empty entries are skipped. An
                    // entry whose second character is ':' is kept as it is, and others are
                    // resolved against ProjectFolder, e.g. "inc/sub" in C:\P becomes
                    // C:\P\inc\sub\.
                    string spath = path.Trim().Replace("/", "\\");
                    if (spath != "")
                    {
                        if (!spath.EndsWith("\\"))
                        {
                            spath += "\\";
                        }
                        if (spath.Length > 1 && spath[1] == ':')
                        {
                            project_node.user_include.Add(spath);
                        }
                        else
                        {
                            project_node.user_include.Add(Path.GetFullPath(Path.Combine(project_node.ProjectFolder, spath)));
                        }
                    }
                }

                // The search directories get the system includes first and then the user includes,
                // so system folders are searched first.
                EVMERIALanguageService.SetUserPath(project_node.Url, project_node.user_include);
                List<string> ihlist = new List<string>();
                ihlist.AddRange(project_node.sys_include);
                ihlist.AddRange(project_node.user_include);
                EVMERIALanguageService.SetSearchDirectories(project_node.Url, ihlist);

            }
            else
            {
                // In this branch the search directories get only CIncludePath and are set before
                // the HiccInclude paths are read. Those paths get no trailing backslash, e.g.
                // "D:/lib" stays absolute as D:\lib.
                project_node.sys_include.Add(compile_option.CIncludePath);
                EVMERIALanguageService.SetSearchDirectories(project_node.Url, project_node.sys_include);
                string include_paths = project_node.GetProjectProperty("HiccInclude", false);
                if (include_paths == null)
                {
                    include_paths = "";
                }
                string[] path_list = include_paths.Split(',');
                foreach (string path in path_list)
                {
                    string spath = path.Trim().Replace("/", "\\");
                    if (spath != "")
                    {
                        if (spath.Length > 1 && spath[1] == ':')
                        {
                            project_node.user_include.Add(spath);
                        }
                        else
                        {
                            project_node.user_include.Add(Path.GetFullPath(Path.Combine(project_node.ProjectFolder, spath)));
                        }
                    }
                }
                EVMERIALanguageService.SetUserPath(project_node.Url, project_node.user_include);
            }

            // set macro here
            project_node.macro_list = new List<string>();
            // GCCCDefine entries are added untrimmed. An empty or missing property still adds one
            // empty string, because splitting "" gives a single "" element.
            if (project_node.GetProjectProperty("ProjectType") == "HR32Bit" || project_node.GetProjectProperty("ProjectType") == "CPP")
            {
                string def_list = project_node.GetProjectProperty("GCCCDefine", false);
                if (def_list == null)
                {
                    def_list = "";
                }
                string[] def = def_list.Split(',');
                foreach (string m in def)
                {
                    project_node.macro_list.Add(m);
                }

                string undef_list = project_node.GetProjectProperty("GCCCUndefine", false);
                if (undef_list == null)
                {
                    undef_list = "";
                }
                // Undefines are trimmed only as a whole, and each entry gets a leading "@", so
                // "A,B" adds "@A" and "@B"; an empty list adds nothing.
                undef_list = undef_list.Trim();
                if (undef_list != "")
                {
                    string[] undef = undef_list.Split(',');
                    foreach (string m in undef)
                    {
                        project_node.macro_list.Add("@" + m);
                    }
                }
            }
            else
            {
                // The chip macro wraps the processor name from chip_info[8], e.g. a processor "X"
                // gives "__IXRIDEX_X__".
                project_node.macro_list.Add("__IXRIDEX_" + chip_info[8] + "__");
                // As with GCCCDefine, a missing PredefinitionMacro adds one empty string after the
                // chip macro.
                string macro = project_node.GetProjectProperty("PredefinitionMacro", false);
                if (macro == null)
                {
                    macro = "";
                }
                string[] macro_collection = macro.Split(',');
                foreach (string m in macro_collection)
                {
                    project_node.macro_list.Add(m);
                }
            }
            EVMERIALanguageService.SetMacros(project_node.Url, project_node.macro_list);

            // User keywords are passed without the project Url, unlike the macros just above.
            EVMERIALanguageService.SetUserKeywords(compile_option.UserKeywords);
            #endregion

            // Watch variables are split on ';' rather than ',', so "a;b" gives the two watches "a"
            // and "b"; a missing or empty property sends an empty list.
            string project_watch = project_node.GetProjectProperty("watch1", false);
            if (project_watch == null || project_watch == "")
            {
                project_watch = "";
                List<string> empty_watches = new List<string>();
                EVMERIALanguageService.SetProjectWatchVariables(project_node.Url, empty_watches);
            }
            else
            {
                string[] user_watch_list = project_watch.Split(';');
                List<string> user_watches = user_watch_list.ToList();
                EVMERIALanguageService.SetProjectWatchVariables(project_node.Url, user_watches);
            }

            // SetBuildInfo runs last, after every property default above has been written back to
            // the project.
            project_node.SetBuildInfo();
        }
    }
}
