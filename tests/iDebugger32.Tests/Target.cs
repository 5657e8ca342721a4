using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using draleLia.iDebugger32;
using WeldeLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iDebugger32.Tests
{
    /// <summary>
    /// A tiny Cortex-M3 program built with arm-none-eabi-gcc for QEMU's lm3s6965evb (flash at 0,
    /// SRAM at 0x20000000), and a wrapper that starts qemu-system-arm on that machine, because the
    /// emulator line 006 writes names no machine. Built once per run in a fresh folder.
    /// tests/iDebugEngine.Tests builds its own program with Build and runs it the same way.
    /// </summary>
    public static class Target
    {
        public const string Source = @"volatile int g_counter = 0;
int g_array[4] = {1, 2, 3, 4};
static int s_static = 7;
struct point { int x; int y; } g_point = {10, 20};

int add(int a, int b)
{
    int sum = a + b; /* L_ADD_BODY */
    return sum; /* L_ADD_RETURN */
}

__attribute__((section("".ramfunc""), noinline))
int twice(int v)
{
    return v * 2; /* L_TWICE */
}

int main(void)
{
    int local = 5; /* L_MAIN_FIRST */
    while (1)
    {
        local = add(local, 1); /* L_CALL_ADD */
        g_counter++; /* L_COUNTER */
        s_static += twice(local); /* L_CALL_TWICE */
    }
}

" + Startup;

        /// <summary>
        /// The end of every program here: the reset handler that calls main, and the vector table.
        /// </summary>
        public const string Startup = @"extern unsigned long _estack;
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

        // .ramfunc and .data are linked and loaded in RAM, so QEMU's ELF loader puts them there.
        public const string LinkerScript = @"MEMORY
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
  .data : { *(.data*) *(.ramfunc*) } > RAM
  .bss : { *(.bss*) *(COMMON) } > RAM
}
";

        static readonly Lazy<string> dir = new Lazy<string>(() => Build("idebugger32", Source, LinkerScript));

        public static string Dir { get { return dir.Value; } }
        public static string Elf { get { return Path.Combine(Dir, "test.elf"); } }
        public static string SourceFile { get { return Path.Combine(Dir, "main.c"); } }
        public static string Emulator { get { return Path.Combine(Dir, "qemu-cortex-m"); } }
        public const string Gdb = "/usr/bin/gdb-multiarch";

        /// <summary>
        /// The 1-based line holding the marker comment.
        /// </summary>
        public static int LineOf(string marker)
        {
            string[] lines = Source.Split('\n');
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].Contains("/* " + marker + " */"))
                    return i + 1;
            throw new ArgumentException(marker);
        }

        /// <summary>
        /// Builds a program (main.c) into test.elf and writes the QEMU wrapper, in a fresh folder
        /// named after <paramref name="name"/>, which goes (with the processes that name it) when
        /// the test domain unloads.
        /// </summary>
        public static string Build(string name, string source, string linkerScript)
        {
            string d = Path.Combine(Path.GetTempPath(), name + "-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "main.c"), source);
            File.WriteAllText(Path.Combine(d, "link.ld"), linkerScript);
            Run("arm-none-eabi-gcc", "-mcpu=cortex-m3 -mthumb -g -O0 -nostdlib -nostartfiles -T \"" + Path.Combine(d, "link.ld") +
                "\" \"" + Path.Combine(d, "main.c") + "\" -o \"" + Path.Combine(d, "test.elf") + "\"", d);
            string wrapper = Path.Combine(d, "qemu-cortex-m");
            File.WriteAllText(wrapper, "#!/bin/sh\nexec qemu-system-arm -M lm3s6965evb \"$@\"\n");
            Run("chmod", "+x \"" + wrapper + "\"", d);
            // The server folder: DeviceController writes its GDB logs beside GDBServerPath.
            Directory.CreateDirectory(Path.Combine(d, "server"));
            AppDomain.CurrentDomain.DomainUnload += (o, e) =>
            {
                KillLeftovers(d);
                try { Directory.Delete(d, true); } catch (Exception) { }
            };
            return d;
        }

        static void Run(string file, string args, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = dir;
            using (Process p = Process.Start(info))
            {
                string err = p.StandardError.ReadToEnd();
                p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(60000) || p.ExitCode != 0)
                    throw new InvalidOperationException(file + " failed: " + err);
            }
        }

        /// <summary>
        /// The session keys 011 passes for the Emulator tool, QEMU style.
        /// </summary>
        public static Metadata EmulatorMetadata(OnMemoryCallback memory)
        {
            return EmulatorMetadata(Dir, memory);
        }

        /// <summary>
        /// The same keys for a program that Build put in <paramref name="folder"/>.
        /// </summary>
        public static Metadata EmulatorMetadata(string folder, OnMemoryCallback memory)
        {
            Metadata md = new Metadata();
            md.SetMetadata("DebuggerType", 32);
            md.SetMetadata("DebugTool", "Emulator");
            md.SetMetadata("EmulatorPath", Path.Combine(folder, "qemu-cortex-m"));
            md.SetMetadata("isQEMU", true);
            md.SetMetadata("ElfFile", Path.Combine(folder, "test.elf"));
            md.SetMetadata("GDBPath", Gdb);
            md.SetMetadata("GDBServerPath", Path.Combine(folder, "server", "Emulator.exe"));
            md.SetMetadata("MemoryCallback", memory ?? new OnMemoryCallback(() => { }));
            md.SetMetadata("MaxPoint", 5);
            md.SetMetadata("Processor", "Cortex-M3");
            md.SetMetadata("SourceFolder", folder);
            return md;
        }

        /// <summary>
        /// Kills what is left of the processes this run started (GDB and QEMU name the test
        /// folder on their command lines).
        /// </summary>
        public static void KillLeftovers()
        {
            if (dir.IsValueCreated)
                KillLeftovers(Dir);
        }

        /// <summary>
        /// Kills the GDB and QEMU processes that name <paramref name="folder"/>.
        /// </summary>
        public static void KillLeftovers(string folder)
        {
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid) || pid == Process.GetCurrentProcess().Id)
                    continue;
                try
                {
                    string cmd = File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' ');
                    if (cmd.Contains(folder) && (cmd.Contains("qemu") || cmd.Contains("gdb")))
                        Process.GetProcessById(pid).Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// One debug session driven as 004 drives it: IDeviceProcess to list, open and initialize,
    /// IDebugProcess to start (DebugInitialize) and run. Stops arrive through the callback.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly DebugProcessControl Control = new DebugProcessControl();
        public IDebugProcess Debug { get { return Control; } }
        public IDeviceProcess Device { get { return Control; } }
        public readonly BlockingCollection<int[]> Stops = new BlockingCollection<int[]>();
        public int MemoryCallbacks;
        public readonly Metadata Metadata;

        public Session()
        {
            Metadata = Target.EmulatorMetadata(() => System.Threading.Interlocked.Increment(ref MemoryCallbacks));
        }

        public DeviceInfo[] ListProbes()
        {
            DeviceInfo[] devices;
            Assert.Equal(0, Device.GetDeviceInfo(Metadata, out devices));
            return devices;
        }

        /// <summary>
        /// List, open, Initialize(metadata), Initialize(metadata, callback); breakpoints set
        /// before Start wait in the pool until Reset.
        /// </summary>
        public void Open()
        {
            DeviceInfo[] devices = ListProbes();
            Assert.Equal(0, Device.Open(devices[0]));
            Assert.Equal(0, Device.Initialize(Metadata));
            Assert.Equal(0, Debug.Initialize(Metadata, OnDebug));
        }

        /// <summary>
        /// Reset: connect, reset and stop after one instruction.
        /// </summary>
        public void Start()
        {
            Assert.Equal(0, Debug.Reset());
            WaitStop();
        }

        void OnDebug(int msg, int[] parms)
        {
            if (msg == iConstants.RunStoppedCall)
                Stops.Add(parms);
        }

        public int[] WaitStop(int ms = 15000)
        {
            int[] parms;
            Assert.True(Stops.TryTake(out parms, ms), "no stop within " + ms + " ms");
            return parms;
        }

        public void AssertNoStop(int ms)
        {
            int[] parms;
            Assert.False(Stops.TryTake(out parms, ms), "unexpected stop");
        }

        public int Pc()
        {
            byte[] pc;
            Assert.Equal(0, Debug.ReadRegisters(15, out pc));
            return BitConverter.ToInt32(pc, 0);
        }

        public LineInfo Here()
        {
            LineInfo line;
            Assert.Equal(0, Debug.GetLineInfo(Pc(), out line));
            return line;
        }

        public FrameInfo[] Stack()
        {
            FrameInfo[] frames;
            Assert.Equal(0, Debug.GetStackInfo(out frames));
            return frames;
        }

        public void Dispose()
        {
            try
            {
                Bounded.Run(() => Debug.Terminate(), 30);
            }
            finally
            {
                Target.KillLeftovers();
            }
        }
    }

    /// <summary>
    /// Runs a test body on its own thread for a bounded time; past it, GDB and QEMU are killed and
    /// the test fails (the stuck thread is a background one).
    /// </summary>
    public static class Bounded
    {
        public static void Run(Action body, int seconds = 120)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            thread.IsBackground = true;
            thread.Start();
            if (!thread.Join(seconds * 1000))
            {
                Target.KillLeftovers();
                throw new TimeoutException("the test did not end within " + seconds + " s");
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
