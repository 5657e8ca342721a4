/*
 * Prepares, runs and cancels builds for one project configuration on top of the standard buildable
 * configuration. StartBuild first applies pending compile-page edits and saves a dirty project. It
 * then reads the selected chip's table row to set the link and stack reservations on
 * Compiler.Configuration. Next it records the dependent projects' output files, which
 * GetDependFiles collects, in the compiler's dictionaries under this project's URL, and checks and
 * selects the toolchain before the base build runs. StartClean only refreshes build info and the
 * output pane. Stop tells the compiler about the cancel before stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project;
using IXBEREX.EvnoDex;

namespace IXBEREX.ProjectManager
{
    public class BuildableConfig : BuildableProjectConfig
    {
        private EVMERIAProjectConfig proj_config;
        private int stop_flag = 0;

        public BuildableConfig(ProjectConfig config)
            : base(config)
        {
            // The as-cast gives null for any other ProjectConfig type, and every override
            // dereferences proj_config. Only EVMERIAProjectConfig instances work here, and its
            // get_BuildableProjectCfg passes itself.
            proj_config = config as EVMERIAProjectConfig;
        }

        /// <summary>
        /// Build info and the output pane are set on the project node before the base clean starts,
        /// so the clean uses the pane the shell handed in.
        /// </summary>
        public override int StartClean(IVsOutputWindowPane pane, uint options)
        {
            EVMERIAProjectNode target_node = proj_config.projectNode;
            target_node.SetBuildInfo();
            proj_config.projectNode.SetOutput(pane);//output to current pane
            int build_result = base.StartClean(pane, options);

            return build_result;
        }

        public override int StartBuild(IVsOutputWindowPane pane, uint options)
        {
            EVMERIAProjectNode target_node = proj_config.projectNode;
            ProjectManagerPackage package_root = target_node.Package as ProjectManagerPackage;

            // Compile-page edits are applied first and a dirty project is then saved, so the build
            // starts from the current settings rather than the last saved ones.
            if (package_root.compile_page != null)
            {
                package_root.compile_page.Apply();
            }

            //if the Project property has changed
            int is_dirty;
            target_node.IsDirty(out is_dirty);
            if (is_dirty == 1)
            {
                target_node.Save(null, 1, 0);
            }

            // Fields 41 to 43 of the chip's row drive the reservations below. An empty field sets
            // the matching Compiler.Configuration value to null instead of leaving the previous
            // one.
            string[] chip_info = package_root.chip_config.GetChipInfo(package_root.debug_config.ChipName);
            if (chip_info[41] == "")
            {
                Compiler.Configuration.LinkReserved = null;
            }
            else
            {
                // Field 41 reads "index;offset;size". The index picks the 16-bit word at hex
                // digits index*4 to index*4+3 of ChipConfig, and offset and size select a bit
                // field inside it.
                string[] rom_info = chip_info[41].Split(';');
                int rom_index = int.Parse(rom_info[0]);
                int rom_offset = int.Parse(rom_info[1]);
                int rom_size = int.Parse(rom_info[2]);
                int config_word = Convert.ToInt32(package_root.debug_config.ChipConfig.Substring(rom_index * 4, 4), 16);
                // Shifting left drops the bits above the field, the mask keeps 16 bits, and
                // shifting right drops the bits below it. For example, word 0x1234 with offset 4
                // and size 3 gives (0x1234 << 9 & 0xFFFF) >> 13 = 0x6800 >> 13 = 3, the value of
                // bits 4 to 6.
                int rom_val = (config_word << (16 - (rom_offset + rom_size)) & 0xFFFF) >> (16 - rom_size);
                string[] remap_info = chip_info[42].Split(';');
                // The extracted value indexes field 42's semicolon list. An entry of 0 means no
                // reservation; any other entry text becomes LinkReserved as written.
                int res_num = int.Parse(remap_info[rom_val]);
                if (res_num == 0)
                {
                    Compiler.Configuration.LinkReserved = null;
                }
                else
                {
                    Compiler.Configuration.LinkReserved = remap_info[rom_val];
                }
            }

            if (chip_info[43] == "")
            {
                Compiler.Configuration.StackReserved = null;
            }
            else
            {
                // Field 43 uses the same bit-field extraction and adds a fourth part, length, that
                // scales the reservation.
                string[] stack_info = chip_info[43].Split(';');
                int rom_index = int.Parse(stack_info[0]);
                int rom_offset = int.Parse(stack_info[1]);
                int rom_size = int.Parse(stack_info[2]);
                int length = int.Parse(stack_info[3]);
                int config_word = Convert.ToInt32(package_root.debug_config.ChipConfig.Substring(rom_index * 4, 4), 16);
                int rom_val = (config_word << (16 - (rom_offset + rom_size)) & 0xFFFF) >> (16 - rom_size);
                // The amount (rom_val + 1) * length * 2 is subtracted from field 1. For example,
                // rom_val 3, length 16 and a field 1 of 1024 give 1024 - 128, stored as the string
                // "896".
                int resreved = (rom_val + 1) * length * 2;
                Compiler.Configuration.StackReserved = (int.Parse(chip_info[1]) - resreved).ToString();
            }

            //add these code to get the dependent projects configurations
            //eg, libs and the app_asm projects
            List<EVMERIAProjectNode> nodes = package_root.GetDependentProjects(target_node);

            string depend_files;
            string depend_asm;
            // Outputs are stored per target URL as comma-separated lists: .hrlib or .a files for
            // libraries and .hex files for EVMERIA and HASM applications.
            GetDependFiles(nodes, out depend_files, out depend_asm);       
            // Both entries are overwritten on every build, so a dependency removed since the last
            // build no longer appears.
            package_root.compiler.DependLibDict[target_node.Url] = depend_files;
            package_root.compiler.DependAppDict[target_node.Url] = depend_asm;

            // CPP projects skip the toolchain check and selection. For any other type a failed
            // check returns E_INVALIDARG before SetBuildInfo or the base build runs.
            if (target_node.GetProjectProperty("ProjectType") != "CPP")
            {
                if (!target_node.CheckToolchains(true))
                    return VSConstants.E_INVALIDARG;

                package_root.SetToolChain(target_node);
            }

            target_node.SetBuildInfo();

            int build_result = base.StartBuild(pane, options);

            return build_result;
        }

        /// <summary>
        /// Each dependent project contributes one output path by its ProjectType, and other types
        /// add nothing. TargetPath is used as it stands when it holds a colon; otherwise it is
        /// appended to ProjectFolder with a backslash, and a missing TargetPath puts the file
        /// directly under the project folder. For example, folder C:\W\L, TargetPath Out, Name L
        /// and type ES32Lib give C:\W\L\Out\L.a. No matching projects give empty strings.
        /// </summary>
        public void GetDependFiles(List<EVMERIAProjectNode> nodes, out string lib_files, out string hex_files)
        {
            var libs  = new List<string>();
            var hexs  = new List<string>();

            foreach (var node in nodes)
            {
                if (node.GetProjectProperty("ProjectType") == "EVMERIALib")
                {
                    string target_path = node.GetProjectProperty("TargetPath", false);
                    string project_name = node.GetProjectProperty("Name", false);

                    if (target_path == null)
                        target_path = "";
                    if (target_path.Contains(":"))
                    {
                       libs.Add( Path.Combine(target_path, project_name + ".hrlib"));
                    }
                    else
                    {
                        libs.Add(Path.Combine(node.ProjectFolder + "\\" + target_path, project_name + ".hrlib"));
                    }
                }
                else if (node.GetProjectProperty("ProjectType") == "ES32Lib")
                {
                    string target_path = node.GetProjectProperty("TargetPath", false);
                    string project_name = node.GetProjectProperty("Name", false);

                    if (target_path == null)
                        target_path = "";
                    if (target_path.Contains(":"))
                    {
                        libs.Add(Path.Combine(target_path, project_name + ".a"));
                    }
                    else
                    {
                        libs.Add(Path.Combine(node.ProjectFolder + "\\" + target_path, project_name + ".a"));
                    }
                }
                else if (node.GetProjectProperty("ProjectType") == "EVMERIA" || node.GetProjectProperty("ProjectType") == "HASM")
                {
                    string target_path = node.GetProjectProperty("TargetPath", false);
                    string project_name = node.GetProjectProperty("Name", false);

                    if (target_path == null)
                        target_path = "";
                    if (target_path.Contains(":"))
                    {
                        hexs.Add(Path.Combine(target_path, project_name + ".hex"));
                    }
                    else
                    {
                        hexs.Add(Path.Combine(node.ProjectFolder + "\\" + target_path, project_name + ".hex"));
                    }
                }
            }

            lib_files = String.Join(",",libs);
            hex_files = String.Join(",", hexs);
        }

        public override int Stop(int fsync)
        {
            // The message controller learns of the cancel before base.Stop runs. The cancel notice
            // is shown only after base.Stop returns, and its result is passed back unchanged.
            Compiler.MessageController.UserCancel();
            this.stop_flag = 1;
            int ret = base.Stop(fsync);

            //抛出用户将编译取消的消息
            ProjectManagerPackage package_root = (ProjectManagerPackage)proj_config.ProjectMgr.Package;
            package_root.ShowMessge("用户取消编译", 0);

            return ret;
        }
    }
}
