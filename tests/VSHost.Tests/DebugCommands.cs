using System;
using System.IO;
using System.Linq;
using Xunit;
using static VSHost.Tests.Ide;

namespace VSHost.Tests
{
    /// <summary>
    /// The package commands of 011 that work only while debugging, each run from the start program
    /// on a live session as its menu item runs it (its state first), with what it shows read back
    /// through the device: one IDE run for the HR32Bit session on qemu-system-arm, one for the
    /// 8-bit session on the probe stand-in (the sample projects of IdeJobs and Ide8Jobs). The memory
    /// window (cmdidMemory) is left out: it hosts 007's WPF HexEditor, which Mono cannot make.
    /// </summary>
    [Collection("Ide")]
    public class DebugCommands
    {
        readonly Ide ide;
        public DebugCommands(Ide ide) { this.ide = ide; }

        /// <summary>The lines a command printed, up to the host's [done] line for it.</summary>
        static string[] After(string output, string command)
        {
            string[] all = output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            int start = Array.IndexOf(all, "[done] " + command);
            Assert.True(start >= 0, command + " not run\n" + output);
            int begin;
            for (begin = start - 1; begin >= 0 && !all[begin].StartsWith("[done] "); begin--) { }
            // 011's refresh thread runs Debug.HexadecimalDisplay 0.3 to 2 s after the session's load event, between any two commands.
            return all.Skip(begin + 1).Take(start - begin - 1).Where(l => l != "[command] Debug.HexadecimalDisplay ").ToArray();
        }

        /// <summary>Where the program stopped after a command.</summary>
        static string Stop(string output, string command)
        {
            return After(output, command).Single(l => l.StartsWith("[stopped] "));
        }

        /// <summary>The line after the given one.</summary>
        static string Next(string[] lines, string line)
        {
            int i = Array.IndexOf(lines, line);
            Assert.True(i >= 0 && i + 1 < lines.Length, line + " not shown:\n" + string.Join("\n", lines));
            return lines[i + 1];
        }

        /// <summary>A little-endian word as the device gave it in a [mem] line ("[mem] 0x...: b0 b1 b2 b3").</summary>
        static string Word(string output, string address)
        {
            string[] b = Lines(output, "[mem] " + address + ": ").Single().Split(':')[1].Trim().Split(' ');
            return "0x" + b[3] + b[2] + b[1] + b[0];
        }

        [Fact]
        public void Hr32BitSession_RegisterWindowsUserCommandFillExportResetAndDebugWithoutDownload()
        {
            string dir = ide.Folder("debugcommands", "main.c", IdeJobs.MainC, "inc/app.h", "#define APP_START 5\n",
                "mcu_startup.S", IdeJobs.StartupS,
                // The peripherals the IntSFR window shows (its menu saves them in the project).
                "Demo.hrccproj", IdeJobs.Project.Replace("<Name>Demo</Name>", "<Name>Demo</Name>\n    <Peripherals>GPIOA;GPIOB</Peripherals>"));

            string output = ide.Run("open " + Path.Combine(dir, "Demo.hrccproj"), "break " + Path.Combine(dir, "main.c") + ":6",
                "command SFR", "build", "command DebugWithoutDownload", "continue", "command DebugWithoutDownload",
                "command SFR", "show IntSFRWindow", "mem 0x40000000 4", "mem 0x40000400 4", "command IntSFR",
                "command StackInfo", "command RunClock", "command DebugState", "command ConditionBreak", "command EEPROM",
                "command UserCommand", "type UserCommandWindow counter", "show UserCommandWindow",
                "answer txtStart=20000010 txtEnd=20000013 txtValue=A5", "command FillRam", "mem 0x20000010 8",
                "answer txtStart=20000000 txtEnd=2000001F", "command ExportRam",
                "command Reset", "mem 0x20000010 4", "command IntSFR", "show SFRWindow", "mem 0x00000000 4", "stop", "command SFR");

            // Only while the program is stopped.
            Assert.Equal(new[] { "[command] SFR disabled", "[command] SFR run", "[command] SFR disabled" }, Lines(output, "[command] SFR "));
            // Debugging without download starts the built program (only out of a session) and stops after its reset.
            Assert.Equal(new[] { "[command] DebugWithoutDownload run", "[command] DebugWithoutDownload disabled" }, Lines(output, "[command] DebugWithoutDownload "));
            Assert.EndsWith("Reset_Handler at mcu_startup.S:12", Stop(output, "command DebugWithoutDownload"));
            // SFR of an HR32Bit project: the peripherals window, each register read from its peripheral's base.
            string[] window = After(output, "show IntSFRWindow");
            Assert.Equal("[show] DATA = " + Word(output, "0x40000000"), Next(window, "[show] GPIOA"));
            Assert.Equal("[show] DATA = " + Word(output, "0x40000400"), Next(window, "[show] GPIOB"));
            Assert.Contains("[command] IntSFR run", output);
            // The 8-bit chips' windows and dialogs are off for an HR32Bit project.
            foreach (string c in new[] { "StackInfo", "RunClock", "DebugState", "ConditionBreak", "EEPROM" })
                Assert.Contains("[command] " + c + " disabled", output);
            // The user command window: the value of a variable in the stopped program.
            Assert.Equal("[show] 5", Next(After(output, "show UserCommandWindow"), "[show] > counter"));
            Assert.True(output.Contains("[mem] 0x20000010: A5 A5 A5 A5 00 00 00 00"), output);
            // Export RAM: the range as hex lines, to saveram.txt in the target folder.
            string[] saved = File.ReadAllLines(Path.Combine(dir, "debug", "saveram.txt"));
            Assert.Equal(new[] { "20000000: 05 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", "20000010: A5 A5 A5 A5 00 00 00 00 00 00 00 00 00 00 00 00" }, saved);
            // Reset: the device starts again (its RAM cleared) and stops at the reset handler.
            Assert.EndsWith("Reset_Handler at mcu_startup.S:12", Stop(output, "command Reset"));
            Assert.True(output.Contains("[mem] 0x20000010: 00 00 00 00"), output);
            // IntSFR: the chip file's core registers, each read from the device (none unsupported); after the reset SP holds the vector table's first word.
            string[] core = After(output, "show SFRWindow").Skip(1).ToArray();
            Assert.All(core, l => Assert.Matches(@"^\[show\] \w+ \| 0x[0-9A-F]{8} \| 0x[0-9A-F]{2}$", l));
            Assert.Contains("[show] SP | " + Word(output, "0x00000000") + " | 0x0D", core);
        }

