using System;
using System.IO;
using WeldeLia;
using ArmTarget = iDebugger32.Tests.Target;

namespace iDebugEngine.Tests
{
    /// <summary>
    /// The engine on the 32-bit back end (006, DebuggerType 32, DebugTool "Emulator"): gdb-multiarch
    /// and qemu-system-arm running a small Cortex-M3 program built here with arm-none-eabi-gcc (the
    /// build and the emulator keys of tests/iDebugger32.Tests, whose Target.cs is linked here).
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

" + ArmTarget.Startup;

        // The program has no .ramfunc, so iDebugger32's linker script links it as the plain one would.
        static readonly Lazy<string> dir = new Lazy<string>(() => ArmTarget.Build("idebugengine", Program, ArmTarget.LinkerScript));

        /// <summary>The probe, chosen as 011's device page chooses it (GetDeviceInfos, then SetDeviceInfo).</summary>
        public Arm32Jobs()
        {
            DeviceInfo[] devices = null;
            Xunit.Assert.Equal(0, draleLia.iDebugEngine.Utils.Instance.GetDeviceInfos(NewMetadata(), ref devices));
            Xunit.Assert.Equal(0, draleLia.iDebugEngine.Utils.Instance.SetDeviceInfo(devices[0]));
        }

        protected override Metadata NewMetadata()
        {
            Metadata md = ArmTarget.EmulatorMetadata(dir.Value, null);
            md.SetMetadata("RomSize", 0x40000);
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

        /// <summary>GDB and QEMU that a failed test left behind (they name the test folder).</summary>
        public void Dispose()
        {
            if (dir.IsValueCreated)
                ArmTarget.KillLeftovers(dir.Value);
        }
    }
}
