/*
 * Runs GaldeRel.exe under mono in a fresh temporary folder, passing a memory-layout JSON and an
 * output path, then checks the text of the linker script written at that path and of the Default.h
 * header one folder above it. Each test builds its JSON from the shared Memories fragment plus its
 * own Sections and MemoryAllocations arrays. The constructor creates root/out before any run and
 * Dispose deletes the whole root, so every test starts with no script or header. Run quotes the
 * arguments, waits for the child and hands back its exit code for the tests to assert.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GaldeRel.Tests
{
    /// <summary>Starts GaldeRel.exe with a layout JSON and a Default.ld path, the way 008's GccGenH does.</summary>
    public class GaldeRelTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) gives each test-class instance its own
        /// folder, and xunit makes a new instance per test, so tests never read each other's
        /// output.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "galderel-" + Guid.NewGuid().ToString("N"));
        string Ld => Path.Combine(root, "out", "Default.ld");
        /// <summary>
        /// The header is expected in root, beside the out folder and not beside Default.ld.
        /// </summary>
        string H => Path.Combine(root, "Default.h");

        public GaldeRelTests() { Directory.CreateDirectory(Path.Combine(root, "out")); }
        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>
        /// Flash is 64 KiB at 0; RAM1 is 16 KiB at 0x20000000 and RAM2 is 4 KiB right after it
        /// (0x20000000 + 16384 = 0x20004000). Sizes are decimal strings, and the trailing comma
        /// lets a test append its arrays directly after this fragment.
        /// </summary>
        const string Memories =
            "\"FlashMemories\":[{\"flashName\":\"FLASH1\",\"flashAddr\":\"0x00000000\",\"flashSize\":\"65536\"}]," +
            "\"RamMemories\":[{\"ramName\":\"RAM1\",\"ramAddr\":\"0x20000000\",\"ramSize\":\"16384\"},{\"ramName\":\"RAM2\",\"ramAddr\":\"0x20004000\",\"ramSize\":\"4096\"}],";

        /// <summary>
        /// Builds one command line: each argument is wrapped in quotes, and any backslashes just
        /// before a double quote are doubled before that quote gets its own backslash, so the
        /// child's argument parser restores the text. Example: {"a":1} is passed as "{\"a\":1}". It
        /// returns the exit code only after the process has ended.
        /// </summary>
        int Run(params string[] args)
        {
            // 008's quoting: every double quote gets a backslash, and each argument is quoted.
            string line = string.Join(" ", Array.ConvertAll(args, a => "\"" + Regex.Replace(a, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"") + "\""));
            // GaldeRel.exe is looked for beside the test assembly, and its path is quoted so
            // spaces in the build folder survive.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GaldeRel.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + line) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained in the background and discarded while standard output
                // is read to the end, so neither pipe can fill and block the child before it
                // exits.
                p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                // WaitForExit returns false after 30 s, which fails the test instead of hanging;
                // ExitCode is read only after a real exit.
                Assert.True(p.WaitForExit(30000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void WritesScriptAndHeaderForSections()
        {
            // fastcode in RAM1 receives all of isr.c plus the function loop of main.c, and
            // slowdata in RAM2 receives the variable table of main.c; the assertions below show
            // each AllocationType value becoming a whole-file, .text.<name> or .data.<name> input
            // section.
            string json = "{" + Memories +
                "\"Sections\":[{\"Name\":\"fastcode\",\"Memory\":\"RAM1\"},{\"Name\":\"slowdata\",\"Memory\":\"RAM2\"}]," +
                "\"MemoryAllocations\":[{\"AllocationType\":\"文件\",\"FileName\":\"isr.c\",\"RuntimeClass\":\"fastcode\"}," +
                "{\"AllocationType\":\"函数\",\"FileName\":\"main.c\",\"ContentName\":\"loop\",\"RuntimeClass\":\"fastcode\"}," +
                "{\"AllocationType\":\"变量\",\"FileName\":\"main.c\",\"ContentName\":\"table\",\"RuntimeClass\":\"slowdata\"}]}";
            Assert.Equal(0, Run(json, Ld));
            string ld = File.ReadAllText(Ld);
            // The stack end is the first RAM's origin plus the sum of all RAM sizes: 16384 + 4096
            // = 20480.
            Assert.Contains("__stack_end__ = 0x20000000  +  20480;", ld);
            Assert.Contains("FLASH1  (rx) :  ORIGIN = 0x00000000 , LENGTH = 65536", ld);
            // RAM regions get (wx) and flash regions (rx); the spacing is matched literally, so
            // changing whitespace in the generator breaks these assertions.
            Assert.Contains("RAM2  (wx) :   ORIGIN = 0x20004000 , LENGTH = 4096", ld);
            // Every file named by an allocation is left out of the default .text, so its code
            // lands only in the custom section.
            Assert.Contains("*(EXCLUDE_FILE( *isr.o *main.o).text*)", ld);
            Assert.Contains(".fastcode : AT (_my_rom_end)", ld);
            Assert.Contains("*isr.o(.text*);", ld);
            Assert.Contains("*main.o(.text.loop);", ld);
            // Load addresses chain: each custom section's ROM image starts after the sizes of all
            // the sections before it, and .data follows the last one.
            Assert.Contains(".slowdata : AT (_my_rom_end + _my_fastcode_size)", ld);
            Assert.Contains("*main.o(.data.table);", ld);
            Assert.Contains(" .data : AT (_my_rom_end + _my_fastcode_size + _my_slowdata_size)", ld);
            Assert.Contains(" .stack : AT (_ram_current)", ld);
            string h = File.ReadAllText(H);
            Assert.Contains("extern unsigned long _my_slowdata_size;", h);
            // The header copies the first section from _my_rom_end, then advances _my_rom_address
            // by each copied size, matching the AT chain in the script.
            Assert.Contains("memcpy(&_my_fastcode_start,&_my_rom_end, &_my_fastcode_size);", h);
            Assert.Contains("_my_rom_address = (unsigned int)&_my_rom_end + (unsigned int)&_my_fastcode_size;", h);
            Assert.Contains("memcpy(&_my_slowdata_start,_my_rom_address, &_my_slowdata_size);", h);
        }

        [Fact]
        public void NoCustomSectionsStillWritesRamSectionsAndHeader()
        {
            // With empty arrays, .data loads straight at _my_rom_end, no EXCLUDE_FILE line
            // appears, and RamMemcpy is written with no copies inside.
            string json = "{" + Memories + "\"Sections\":[],\"MemoryAllocations\":[]}";
            Assert.Equal(0, Run(json, Ld));
            string ld = File.ReadAllText(Ld);
            Assert.Contains(" .data : AT (_my_rom_end)", ld);
            Assert.Contains(" .bss : AT (_edata)", ld);
            Assert.Contains(" .heap : AT (_ram_current)", ld);
            Assert.Contains(" .stack : AT (_ram_current)", ld);
            Assert.DoesNotContain("*(EXCLUDE_FILE( ", ld);
            string h = File.ReadAllText(H);
            Assert.Contains("void RamMemcpy (void) {", h);
            Assert.DoesNotContain("memcpy(", h);
        }

        [Fact]
        public void RamSizesAndArguments()
        {
            // "0x0" counts as 0; any other hex size ends the program with exit code 1.
            string zero = "{" + Memories.Replace("\"4096\"", "\"0x0\"") + "\"Sections\":[],\"MemoryAllocations\":[]}";
            // With RAM2's size as "0x0", the RAM total is just RAM1's 16384.
            Assert.Equal(0, Run(zero, Ld));
            Assert.Contains("__stack_end__ = 0x20000000  +  16384;", File.ReadAllText(Ld));
            // The script is deleted so the next File.Exists check sees only what the failing run
            // wrote.
            File.Delete(Ld);
            // A non-zero hex size such as "0x1000" is expected to give exit code 1 and to leave no
            // script behind.
            Assert.Equal(1, Run(zero.Replace("\"0x0\"", "\"0x1000\""), Ld));
            Assert.False(File.Exists(Ld));
            // With fewer than two arguments nothing is written.
            Assert.Equal(0, Run(zero));
            Assert.False(File.Exists(Ld));
        }
    }
}