        [Fact]
        public void EightBitSession_SfrStackDebugStateRunClockEepromConditionBreakUserCommandFillExportReset()
        {
            string dir = ide.Folder("debugcommands8", "Demo8.hrccproj", Ide8Jobs.Project, "main.c", Ide8Jobs.MainC);

            string output = ide.RunOnProbe("open " + Path.Combine(dir, "Demo8.hrccproj"), "break " + Path.Combine(dir, "main.c") + ":9",
                "command RunClock", "answer cbxAReg=1 tbxARegValue=3C", "command ConditionBreak",
                "debug", "continue", "answer tbxMsgText", "command ConditionBreak", "command IntSFR", "command StackInfo",
                "show StackInfoWindow", "command RunClock", "regs", "step", "show RunClockWindow",
                "answer txtStart=0003 txtEnd=0003 txtValue=05", "command FillRam", "command SFR", "show SFRWindow",
                "command DebugState", "show DebugStateWindow", "command EEPROM", "show EEPROMWindow", "mem 0xF000 16",
                "answer txtStart=0020 txtEnd=0021 txtValue=5A", "command FillRam",
                "command UserCommand", "type UserCommandWindow ticks", "show UserCommandWindow",
                "answer txtStart=0020 txtEnd=0027", "command ExportRam", "command Reset", "stop");

            // The run clock only in a session; the condition breakpoint out of one too, kept for it
            // (A register = 0x3C), and handed to the device while stopped.
            Assert.Equal(new[] { "[command] RunClock disabled", "[command] RunClock run" }, Lines(output, "[command] RunClock "));
            Assert.Equal(new[] { "[dialog] OK", "[dialog] tbxMsgText: 0082 0000 003C 0000 0000 0000 0000 0000 0000 0000", "[dialog] OK" },
                Lines(output, "[dialog] ").Where(l => !l.Contains(" | ")).Take(3));
            // The 32-bit peripherals window is off for an 8-bit project; the stack window shows the call stack at the breakpoint.
            Assert.Contains("[command] IntSFR disabled", output);
            Assert.Equal(new[] { "[show]  0 : main(@0x00000006) | " }, After(output, "show StackInfoWindow").Skip(1));
            // The run clock: the device's cycle counter (register 7) when the step set it running.
            string cycles = BitConverter.ToUInt32(Enumerable.Range(0, 4).Select(i => Convert.ToByte(Lines(output, "[regs] 7: ").Single().Substring(10 + 2 * i, 2), 16)).ToArray(), 0).ToString();
            Assert.Equal("[show] " + cycles, Next(After(output, "show RunClockWindow"), "[show] Cycles"));
            Assert.NotEqual("0", cycles);
            // A byte filled into PSW (0x03): the SFR window's row and the debug state's C and Z flags (bits 0 and 2).
            Assert.Contains("[show] PSW | 0x05 | 0x03", After(output, "show SFRWindow"));
            string[] state = After(output, "show DebugStateWindow");
            Assert.Contains("[show] C = 1", state);
            Assert.Contains("[show] Z = 1", state);
            Assert.Contains("[show] PC = 0x7", state);
            // EEPROM: the chip's EEPROM (128 bytes at 0xF000) as the device holds it.
            string[] eeprom = After(output, "show EEPROMWindow").Where(l => l.StartsWith("[show] F0")).ToArray();
            Assert.Equal(8, eeprom.Length);
            Assert.Equal("[show] F000:" + Lines(output, "[mem] 0x0000F000:").Single().Substring("[mem] 0x0000F000:".Length), eeprom[0]);
            // ticks (RAM 0x20) after the fill, evaluated by the user command window.
            Assert.Equal("[show] " + 0x5A5A, Next(After(output, "show UserCommandWindow"), "[show] > ticks"));
            Assert.Equal(new[] { "0020: 5A 5A 00 00 00 00 00 00" }, File.ReadAllLines(Path.Combine(dir, "debug", "saveram.txt")));
            Assert.EndsWith("_STARTUP(@0x00000000) at main.c:6", Stop(output, "command Reset"));
        }
    }
}
