/*
 * Checks CompileOption in several parts: which parameters each tool code offers, the fields of one
 * parameter record, and tool folders and editor flags read from the current user's registry. It
 * also checks the GCC file names SetGCCPath builds, and the ROM and RAM sizes for the chip
 * selected through DebugConfig. Each test body runs only when InChild.Ran(this) returns false.
 */
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Configuration.Tests
{
    public class CompileOptionTests
    {
        [Fact]
        public void ParameterListsPerTool()
        {
            if (InChild.Ran(this)) return;
            var co = new CompileOption();
            // 1 hrcc, 2 hasm, 3 gcc, 4 hlib, 5 es32lib, 6 g++; any other code gives an empty list.
            Assert.Contains("HiccInclude", co.GetValidParaList(1).Select(p => p.para_name));
            Assert.DoesNotContain("HasmInclude", co.GetValidParaList(1).Select(p => p.para_name));
            Assert.Contains("HasmInclude", co.GetValidParaList(2).Select(p => p.para_name));
            Assert.Contains("GCCCInclude", co.GetValidParaList(3).Select(p => p.para_name));
            Assert.Contains("HiccError", co.GetValidParaList(4).Select(p => p.para_name));
            Assert.Contains("GCCCDefine", co.GetValidParaList(5).Select(p => p.para_name));
            Assert.Contains("GCCCPPDefine", co.GetValidParaList(6).Select(p => p.para_name));
            // Code 5 offers the GCC C defines but not the extra linker option.
            Assert.DoesNotContain("GCCLinkerExtraOption", co.GetValidParaList(5).Select(p => p.para_name));
            Assert.Empty(co.GetValidParaList(0));
            Parameter err = co.ParaList.First(p => p.para_name == "HlinkError");
            Assert.Equal("hlink", err.category);
            Assert.Equal("E", err.para);
            Assert.Equal("err", err.other);
            Assert.Equal("True", err.default_value);
            // One para_name can appear once per category, so GCCCInclude is listed twice.
            Assert.Equal(new[] { "C Compiler", "C++ Compiler" }, co.ParaList.Where(p => p.para_name == "GCCCInclude").Select(p => p.category));
        }

        [Fact]
        public void ToolPathsAndEditorFlagsFromRegistry()
        {
            if (InChild.Ran(this)) return;
            // The current value names the active tool chain, and its subkey holds the install path
            // that CBinPath and ASMBinPath build on.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXBEREX\\ToolChains"))
            {
                k.SetValue("current", "tc1");
                k.CreateSubKey("tc1").SetValue("path", "/opt/tc1");
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXBEREX\\HRIDE4.0\\1.0\\DIALOGPAGE\\IXBEREX.ProjectManager.OptionPage"))
            {
                k.SetValue("Keywords", "u8,u16,");
                k.SetValue("AutoFormat", "False");
                k.SetValue("EnableParser", "True");
                k.SetValue("DisplayMembers", "true");
            }
            var co = new CompileOption();
            // The folders are joined with backslashes even after a POSIX-style root: /opt/tc1 plus
            // \tools\bin.
            Assert.Equal("/opt/tc1\\tools\\bin", co.CBinPath);
            Assert.Equal("/opt/tc1\\toolsasm\\bin", co.ASMBinPath);
            // The trailing comma in u8,u16, leaves no empty keyword in the list.
            Assert.Equal(new[] { "u8", "u16" }, co.UserKeywords);
            Assert.False(co.AutoFomrat);
            Assert.True(co.EnableParser);
            // Only the exact text "True" turns a flag on.
            Assert.False(co.DisplayMembers);

            co.SetGCCPath("/opt/gcc/bin", "arm-none-eabi", "9.2.1");
            // Each tool path is the bin folder, a backslash, the prefix, a dash, the tool name and
            // .exe. The static gcc_ld ends up equal to the gcc path.
            Assert.Equal("/opt/gcc/bin\\arm-none-eabi-gcc.exe", co.GCCExe);
            Assert.Equal("/opt/gcc/bin\\arm-none-eabi-objcopy.exe", co.ObjCopy);
            Assert.Equal("/opt/gcc/bin\\arm-none-eabi-gdb.exe", co.GDBExe);
            Assert.Equal(co.GCCExe, CompileOption.gcc_ld);
            // The system include path goes up from bin to lib\gcc\<prefix>\<version>\include,
            // using the version passed in.
            Assert.Contains("/opt/gcc/bin\\..\\lib\\gcc\\arm-none-eabi\\9.2.1\\include\\", co.GCCSysIncludes);
        }

        [Fact]
        public void SizeInfoOfTheDebuggedChip()
        {
            if (InChild.Ran(this)) return;
            // The chip name set on one DebugConfig is seen by a separate CompileOption, so the
            // selection is held outside the instance. 0x00010000 is 65536, twice the 32768 ROM
            // words ChipConfig reports for MCU32A, and 0x00002000 is its 8192 RAM.
            new DebugConfig().ChipName = "MCU32A";
            new CompileOption().GetSizeInfo(out string rom, out string ram);
            Assert.Equal("0x00010000", rom);
            Assert.Equal("0x00002000", ram);
        }
    }
}
