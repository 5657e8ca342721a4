/*
 * Tests the project node by writing a .hrccproj into a temporary folder, or cloning a shipped
 * template, and loading it through Load as the project factory would. Each test then checks the
 * tree of filter, folder and file nodes, project properties, dirty state, saving and reopening,
 * rename and remove, name clash checks, cleaning and property pages. Every test body starts with
 * InChild.Ran, so in the runner it only starts a child process and the checks run in that child.
 * Load records each node it makes so that Dispose can close any node still open before it deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXBEREX.ProjectManager;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace ProjectManager.Tests
{
    /// <summary>
    /// The project system of part 011 as the shell drives it: a .hrccproj opened or created from a
    /// template by the EVMERIA project node, its tree of filters, folders and files, items added to
    /// filters, saving and closing.
    /// </summary>
    public class ProjectSystemTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own uniquely named
        /// folder, and Dispose removes it with everything in it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pm-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every node made by Load goes in here, including nodes a test has already closed. Dispose
        /// skips those through IsClosed.
        /// </summary>
        private readonly List<EVMERIAProjectNode> opened = new List<EVMERIAProjectNode>();

        public ProjectSystemTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Open projects are closed first, while their files still exist. The folder is deleted
            // after that.
            foreach (EVMERIAProjectNode node in opened)
                if (!node.IsClosed) node.Close();
            Directory.Delete(dir, true);
        }

        private static string TemplatesDir
        {
            // Each subfolder here is one project type. The folder name is the ProjectType value,
            // and the folder holds "<type>.hrccproj" (see CreateFromTemplate_EachProjectType).
            get { return Path.Combine(Path.GetDirectoryName(typeof(EVMERIAProjectNode).Assembly.Location), "Templates", "Projects"); }
        }

        /// <summary>
        /// With only a file, Load opens an existing project. With a location, a name and
        /// CPF_CLONEFILE, it creates a new project from a template. The interface id is left empty
        /// and the canceled flag is ignored.
        /// </summary>
        private EVMERIAProjectNode Load(string file, string location = null, string name = null, uint flags = 0)
        {
            // As the project factory makes a project: the node of the package, then Load.
            ProjectManagerPackage package = new ProjectManagerPackage();
            EVMERIAProjectNode node = new EVMERIAProjectNode(package);
            // The same package object is passed to the constructor and also set on the Package
            // property.
            node.Package = package;
            Guid iid = Guid.Empty;
            int canceled;
            node.Load(file, location, name, flags, ref iid, out canceled);
            opened.Add(node);
            return node;
        }

        private static List<HierarchyNode> Children(HierarchyNode node)
        {
            List<HierarchyNode> list = new List<HierarchyNode>();
            // Walks the FirstChild/NextSibling chain, so the list keeps the tree's order.
            for (HierarchyNode n = node.FirstChild; n != null; n = n.NextSibling) list.Add(n);
            return list;
        }

        private static HierarchyNode Child(HierarchyNode node, string caption)
        {
            // Returns null when no child has the caption. SingleOrDefault throws when two children
            // share it, so every lookup also checks that the caption is not duplicated.
            return Children(node).SingleOrDefault(n => n.Caption == caption);
        }

        /// <summary>
        /// Names 008's targets (beside this program, as in the IDE folder) in the registry value the
        /// .hrccproj imports them through; the child's HKCU is its own.
        /// </summary>
        private static void RegisterTargets()
        {
            // CreateSubKey opens the key or creates it. The EVMERIA value holds the full path of
            // EVMERIA.targets beside the test assembly, and WriteProject's Import reads exactly
            // this value through $(registry:...@EVMERIA).
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\IXBEREX\HRIDE4.0\1.0_Config\MSBuild\SafeImports"))
                key.SetValue("EVMERIA", Path.Combine(Path.GetDirectoryName(typeof(ProjectSystemTests).Assembly.Location), "EVMERIA.targets"));
        }

        /// <summary>
        /// Always writes Demo.hrccproj in the test folder and overwrites any earlier one, with
        /// ProjectType HR32Bit, ChipType X and Name Demo. The items text goes verbatim into the
        /// single ItemGroup, so callers supply their own indentation and newlines.
        /// </summary>
        private string WriteProject(string items)
        {
            string file = Path.Combine(dir, "Demo.hrccproj");
            File.WriteAllText(file,
                "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n" +
                "  <PropertyGroup>\n    <ProjectType>HR32Bit</ProjectType>\n    <ChipType>X</ChipType>\n    <Name>Demo</Name>\n  </PropertyGroup>\n" +
                "  <ItemGroup>\n" + items + "  </ItemGroup>\n" +
                "  <Import Project=\"$(registry:HKEY_CURRENT_USER\\Software\\IXBEREX\\HRIDE4.0\\1.0_Config\\MSBuild\\SafeImports@EVMERIA)\" />\n" +
                "</Project>\n");
            return file;
        }

        [Fact]
        public void OpenProject_FilesGoUnderTheirFiltersOrFolders()
        {
            // In the runner this starts the child, asserts it passed and returns true, so the rest
            // is skipped. In the child it returns false and the body runs.
            if (InChild.Ran(this)) return;
            Directory.CreateDirectory(Path.Combine(dir, "lib"));
            string file = WriteProject(
                "    <Filter Include=\"Source Files\" />\n    <Filter Include=\"Source Files\\Drivers\" />\n" +
                "    <Compile Include=\"main.c\"><Filter>Source Files</Filter></Compile>\n" +
                "    <Compile Include=\"uart.c\"><Filter>Source Files\\Drivers</Filter></Compile>\n" +
                "    <Compile Include=\"lib\\util.c\" />\n    <Content Include=\"readme.txt\" />\n");

            EVMERIAProjectNode node = Load(file);

            Assert.Equal("HR32Bit", node.GetProjectProperty("ProjectType"));
            HierarchyNode source = Child(node, "Source Files");
            Assert.IsType<EVMERIAFilterNode>(source);
            Assert.Equal("main.c", Assert.IsType<EVMERIAFileNode>(Child(source, "main.c")).Caption);
            // The filter "Source Files\Drivers" is shown as a child named Drivers under Source
            // Files, and uart.c's Filter metadata puts it there.
            HierarchyNode drivers = Child(source, "Drivers");
            Assert.IsType<EVMERIAFilterNode>(drivers);
            Assert.NotNull(Child(drivers, "uart.c"));
            Assert.IsType<EVMERIAFolderNode>(Child(node, "lib"));
            Assert.NotNull(Child(Child(node, "lib"), "util.c"));
            Assert.NotNull(Child(node, "readme.txt"));
            // One node per filter: the nested filter is not made twice.
            Assert.Equal(2, node.BuildProject.GetItems("Filter").Count);
        }

        [Fact]
        public void CreateFromTemplate_EachProjectType()
        {
            if (InChild.Ran(this)) return;
            // The name of each template folder is used both as the expected ProjectType and as the
            // template's file name.
            foreach (string templateDir in Directory.GetDirectories(TemplatesDir))
            {
                string type = Path.GetFileName(templateDir);
                string location = Path.Combine(dir, type);
                EVMERIAProjectNode node = Load(Path.Combine(templateDir, type + ".hrccproj"), location, "Blinky",
                    (uint)__VSCREATEPROJFLAGS.CPF_CLONEFILE);

                string file = Path.Combine(location, "Blinky.hrccproj");
                Assert.True(File.Exists(file), type);
                Assert.Equal(type, node.GetProjectProperty("ProjectType"));
                Assert.Equal("Blinky", node.GetProjectProperty("Name"));
                // The chip placeholder stays unreplaced in the new project, while $projectname$ in
                // the source files is replaced by Blinky (checked below).
                Assert.Equal("$defaultchip$", node.GetProjectProperty("ChipType"));
                Guid guid;
                Assert.True(Guid.TryParse(node.GetProjectProperty("ProjectGuid"), out guid), type);
                HierarchyNode source = Child(node, "Source Files");
                Assert.NotNull(source);
                Assert.NotEmpty(Children(source));
                // Every child of Source Files must be a file node whose file exists on disk,
                // contains Blinky and no longer contains $projectname$.
                foreach (HierarchyNode n in Children(source))
                {
                    FileNode main = Assert.IsType<EVMERIAFileNode>(n);
                    Assert.True(File.Exists(main.Url), type);
                    Assert.Contains("Blinky", File.ReadAllText(main.Url));
                    Assert.DoesNotContain("$projectname$", File.ReadAllText(main.Url));
                }
                int dirty;
                // Reports through an out value; 0 means the newly created project counts as saved.
                node.IsDirty(out dirty);
                Assert.Equal(0, dirty);
            }
        }

        [Fact]
        public void AddFilterAndFile_SavedAndOpenedAgain()
        {
            if (InChild.Ran(this)) return;
            string file = WriteProject("    <Filter Include=\"Source Files\" />\n    <Compile Include=\"main.c\"><Filter>Source Files</Filter></Compile>\n");
            File.WriteAllText(Path.Combine(dir, "main.c"), "int main(void) { return 0; }\n");
            File.WriteAllText(Path.Combine(dir, "extra.c"), "int extra;\n");
            EVMERIAProjectNode node = Load(file);

            // With no other new filter in the project, the first one is named NewFilter1.
            HierarchyNode filter = node.AddNewFilter();
            Assert.Equal("NewFilter1", filter.Caption);
            VSADDRESULT[] result = new VSADDRESULT[1];
            // VSADDITEMOP_OPENFILE adds the given existing file under the filter's ID. The result
            // array has one entry per file.
            Assert.Equal(VSConstants.S_OK, node.AddItem(filter.ID, VSADDITEMOPERATION.VSADDITEMOP_OPENFILE, null, 0,
                new[] { Path.Combine(dir, "extra.c") }, IntPtr.Zero, result));
            Assert.Equal(VSADDRESULT.ADDRESULT_Success, result[0]);
            Assert.NotNull(Child(filter, "extra.c"));
            // source_list holds full paths, so the check uses the combined path and not the bare
            // name.
            Assert.Contains(Path.Combine(dir, "extra.c"), node.source_list);
            int dirty;
            node.IsDirty(out dirty);
            Assert.Equal(1, dirty);

            // A null file name saves to the project's current file, so Load on the same path below
            // reads the changes back.
            Assert.Equal(VSConstants.S_OK, node.Save(null, 1, 0));
            node.Close();

            EVMERIAProjectNode again = Load(file);
            HierarchyNode reopened = Child(again, "NewFilter1");
            Assert.IsType<EVMERIAFilterNode>(reopened);
            Assert.NotNull(Child(reopened, "extra.c"));
            Assert.NotNull(Child(Child(again, "Source Files"), "main.c"));
        }

        [Fact]
        public void RenameAndRemoveFile_UnderAFilter()
        {
            if (InChild.Ran(this)) return;
            // The Import path in the written project comes from the registry value set here.
            RegisterTargets();
            string file = WriteProject("    <Filter Include=\"Source Files\" />\n" +
                "    <Compile Include=\"main.c\"><Filter>Source Files</Filter></Compile>\n    <Compile Include=\"util.c\"><Filter>Source Files</Filter></Compile>\n");
            File.WriteAllText(Path.Combine(dir, "main.c"), "int main(void) { return 0; }\n");
            File.WriteAllText(Path.Combine(dir, "util.c"), "int util;\n");
            EVMERIAProjectNode node = Load(file);
            HierarchyNode filter = Child(node, "Source Files");

            // Rename: the file moves on disk and keeps its filter.
            HierarchyNode util = Child(filter, "util.c");
            // The rename both moves the file on disk and keeps the same node object under the same
            // filter. Assert.Same checks the node is not recreated.
            Assert.Equal(VSConstants.S_OK, util.SetEditLabel("uart.c"));
            Assert.True(File.Exists(Path.Combine(dir, "uart.c")));
            Assert.False(File.Exists(Path.Combine(dir, "util.c")));
            Assert.Same(util, Child(filter, "uart.c"));

            // Remove (Solution Explorer's Remove command): out of the tree, the source list and the file.
            HierarchyNode main = Child(filter, "main.c");
            Assert.Equal(VSConstants.S_OK, main.ExecCommand(Microsoft.VisualStudio.Shell.VsMenus.guidStandardCommandSet97, (uint)VSConstants.VSStd97CmdID.Remove));
            Assert.Null(Child(filter, "main.c"));
            Assert.DoesNotContain(Path.Combine(dir, "main.c"), node.source_list);
            Assert.True(File.Exists(Path.Combine(dir, "main.c")));
            node.Save(null, 1, 0);
            string saved = File.ReadAllText(file);
            // After saving, the text "main.c" appears nowhere in the project file, while the
            // renamed uart.c does.
            Assert.DoesNotContain("main.c", saved);
            Assert.Contains("uart.c", saved);
        }

        [Fact]
        public void NameChecks_SameNameOrSameSourceName()
        {
            if (InChild.Ran(this)) return;
            // AddItem and rename refuse a file the project has, and a source file (.c, .s, .asm)
            // with the name of another source file: both would build to the same object file.
            string file = WriteProject("    <Compile Include=\"main.c\" />\n    <Content Include=\"main.h\" />\n");
            // main.h is a Content item and not a source file, so it takes part only in the
            // same-name check.
            EVMERIAProjectNode node = Load(file);

            // The lookup ignores case: MAIN.C matches main.c.
            Assert.True(node.IsFileExsit("MAIN.C"));
            Assert.False(node.IsFileExsit("other.c"));
            // main.asm shares the base name main with main.c and both extensions count as source,
            // so this is a clash. main.txt is not a source extension, so it is not.
            Assert.True(node.IsSourceFileExsit("main.asm"));
            Assert.False(node.IsSourceFileExsit("main.txt"));
            // Renaming main.c itself is not a clash.
            Assert.False(node.IsSourceFileExsit("main.s", "main.c"));
        }

        [Fact]
        public void Clean_ThroughTheCompilerTargets()
        {
            if (InChild.Ran(this)) return;
            RegisterTargets();
            string file = WriteProject("    <Compile Include=\"main.c\" />\n");
            // Changes the chip to MCU32A and adds TargetPath debug. The debug folder below,
            // relative to the project folder, is where the outputs are placed.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<ChipType>X</ChipType>", "<ChipType>MCU32A</ChipType><TargetPath>debug</TargetPath>"));
            File.WriteAllText(Path.Combine(dir, "main.c"), "int main(void) { return 0; }\n");
            string debug = Path.Combine(dir, "debug");
            Directory.CreateDirectory(debug);
            // One object file and three outputs named after the project (Demo), all empty. Clean
            // must remove all four.
            foreach (string output in new[] { "main.o", "Demo.hex", "Demo.elf", "Demo.map" })
                File.WriteAllText(Path.Combine(debug, output), "");
            EVMERIAProjectNode node = Load(file);

            IVsBuildableProjectCfg buildable;
            // Gets the buildable configuration from the project configuration and starts a clean
            // with no output pane and no options. The asserts follow StartClean directly, so the
            // clean is expected to be finished when it returns.
            Assert.Equal(VSConstants.S_OK, node.GetProjectConfig().get_BuildableProjectCfg(out buildable));
            Assert.Equal(VSConstants.S_OK, buildable.StartClean(null, 0));

            Assert.Empty(Directory.GetFiles(debug));
            Assert.True(File.Exists(Path.Combine(dir, "main.c")));
        }

        [Fact]
        public void PropertyPages_FollowTheProjectType()
        {
            if (InChild.Ran(this)) return;
            string file = WriteProject("    <Compile Include=\"main.c\" />\n");
            EVMERIAProjectNode app = Load(file);
            // The same node is asked twice. Because SetProjectProperty changes ProjectType in
            // between, the page list is derived from the current ProjectType on each call.
            Guid[] appPages = app.GetPropertyPageGuids();
            app.SetProjectProperty("ProjectType", "ES32Lib");
            Guid[] libPages = app.GetPropertyPageGuids();

            // A 32-bit application has the debug and linker (memory) pages; a library has neither.
            Assert.Contains(typeof(GeneralPropertyDesigner).GUID, appPages);
            Assert.Contains(typeof(DevicePropertyDesigner).GUID, appPages);
            Assert.Contains(typeof(CompilePropertyPage).GUID, appPages);
            Assert.Contains(typeof(DebugPropertyDesigner).GUID, appPages);
            Assert.Contains(typeof(LDConfigDesigner).GUID, appPages);
            Assert.Contains(typeof(CompilePropertyPage).GUID, libPages);
            Assert.DoesNotContain(typeof(DebugPropertyDesigner).GUID, libPages);
            Assert.DoesNotContain(typeof(LDConfigDesigner).GUID, libPages);
        }

        [Fact]
        public void Close_BeforeTheConfigurationIsRead()
        {
            if (InChild.Ran(this)) return;
            // The include, macro and system lists are set only by InitConfig, SetMacro and
            // SetToolChain; a project closed before them used to throw here.
            EVMERIAProjectNode node = Load(WriteProject("    <Compile Include=\"main.c\" />\n"));

            // The node was loaded but never configured, and Close must still return S_OK and leave
            // it closed.
            Assert.Equal(VSConstants.S_OK, node.Close());
            Assert.True(node.IsClosed);
        }
    }
}
