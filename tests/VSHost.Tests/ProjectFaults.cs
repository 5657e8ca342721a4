using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace VSHost.Tests
{
    /// <summary>
    /// The project system's jobs that failed when used from the start: filter names already taken,
    /// the Compile page's values, a new HR32Bit project's build, and importing a chip pack.
    /// </summary>
    [Collection("Ide")]
    public class ProjectFaults
    {
        readonly Ide ide;
        public ProjectFaults(Ide ide) { this.ide = ide; }

        /// <summary>
        /// A filter added or renamed under a name its siblings have is refused with the message
        /// that says so; removing a filter asks its question.
        /// </summary>
        [Fact]
        public void FilterNameTaken_IsRefusedWithItsMessage_AndRemovalAsks()
        {
            string dir = ide.Folder("filters", "Demo.hrccproj", IdeJobs.Project, "main.c", IdeJobs.MainC);

            string output = ide.Run("open " + Path.Combine(dir, "Demo.hrccproj"), "add filter Drivers", "add filter Drivers",
                "add filter Tmp", "rename Tmp to Drivers", "remove Tmp");

            Assert.DoesNotContain("[error]", output);
            Assert.Equal(2, Ide.Lines(output, "[message] : A file or folder with the name '" + Path.Combine(dir, "Drivers") + "' already exists").Length);
            Assert.Contains("[rename] Tmp", output);
            Assert.Contains("[message] : 从项目中移除该筛选器及其中的文件？", output);
        }

        /// <summary>
        /// Values entered on the Compile page of a new HR32Bit project are applied and saved, with the
        /// whole memory layout, so the project still builds: the RAM start reaches the linker script.
        /// </summary>
        [Fact]
        public void CompilePage_ValuesAreAppliedAndSaved_AndTheProjectBuilds()
        {
            string dir = Path.Combine(ide.Root, "compile-page");

            string output = ide.Run("new HR32Bit " + dir + " Gear", "pages CompilePropertyPage GCCCDefine=LED=1 GCCCInclude=drivers GCCRamAddress=0x20000400", "save", "build");

            Assert.Contains("[pages] CompilePropertyPage applied", output);
            string saved = File.ReadAllText(Path.Combine(dir, "Gear.hrccproj"));
            Assert.True(saved.Contains("<GCCCDefine>LED=1</GCCCDefine>") && saved.Contains("<GCCCInclude>drivers</GCCCInclude>"), saved);
            Assert.True(output.Contains("[build] succeeded"), output);
            Assert.Contains("ORIGIN = 0x20000400", File.ReadAllText(Path.Combine(dir, "Default.ld")));
        }

        /// <summary>A new HR32Bit project, from its template with the chip's startup file, builds as it is.</summary>
        [Fact]
        public void NewHr32BitProject_Builds()
        {
            string dir = Path.Combine(ide.Root, "new-build");

            string output = ide.Run("new HR32Bit " + dir + " Blinky", "build");

            Assert.True(output.Contains("[build] succeeded"), output);
            Assert.True(File.Exists(Path.Combine(dir, "Blinky.hex")), output);
        }

        /// <summary>
        /// Import Chip takes a chip pack (.esc: a zip with a Readme and the chip's files) picked in
        /// its Open File dialog; once confirmed, Chip Select offers the new chip. A pack without a
        /// Readme is refused. OK on the Compile page then applies on the new chip.
        /// </summary>
        [Fact]
        public void ImportChip_PackWithReadme_ChipSelectOffersTheChip()
        {
            string chip = File.ReadAllText(Path.Combine(Ide.Here, "Configure", "Platform", "MCU32A.xml"));
            string good = Path.Combine(ide.Root, "mcu32t.esc"), bad = Path.Combine(ide.Root, "noreadme.esc");
            Pack(good, "Readme", "MCU32T 芯片包", "Configure/Platform/MCU32T.xml", chip);
            Pack(bad, "Configure/Platform/MCU32T.xml", chip);
            string imported = Path.Combine(Ide.Here, "Configure", "Platform", "MCU32T.xml");
            try
            {
                string output = ide.Run("new HR32Bit " + Path.Combine(ide.Root, "import") + " Blinky",
                    "answer fileNameComboBox=" + bad, "command ImportChip",
                    "answer fileNameComboBox=" + good + " ; Yes", "command ImportChip",
                    "answer lstChips=MCU32T lstChips", "command ChipSelect",
                    "pages CompilePropertyPage GCCCDefine=X=1");

                string[] dialogs = Ide.Lines(output, "[dialog] ");
                Assert.True(dialogs.Length == 11, output);
                Assert.StartsWith("[dialog] 无效的芯片包文件。", dialogs[2]);
                Assert.Equal("[dialog] MCU32T 芯片包", dialogs[5]);
                Assert.Equal("[dialog] Yes", dialogs[6]);
                Assert.Equal("[dialog] 芯片包导入成功。", dialogs[7]);
                Assert.Equal("[dialog] lstChips: MCU32T", dialogs[9]);
                // The chip change keeps the memory banks in GCCRomAddress; the Compile page's ROM check reads ROM1's start from them.
                Assert.True(output.Contains("[pages] CompilePropertyPage applied"), output);
            }
            finally
            {
                File.Delete(imported);
            }
        }

        /// <summary>A zip file with the given entries (name, text, ...); texts in the chip packs' code page (936).</summary>
        static void Pack(string file, params string[] entries)
        {
            using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
                for (int i = 0; i + 1 < entries.Length; i += 2)
                    using (Stream s = zip.CreateEntry(entries[i]).Open())
                    {
                        byte[] b = Encoding.GetEncoding(936).GetBytes(entries[i + 1]);
                        s.Write(b, 0, b.Length);
                    }
        }
    }
}
