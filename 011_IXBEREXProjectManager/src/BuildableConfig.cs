/*
 * Prepares compiler-wide settings before a Visual Studio clean or build, then hands off to the
 * base project system. StartBuild applies pending compile options and saves a dirty project. It
 * then derives link-reserved and stack-reserved values from the chip table and the chip's hex
 * configuration string, and stores them in static Compiler.Configuration fields. Next it records
 * the output files of dependent projects in the compiler's per-project dictionaries and checks the
 * toolchain, and only then calls the base build. All work goes through the owning
 * EVMERIAProjectConfig, so the config given to the constructor must be of that type.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell.Interop;

using System.IO;

using Compiler;
using IXBEREX.EvnoDex;

namespace IXBEREX.ProjectManager
{
    public class BuildableConfig : BuildableProjectConfig
    {
        private int stop_flag = 0;
        /// <summary>
        /// Result of an 'as' cast, so it is null when the config is not an EVMERIAProjectConfig;
        /// every override below dereferences it without a check.
        /// </summary>
        private EVMERIAProjectConfig proj_config;
        public BuildableConfig(ProjectConfig config)
            : base(config)
        {
            proj_config=config as EVMERIAProjectConfig;
        }
             
        public override int StartClean(IVsOutputWindowPane pane, uint options)
        {
            EVMERIAProjectNode project = proj_config.projectNode;
            // Build options and the output pane are set before base.StartClean, so the clean runs
            // with the project's current settings and reports to this pane.
            project.SetBuildInfo();    //从项目文件中读取编译选项给编译器
            proj_config.projectNode.SetOutput(pane);
            int rec = base.StartClean(pane, options);
            return rec;
        }
        /// <summary>
        /// Order matters: options are applied and the project saved before the reserved sizes and
        /// dependencies are computed, and SetBuildInfo runs after SetToolChain, immediately before
        /// the base build.
        /// </summary>
        public override int StartBuild(IVsOutputWindowPane pane, uint options)
        {
            EVMERIAProjectNode project = proj_config.projectNode;
            ProjectManagerPackage vsPackage = project.Package as ProjectManagerPackage;

            //我们的编译器不支持分步编译，即如果链接库文件有修改，这里不会自动编译链接库文件，必须单独编译链接库文件
            if (vsPackage.compile_page != null)
            {
                // Pending edits on the compile options page are pushed to the compiler before
                // anything else reads them; when the page was never opened, compile_page is null
                // and this is skipped.
                vsPackage.compile_page.Apply();//编译前更新编译器选项
            }

            #region 保存项目文件
            int isdirty;
            project.IsDirty(out isdirty);
            // The project is saved only when IsDirty reports 1, so the file on disk matches the
            // editor before build options are read from it.
            if (isdirty == 1)
            {
                project.Save(null, 1, 0);
            }
            #endregion

            #region 先计算一次链接库保留空间，并保存到Compiler.Configuration.LinkReserved
            // Chip table fields used here: [41] is "word;bitoffset;length" for the link field,
            // [42] is a ';' list of link sizes, [43] is "word;bitoffset;length;unit" for the stack
            // field, and [1] is the base value the stack space is subtracted from.
            string[] chip_config_info = vsPackage.chip_config.GetChipInfo(vsPackage.debug_config.ChipName);
            string[] linkreserved;
            if (chip_config_info[41] == "")
            {
                Compiler.Configuration.LinkReserved = null;
            }
            else
            {
                linkreserved = chip_config_info[41].Split(';');
                int startWords = System.Int32.Parse(linkreserved[0]);
                int bitoffset = System.Int32.Parse(linkreserved[1]);
                int lenth = System.Int32.Parse(linkreserved[2]);
                // ChipConfig holds four hex digits per 16-bit word, so word n starts at character
                // n*4; for example, startWords 2 reads characters 8 to 11.
                int configWord = System.Convert.ToInt32(vsPackage.debug_config.ChipConfig.Substring(startWords * 4, 4), 16);
                // Extracts the bits from bitoffset to bitoffset+lenth-1. Example: bitoffset 4,
                // lenth 3, configWord 0x0070: shifting left by 9 gives 0xE000 after the 16-bit
                // mask, and shifting right by 13 gives 7.
                int index = ((configWord << (16 - (bitoffset + lenth)) & 0x0000ffff) >> (16 - lenth));
                string[] linkreserve = chip_config_info[42].Split(';');
                // The extracted field indexes the size list; an entry that parses to 0 means no
                // link reservation, so null is stored instead of the string.
                Compiler.Configuration.LinkReserved = System.Int32.Parse(linkreserve[index]) == 0 ? null : linkreserve[index];
            }
            #endregion

            #region 计算堆栈空间，并保存到Compiler.Configuration.StackReserved
            if (chip_config_info[43] == "")
            {
                Compiler.Configuration.StackReserved = null;
            }
            else
            {
                string[] stackReserved = chip_config_info[43].Split(';');
                int startWords = System.Int32.Parse(stackReserved[0]);
                int bitoffset = System.Int32.Parse(stackReserved[1]);
                int lenth = System.Int32.Parse(stackReserved[2]);
                int unitReserved = System.Int32.Parse(stackReserved[3]);
                int configWord = System.Convert.ToInt32(vsPackage.debug_config.ChipConfig.Substring(startWords * 4, 4), 16);
                int index = ((configWord << (16 - (bitoffset + lenth)) & 0x0000ffff) >> (16 - lenth));
                // Example: field value 1 and unit 16 give (1+1)*16*2 = 64; with
                // chip_config_info[1] equal to 512, StackReserved becomes "448".
                int stackSpace = (index + 1) * unitReserved * 2;
                Compiler.Configuration.StackReserved = (System.Int32.Parse(chip_config_info[1]) - stackSpace).ToString();
            }
            #endregion

            List<EVMERIAProjectNode> nodes = vsPackage.GetDependentProjects(project);
            string lib_files = "", hex_files = "";
            GetDependFiles(nodes, out lib_files, out hex_files);
            // Both dictionaries are keyed by this project's Url and overwritten on every build; a
            // project without dependencies stores empty strings.
            vsPackage.compiler.DependLibDict[project.Url] = lib_files;
            vsPackage.compiler.DependAppDict[project.Url] = hex_files;

            if (project.GetProjectProperty("ProjectType") != "CPP")
            {
                // Only non-CPP projects are checked; a failed toolchain check ends the build with
                // E_INVALIDARG before base.StartBuild runs.
                if (!project.CheckToolchains(true))
                    return VSConstants.E_INVALIDARG;

                vsPackage.SetToolChain(project);   //必须，以便兼容编译器		
            }
            
            project.SetBuildInfo();    //从项目文件中读取编译选项给编译器

            int rec = base.StartBuild(pane, options);
            return rec;
        }

        /// <summary>
        /// EVMERIALib projects give .hrlib files, ES32Lib projects give .a files, and EVMERIA or HASM
        /// projects give .hex files. Any other type is ignored, and dependency order is kept.
        /// </summary>
        public void GetDependFiles(List<EVMERIAProjectNode> nodes, out string lib_files, out string hex_files)
        {
            List<string> dependLibFiles = new List<string>();
            List<string> dependHexFiles = new List<string>();
            #region 获取依赖文件
            foreach (EVMERIAProjectNode node in nodes)
            {
                if (node.GetProjectProperty("ProjectType") == "EVMERIALib")//依赖库为hrlib类型
                {
                    string target_path = node.GetProjectProperty("TargetPath", false);
                    string project_name = node.GetProjectProperty("Name", false);
                    if (target_path == null)
                    {
                        // A missing TargetPath becomes empty, so the relative branch below
                        // resolves to the project folder itself.
                        target_path = "";
                    }
                    // A path containing ':' counts as absolute; anything else is appended to
                    // ProjectFolder. For example, "bin" with name "Lib" gives
                    // ProjectFolder\bin\Lib.hrlib.
                    if (target_path.Contains(":") == true)//绝对路径
                    {
                        dependLibFiles.Add(System.IO.Path.Combine(target_path, project_name + ".hrlib"));
                    }
                    else //相对路径
                    {
                        dependLibFiles.Add(System.IO.Path.Combine(node.ProjectFolder + "\\" + target_path, project_name + ".hrlib"));
                    }
                }
                else if (node.GetProjectProperty("ProjectType") == "ES32Lib")
                {
                    string target_path = node.GetProjectProperty("TargetPath", false);
                    string project_name = node.GetProjectProperty("Name", false);
                    if (target_path == null)
                    {
                        target_path = "";
                    }
                    if (target_path.Contains(":") == true)//绝对路径
                    {
                        dependLibFiles.Add(System.IO.Path.Combine(target_path, project_name + ".a"));
                    }
                    else //相对路径
                    {
                        dependLibFiles.Add(System.IO.Path.Combine(node.ProjectFolder + "\\" + target_path, project_name + ".a"));
                    }
                }
                else if (node.GetProjectProperty("ProjectType") == "EVMERIA" || node.GetProjectProperty("ProjectType") == "HASM")//依赖应用程序为hex类型
                {
                    string target_path = node.GetProjectProperty("TargetPath", false);
                    string project_name = node.GetProjectProperty("Name", false);
                    if (target_path == null)
                    {
                        target_path = "";
                    }
                    if (target_path.Contains(":") == true)
                    {
                        dependHexFiles.Add(System.IO.Path.Combine(target_path , project_name + ".hex"));
                    }
                    else
                    {
                        dependHexFiles.Add(System.IO.Path.Combine(node.ProjectFolder + "\\" + target_path , project_name + ".hex"));
                    }
                }
                
            }

            
            // Paths are comma-joined in the order of the dependency list; an empty list yields "".
            lib_files = string.Join(",", dependLibFiles.ToArray());
            hex_files = string.Join(",", dependHexFiles.ToArray());
            #endregion
        }

        public override int Stop(int fsync)
        {
            // The cancel is signalled to MessageController before the base stop, and the user
            // message is shown only after base.Stop returns.
            MessageController.UserCancel();
            stop_flag = 1;
            int ret = base.Stop(fsync);
            ((ProjectManagerPackage)proj_config.ProjectMgr.Package).ShowMessge("用户取消编译", 0);
            return ret;
        }
    }
}
