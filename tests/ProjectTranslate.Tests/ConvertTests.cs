/*
 * Converts two kinds of project file into a .hrccproj and checks the result as XML. Each test
 * writes the source text into a temporary folder. Convert picks ReadKeilFile or ReadIDE3File on a
 * ConvertForm and writes the result with WriteProjectFile. Prop and Items then read single
 * properties and item groups from the written file. The first input is an XML target description
 * whose groups and option blocks map to GCC properties, and the second is a flat project whose
 * parameter lists map to compiler switches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ProjectTranslate;
using Xunit;

namespace ProjectTranslate.Tests
{
    /// <summary>
    /// Converts project files made here with the converter's form (needs a display: run under xvfb-run),
    /// reading the source and writing the .hrccproj as its Convert button does.
    /// </summary>
    public class ConvertTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance, so tests never share input or output files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "convert-" + Guid.NewGuid().ToString("N"));
        public ConvertTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// The output has the input's path with its extension changed, for example
        /// dir\blinky.uvproj gives dir\blinky.hrccproj. WriteProjectFile must report success, and
        /// the form is disposed before the output is read back.
        /// </summary>
        XmlDocument Convert(string name, string text, bool keil)
        {
            string source = Path.Combine(dir, name), dest = Path.ChangeExtension(source, "hrccproj");
            File.WriteAllText(source, text);
            using (var form = new ConvertForm())
            {
                ProjectItem item = keil ? form.ReadKeilFile(source) : form.ReadIDE3File(source);
                Assert.True(form.WriteProjectFile(item, dest, false));
            }
            var doc = new XmlDocument();
            doc.Load(dest);
            return doc;
        }

        /// <summary>
        /// Takes the first element with that tag anywhere in the document. It returns null when
        /// there is none, which tells an absent property (ChipConfig) apart from an empty one
        /// (ChipType "").
        /// </summary>
        static string Prop(XmlDocument doc, string name)
        {
            XmlNodeList n = doc.GetElementsByTagName(name);
            return n.Count == 0 ? null : n[0].InnerText;
        }

        /// <summary>
        /// Maps each element of that kind that has an Include attribute to the text of its Filter
        /// child, or null without one. ToDictionary throws on a repeated Include, so the check also
        /// catches duplicate items.
        /// </summary>
        static Dictionary<string, string> Items(XmlDocument doc, string kind) =>
            doc.GetElementsByTagName(kind).Cast<XmlElement>().Where(e => e.HasAttribute("Include"))
               .ToDictionary(e => e.GetAttribute("Include"), e => e["Filter"]?.InnerText);

        /// <summary>
        /// One target, two groups: src with a C file (FileType 1) and an assembly file (FileType
        /// 2), and doc with a text file (FileType 5).
        /// </summary>
        const string Keil = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no"" ?>
<Project xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""project_proj.xsd"">
  <SchemaVersion>1.1</SchemaVersion>
  <Targets>
    <Target>
      <TargetName>Target 1</TargetName>
      <TargetOption>
        <TargetCommonOption>
          <Device>MCU32A</Device>
          <OutputDirectory>.\Objects\</OutputDirectory>
          <OutputName>blinky</OutputName>
        </TargetCommonOption>
        <TargetArmAds>
          <Cads>
            <interw>1</interw>
            <Optim>3</Optim>
            <VariousControls>
              <MiscControls>-Wall</MiscControls>
              <Define>USE_LED,F_CPU=8000000</Define>
              <Undefine>DEBUG</Undefine>
              <IncludePath>.\inc;.\lib</IncludePath>
            </VariousControls>
          </Cads>
          <Aads>
            <interw>1</interw>
            <VariousControls>
              <MiscControls></MiscControls>
              <Define>ASM_DEF</Define>
              <Undefine>ASM_UNDEF</Undefine>
              <IncludePath>.\asm;.\inc</IncludePath>
            </VariousControls>
          </Aads>
          <LDads>
            <umfTarg>1</umfTarg>
            <Misc>--gc-sections</Misc>
            <LinkerInputFile></LinkerInputFile>
          </LDads>
        </TargetArmAds>
      </TargetOption>
      <Groups>
        <Group>
          <GroupName>src</GroupName>
          <Files>
            <File>
              <FileName>main.c</FileName>
              <FileType>1</FileType>
              <FilePath>.\src\main.c</FilePath>
            </File>
            <File>
              <FileName>startup_mcu32a.s</FileName>
              <FileType>2</FileType>
              <FilePath>.\src\startup_mcu32a.s</FilePath>
            </File>
          </Files>
        </Group>
        <Group>
          <GroupName>doc</GroupName>
          <Files>
            <File>
              <FileName>readme.txt</FileName>
              <FileType>5</FileType>
              <FilePath>.\readme.txt</FilePath>
            </File>
          </Files>
        </Group>
      </Groups>
    </Target>
  </Targets>
</Project>
";

        [Fact]
        public void KeilProjectBecomesHR32BitProject()
        {
            // Optim 3 is expected as O2. IncludePath's semicolons become commas (".\inc;.\lib"
            // gives ".\inc,.\lib"), while the Define list keeps its commas. Items take their
            // FilePath as Include and their GroupName as Filter. FileTypes 1 and 2 become Compile
            // and 5 becomes Content, and the filters follow the group order.
            XmlDocument doc = Convert("blinky.uvproj", Keil, true);
            Assert.Equal("HR32Bit", Prop(doc, "ProjectType"));
            Assert.Equal("MCU32A", Prop(doc, "ChipType"));
            Assert.Equal("blinky", Prop(doc, "AssemblyName"));
            Assert.Equal(".\\Objects\\", Prop(doc, "TargetPath"));
            Assert.Equal("O2", Prop(doc, "GCCOptimizationSelect"));
            Assert.Equal("-Wall", Prop(doc, "GCCCExtraOption"));
            Assert.Equal("USE_LED,F_CPU=8000000", Prop(doc, "GCCCDefine"));
            Assert.Equal("DEBUG", Prop(doc, "GCCCUndefine"));
            Assert.Equal(".\\inc,.\\lib", Prop(doc, "GCCCInclude"));
            Assert.Equal(new Dictionary<string, string> { { ".\\src\\main.c", "src" }, { ".\\src\\startup_mcu32a.s", "src" } }, Items(doc, "Compile"));
            Assert.Equal(new Dictionary<string, string> { { ".\\readme.txt", "doc" } }, Items(doc, "Content"));
            Assert.Equal(new[] { "src", "doc" }, Items(doc, "Filter").Keys);
        }

        [Fact]
        public void KeilAssemblerAndLinkerOptionsAreKept()
        {
            // The Aads block maps to the GCCASM properties, with its IncludePath also joined by
            // commas (".\asm;.\inc" gives ".\asm,.\inc"). LDads Misc becomes the linker's extra
            // option.
            XmlDocument doc = Convert("blinky.uvproj", Keil, true);
            Assert.Equal("ASM_DEF", Prop(doc, "GCCASMDefine"));
            Assert.Equal("ASM_UNDEF", Prop(doc, "GCCASMUndefine"));
            Assert.Equal(".\\asm,.\\inc", Prop(doc, "GCCASMInclude"));
            Assert.Equal("--gc-sections", Prop(doc, "GCCLinkerExtraOption"));
        }

        /// <summary>
        /// The file list is separated by ?. Its trailing separator adds no item (only four items
        /// are expected), and the kind of each entry follows from its extension.
        /// </summary>
        const string Prjs = @"<?xml version=""1.0"" encoding=""utf-8""?>
<!-- older IDE project -->
<project>
  <chip value=""MCU8A"" />
  <configure value=""3FFB"" />
  <compiler value=""0"" />
  <filelist value=""main.c?isr.asm?board.lib?defs.h?"" />
  <compilerparas>
    <hasm>
      <Para paraname=""-i"" val=""&quot;C:\inc&quot; &quot;D:\b&quot;"" />
      <Para paraname=""-wl"" val=""-wl1"" />
    </hasm>
    <evmeria>
      <Para paraname=""-O"" val=""-O1"" />
      <Para paraname=""-fdd"" val=""-fdd"" />
      <Para val=""-x"" />
    </evmeria>
    <hicc>
      <Para paraname=""-dm"" val=""F_CPU=4"" />
    </hicc>
    <hlink>
      <Para paraname=""-nt"" val=""-nt"" />
    </hlink>
    <Output>
      <Para text=""Output files directory"" val=""&quot;out\&quot;"" />
    </Output>
  </compilerparas>
</project>
";

        [Fact]
        public void OlderIdeProjectWithXmlDeclaration()
        {
            // This input starts with an XML declaration and a comment, and ReadIDE3File must read
            // it as well as the bare text in the next test. Quoted -i paths lose their quotes and
            // are joined by commas. -wl1 gives "Errors and warnings" where the default is "Errors
            // only". Values such as -O1 lose the dash. A Para without paraname becomes the extra
            // option. The quoted Output directory becomes TargetPath without quotes.
            XmlDocument doc = Convert("old.prjs", Prjs, false);
            Assert.Equal("EVMERIA", Prop(doc, "ProjectType"));
            Assert.Equal("MCU8A", Prop(doc, "ChipType"));
            Assert.Equal("3FFB", Prop(doc, "ChipConfig"));
            Assert.Equal("C:\\inc,D:\\b", Prop(doc, "HasmInclude"));
            Assert.Equal("Errors and warnings", Prop(doc, "OutputMessageType"));
            Assert.Equal("O1", Prop(doc, "EvmeriaOptimizationSelect"));
            Assert.Equal("True", Prop(doc, "FDD"));
            Assert.Equal("-x", Prop(doc, "EvmeriaExtraOption"));
            Assert.Equal("F_CPU=4", Prop(doc, "PredefinitionMacro"));
            // -nt given writes NT as False.
            Assert.Equal("False", Prop(doc, "NT"));
            Assert.Equal("out\\", Prop(doc, "TargetPath"));
            // The extension picks both item kind and filter: .c and .asm are Compile under "C
            // files" and "ASM files", and .lib and .h are Content under "LIB files" and "Header
            // files".
            Assert.Equal(new Dictionary<string, string> { { "main.c", "C files" }, { "isr.asm", "ASM files" } }, Items(doc, "Compile"));
            Assert.Equal(new Dictionary<string, string> { { "board.lib", "LIB files" }, { "defs.h", "Header files" } }, Items(doc, "Content"));
        }

        [Fact]
        public void OlderIdeProjectDefaults()
        {
            // compiler other than 0 is HASM; options not in the file keep their defaults.
            XmlDocument doc = Convert("bare.prjs", "<project><compiler value=\"1\" /><filelist value=\"\" /></project>", false);
            // With no chip element, ChipType is still written but empty, while ChipConfig is not
            // written at all. With no -nt, NT is True, the reverse of the previous test. An empty
            // file list gives no items.
            Assert.Equal("HASM", Prop(doc, "ProjectType"));
            Assert.Equal("", Prop(doc, "ChipType"));
            Assert.Null(Prop(doc, "ChipConfig"));
            Assert.Equal("Errors only", Prop(doc, "OutputMessageType"));
            Assert.Equal("False", Prop(doc, "HasmMap"));
            Assert.Equal("True", Prop(doc, "NT"));
            Assert.Equal("debug\\", Prop(doc, "TargetPath"));
            Assert.Empty(Items(doc, "Compile"));
        }
    }
}
