using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VSHost.Tests
{
    /// <summary>
    /// The IDE as a user starts it here: VSHost.exe from this folder (the IDE folder, with the
    /// packages, Configure\ and EVMERIA.targets beside it), under a HOME of its own whose registry
    /// (Mono's store) names the targets and an installed tool chain: Debian's arm-none-eabi tools
    /// and gdb-multiarch, under the names the IDE gives them (arm-none-eabi-*.exe). The tool chain
    /// maps the IDE's Windows paths in its arguments, as MONO_IOMAP does for the managed parts.
    /// </summary>
    public sealed class Ide : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vshost-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string Here = Path.GetDirectoryName(new Uri(typeof(Ide).Assembly.CodeBase).LocalPath);
        string Home { get { return Path.Combine(Root, "home"); } }
        internal string ToolChain { get { return Path.Combine(Root, "toolchain"); } }

        public Ide()
        {
            Directory.CreateDirectory(Path.Combine(ToolChain, "bin"));
            Directory.CreateDirectory(Path.Combine(ToolChain, "clang"));
            foreach (string t in new[] { "gcc", "g++", "objcopy", "objdump", "size", "ar", "strip" })
                Script(Path.Combine(ToolChain, "bin", "arm-none-eabi-" + t + ".exe"), "/usr/bin/arm-none-eabi-" + t);
            Script(Path.Combine(ToolChain, "bin", "arm-none-eabi-gdb.exe"), "gdb-multiarch");
            Script(Path.Combine(ToolChain, "clang", "llvm-size.exe"), "/usr/bin/arm-none-eabi-size");
            Registry(@"Software\IXBEREX\HRIDE4.0\1.0_Config\MSBuild\SafeImports", "EVMERIA", Path.Combine(Here, "EVMERIA.targets"));
            Registry(@"Software\IXBEREX\ToolChains", "current", "arm-none-eabi");
            Registry(@"Software\IXBEREX\ToolChains\arm-none-eabi", "path", ToolChain, "type", "GCC", "version", "12.2.1", "support", "HR32Bit;CPP;ES32Lib;CPPLib");
            // The HR 8-bit tool chain: the maker's tools, here the stand-ins of stubs/HRTools.
            string hr8 = Path.Combine(Root, "hr8"), stubs = FindUp(Path.Combine("stubs", "HRTools"));
            Directory.CreateDirectory(hr8);
            Process.Start("ln", "-s \"" + Path.Combine(stubs, "toolsasm") + "\" \"" + Path.Combine(hr8, "toolsasm") + "\"").WaitForExit();
            Process.Start("ln", "-s \"" + Path.Combine(stubs, "hrtool.sh") + "\" \"" + Path.Combine(hr8, "hrtool.sh") + "\"").WaitForExit();
            string bin = Path.Combine(hr8, "tools", "bin");
            Directory.CreateDirectory(bin);
            foreach (string f in Directory.GetFiles(Path.Combine(stubs, "tools", "bin")))
                Process.Start("ln", "-s \"" + f + "\" \"" + Path.Combine(bin, Path.GetFileName(f)) + "\"").WaitForExit();
            // The assembler's processor list and an instruction set, which 015 reads its keywords from;
            // the disassembler's template, which 012 reads (mask, opcode, name, operands, jump, variable,
            // call), for the words the stand-ins' hasm writes.
            File.WriteAllText(Path.Combine(bin, "processor.ini"), "[MCU8A]\r\nInstructionSet=\\mcu8a.ins\r\nHdasmInstSet=hdasm_mcu8a.ini\r\n");
            File.WriteAllText(Path.Combine(bin, "hdasm_mcu8a.ini"), "1111111111111111 0000000000000000 NOP 0 0 0 0\n1111111111111111 0000000000001000 RET 0 0 0 0\n");
            File.WriteAllText(Path.Combine(bin, "mcu8a.ins"), "[Set]\r\nInstructionCount=3\r\n[1]\r\nMn=MOVLW\r\n[2]\r\nMn=GOTO\r\n[3]\r\nMn=GOSUB\r\n");
            Registry(@"Software\IXBEREX\ToolChains\hr8", "path", hr8, "type", "HR", "version", "1.0", "support", "EVMERIA;EVMERIALib;HASM");
            // The programmer tool (ESBurner), here the stand-in of stubs/Burner, with no programmer connected.
            string burner = Path.Combine(Root, "burner");
            Directory.CreateDirectory(burner);
            File.Copy(Path.Combine(Here, "Burner.exe"), Path.Combine(burner, "Burner.exe"));
            Registry(@"Software\IXBEREX\ESBurner", "InstallPath", burner);
        }

        static string FindUp(string relative)
        {
            for (DirectoryInfo d = new DirectoryInfo(Here); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, relative)))
                    return Path.Combine(d.FullName, relative);
            throw new DirectoryNotFoundException(relative);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        /// <summary>A tool chain program: the Debian tool, with backslashes in its arguments made '/'.</summary>
        internal static void Script(string path, string tool)
        {
            File.WriteAllText(path, "#!/bin/bash\nargs=(); for a in \"$@\"; do args+=(\"${a//\\\\//}\"); done\nexec " + tool + " \"${args[@]}\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>Installs the J-Link software: HKCU\Software\SEGGER\J-Link InstallPath names the IDE folder's SEGGER/JLink.</summary>
        public void InstallJLink()
        {
            Registry(@"Software\SEGGER\J-Link", "InstallPath", Path.Combine(Here, "SEGGER", "JLink"));
        }

        /// <summary>Writes a key of Mono's registry store (HOME/.mono/registry) with string values (name, value, ...).</summary>
        internal void Registry(string key, params string[] values)
        {
            string dir = Path.Combine(new[] { Home, ".mono", "registry", "CurrentUser" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder("<values>\n");
            for (int i = 0; i + 1 < values.Length; i += 2)
                sb.AppendFormat("<value name=\"{0}\"\ntype=\"string\">{1}</value>\n", values[i], System.Security.SecurityElement.Escape(values[i + 1]));
            File.WriteAllText(Path.Combine(dir, "values.xml"), sb.Append("</values>\n").ToString());
        }

        /// <summary>The lines of the IDE's output that start with the prefix.</summary>
        public static string[] Lines(string output, string prefix)
        {
            return output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();
        }

        /// <summary>A folder under Root with the given files (relative name, text, ...).</summary>
        public string Folder(string name, params string[] files)
        {
            string dir = Path.Combine(Root, name);
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                string f = Path.Combine(dir, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, files[i + 1]);
            }
            return dir;
        }

        /// <summary>
        /// Starts the IDE, gives it the commands (then quit) on stdin, and returns what it printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            return Run(null, commands);
        }

        /// <summary>
        /// As Run, with the probe stand-in (stubs/ProbeSim: an HR10M, device type 0x501, which MCU8A lists, with an
        /// 8-bit HR chip) started for this run; the IDE lists it through COMM_TCP_DEVICES.
        /// </summary>
        public string RunOnProbe(params string[] commands)
        {
            return RunOnProbe("0x501", commands);
        }

        /// <summary>As RunOnProbe, with a probe of the given device type (0x701: the ES-Link ARM probe, with a Cortex-M chip);
        /// what the probe printed after its first line follows, as "[probe] ..." lines.</summary>
        public string RunOnProbe(string type, string[] commands)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(FindUp(Path.Combine("stubs", "ProbeSim", "bin", "Debug")), "ProbeSim.exe") + "\" --port 0 --type " + type)
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            };
            using (Process probe = Process.Start(psi))
            {
                try
                {
                    // Its first line: "listening on 127.0.0.1:<port>".
                    string line = probe.StandardOutput.ReadLine() ?? "";
                    if (!line.StartsWith("listening on ")) throw new InvalidOperationException("ProbeSim did not start: " + line);
                    string output = Run(line.Substring("listening on ".Length), commands);
                    probe.Kill();
                    probe.WaitForExit();
                    return output + string.Concat(probe.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Trim() != "").Select(l => "[probe] " + l.Trim() + "\n"));
                }
                finally
                {
                    if (!probe.HasExited) probe.Kill();
                }
            }
        }

        string Run(string devices, string[] commands)
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Here, "VSHost.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root,
            };
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Temporary files (011 unpacks chip packs into TEMP) go with the fixture's folder.
            psi.EnvironmentVariables["TEMP"] = Root;
            if (devices != null) psi.EnvironmentVariables["COMM_TCP_DEVICES"] = devices;
            var output = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null && !e.Data.StartsWith("Can't find custom attr")) lock (output) output.AppendLine("[stderr] " + e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                foreach (string c in commands) p.StandardInput.WriteLine(c);
                p.StandardInput.WriteLine("quit");
                p.StandardInput.Close();
                if (!p.WaitForExit(150000))
                {
                    p.Kill();
                    lock (output) throw new TimeoutException("the IDE did not end:\n" + output);
                }
                p.WaitForExit();
            }
            lock (output) return output.ToString();
        }
    }

    [CollectionDefinition("Ide")]
    public class IdeCollection : ICollectionFixture<Ide> { }
}
