using System;
using System.Diagnostics;
using System.IO;
using WeldeLia;

namespace iDebugEngine.Tests
{
    /// <summary>
    /// The engine on the 32-bit back end (006, DebuggerType 32, DebugTool "Emulator"): gdb-multiarch
    /// and qemu-system-arm running a small Cortex-M3 program built here with arm-none-eabi-gcc (the
    /// approach of tests/iDebugger32.Tests).
    /// </summary>
    public class Arm32Jobs : EngineJobs, IDisposable
    {
        const string Program = @"volatile int g_value = 5;
int g_total = 0;

int add(int a, int b)
{
    return a + b;
}

int main(void)
{
    int i = 0; /* L_FIRST */
    while (1)
    {
        g_total = add(g_total, i); /* L_LOOP */
        i++; /* L_LATER */
    }
}

extern unsigned long _estack;
void Reset_Handler(void)
{
    main();
}
void Default_Handler(void)
{
    while (1) { }
}
__attribute__((section("".isr_vector""), used))
void (* const vectors[16])(void) = {
    (void (*)(void))&_estack, Reset_Handler, Default_Handler, Default_Handler,
    Default_Handler, Default_Handler, Default_Handler, 0, 0, 0, 0,
    Default_Handler, Default_Handler, 0, Default_Handler, Default_Handler,
};
";

        const string LinkerScript = @"MEMORY
{
  FLASH (rx) : ORIGIN = 0x00000000, LENGTH = 256K
  RAM (rwx)  : ORIGIN = 0x20000000, LENGTH = 64K
}
_estack = ORIGIN(RAM) + LENGTH(RAM);
ENTRY(Reset_Handler)
SECTIONS
{
  .isr_vector : { KEEP(*(.isr_vector)) } > FLASH
  .text : { *(.text*) *(.rodata*) } > FLASH
  .data : { *(.data*) } > RAM
  .bss : { *(.bss*) *(COMMON) } > RAM
}
";

        static readonly Lazy<string> dir = new Lazy<string>(Build);

        /// <summary>The probe, chosen as 011's device page chooses it (GetDeviceInfos, then SetDeviceInfo).</summary>
        public Arm32Jobs()
        {
            DeviceInfo[] devices = null;
            Xunit.Assert.Equal(0, draleLia.iDebugEngine.Utils.Instance.GetDeviceInfos(NewMetadata(), ref devices));
            Xunit.Assert.Equal(0, draleLia.iDebugEngine.Utils.Instance.SetDeviceInfo(devices[0]));
        }

        protected override Metadata NewMetadata()
        {
            string d = dir.Value;
            Metadata md = new Metadata();
            md.SetMetadata("DebuggerType", 32);
            md.SetMetadata("RomSize", 0x40000);
            md.SetMetadata("DebugTool", "Emulator");
            md.SetMetadata("EmulatorPath", Path.Combine(d, "qemu-cortex-m"));
            md.SetMetadata("isQEMU", true);
            md.SetMetadata("ElfFile", Path.Combine(d, "test.elf"));
            md.SetMetadata("GDBPath", "/usr/bin/gdb-multiarch");
            md.SetMetadata("GDBServerPath", Path.Combine(d, "server", "Emulator.exe"));
            md.SetMetadata("MemoryCallback", new OnMemoryCallback(() => { }));
            md.SetMetadata("MaxPoint", 5);
            md.SetMetadata("Processor", "Cortex-M3");
            md.SetMetadata("SourceFolder", d);
            return md;
        }

        protected override string Source { get { return Path.Combine(dir.Value, "main.c"); } }
        protected override string Function { get { return "main"; } }
        protected override int FirstLine { get { return LineOf("L_FIRST"); } }
        protected override int LaterLine { get { return LineOf("L_LATER"); } }
        protected override string Variable { get { return "g_value"; } }
        protected override string VariableValue { get { return "5"; } }
        protected override uint Ram { get { return 0x20000100; } }
        protected override int Register { get { return 1; } }

        static int LineOf(string marker)
        {
            string[] lines = Program.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Contains("/* " + marker + " */"))
                    return i + 1;
            throw new ArgumentException(marker);
        }

        static string Build()
        {
            string d = Path.Combine(Path.GetTempPath(), "idebugengine-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Path.Combine(d, "server"));
            File.WriteAllText(Path.Combine(d, "main.c"), Program);
            File.WriteAllText(Path.Combine(d, "link.ld"), LinkerScript);
            Run("arm-none-eabi-gcc", "-mcpu=cortex-m3 -mthumb -g -O0 -nostdlib -nostartfiles -T link.ld main.c -o test.elf", d);
            // 006 writes a QEMU-style emulator line without a machine; the wrapper names one.
            File.WriteAllText(Path.Combine(d, "qemu-cortex-m"), "#!/bin/sh\nexec qemu-system-arm -M lm3s6965evb \"$@\"\n");
            Run("chmod", "+x qemu-cortex-m", d);
            return d;
        }

        static void Run(string file, string args, string d)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.WorkingDirectory = d;
            using (Process p = System.Diagnostics.Process.Start(info))
            {
                string err = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(60000) || p.ExitCode != 0)
                    throw new InvalidOperationException(file + " failed: " + err);
            }
        }

        /// <summary>GDB and QEMU that a failed test left behind (they name the test folder).</summary>
        public void Dispose()
        {
            if (!dir.IsValueCreated)
                return;
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid) || pid == System.Diagnostics.Process.GetCurrentProcess().Id)
                    continue;
                try
                {
                    string cmd = File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' ');
                    if (cmd.Contains(dir.Value) && (cmd.Contains("qemu") || cmd.Contains("gdb")))
                        System.Diagnostics.Process.GetProcessById(pid).Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
