using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Compiler
{
    /// <summary>
    /// HR 8-bit assembler step, before HLINK: runs hasm.exe (esasm.exe when the tool chain's type
    /// is ESCC) on each stale .asm, all at once, each watched by a MessageController:
    /// for an EVMERIA project the &lt;o&gt;\&lt;n&gt;.asm that HRCO wrote for each C file plus the project's
    /// own .asm files, with the tools in c_bin_path; for a HASM project its .asm files, with the
    /// tools in asm_bin_path.
    ///
    ///   hasm.exe /p&lt;proc&gt; [-ini"…"] -sf"&lt;x.asm&gt;" -si"&lt;asm include&gt;" [-i"&lt;HasmInclude dir&gt;"]…
    ///            [-obj] [-ef"&lt;o&gt;\&lt;n&gt;.err"] [-lst"&lt;o&gt;\&lt;n&gt;.lst"] [-map] [-cs] [-mp] [-wl&lt;0|1|2&gt;]
    ///            [-r&lt;hex|dec|oct&gt;] [HasmExtraOption] -df"&lt;o&gt;\&lt;n&gt;.obj"
    ///
    /// Each file gives &lt;o&gt;\&lt;n&gt;.obj for HLINK. A HASM project of one .asm file is assembled
    /// absolute instead (no -obj, -df"&lt;o&gt;\&lt;n&gt;.hex"): hasm writes &lt;n&gt;.hex and &lt;n&gt;.cof, which
    /// HLINK renames to the project's. Libraries (.hrlib items) go to HLINK through
    /// Configuration.hlink_depends.
    /// </summary>
    public class HASM : Task
    {
        public string HasmInclude { get; set; }
        public string HasmError { get; set; }
        public string HasmList { get; set; }
        public string HasmMap { get; set; }
        public string OBJ { get; set; }
        public string CS { get; set; }
        public string MP { get; set; }
        public string OutputMessageType { get; set; }
        public string RadixFormat { get; set; }
        public string HasmExtraOption { get; set; }

        [Output]
        public int continueSwitch { get; private set; }

        public override bool Execute()
        {
            try
            {
                continueSwitch = 1;
                // A single-file build ends with the compiled unit: HRCO, which writes the units' .asm, skips it.
                if (Configuration.BuildSingleFile != null)
                    return true;
                Configuration.ReadOption("hasm");
                bool evmeria = Configuration.ProjectType == "EVMERIA" || Configuration.ProjectType == "EVMERIALib";
                if (!evmeria && Configuration.asm_items.Length == 0)
                {
                    if (Configuration.ErrorCount < 50)
                    {
                        Configuration.ErrorCount++;
                        Log.LogError(string.Empty, string.Empty, string.Empty, Configuration.targetFile, 1, 1, 0, 0, Message.ATLEASTONEASM);
                    }
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                string bin = evmeria ? Configuration.c_bin_path : Configuration.asm_bin_path;
                string exe = bin + "\\" + (global::Configuration.CompileOption.HRType == "ESCC" ? Configuration.esasmExeName : Configuration.hasmExeName);
                bool absolute = !evmeria && Configuration.asm_items.Length == 1 && Configuration.obj_items.Length == 0;

                List<string> sources = new List<string>();
                if (evmeria)
                    sources.AddRange(Configuration.c_items.Select(i => EVMERIA.Unit(i, ".asm")));
                sources.AddRange(Configuration.asm_items.Select(i => i.GetMetadata("FullPath")));

                List<Process> processes = new List<Process>();
                foreach (string src in sources)
                {
                    string output = Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(src) + (absolute ? ".hex" : ".obj");
                    if (!HRTool.Stale(output, src) && !(absolute && !File.Exists(Configuration.targetFile)))
                        continue;
                    processes.Add(HRTool.Create(exe, GetHasmParameter(src, output, absolute), bin));
                }

                // Libraries given as project items reach the linker here.
                Configuration.hlink_depends = "";
                foreach (ITaskItem lib in Configuration.lib_items)
                    if (Path.GetExtension(lib.GetMetadata("FullPath")).ToLower() == ".hrlib")
                        Configuration.hlink_depends += "\"" + lib.GetMetadata("FullPath") + "\" ";

                if (processes.Count == 0)
                {
                    LogFile.LogMessage("hasm: 没有需要汇编的文件");
                    return true;
                }
                if (!HRTool.RunAll(processes, MessageController.MESSAGETYPE.HASM, Log, "hasm"))
                {
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("hasm完成");
                return true;
            }
            catch (Exception e)
            {
                LogFile.LogException(e);
                Log.LogErrorFromException(e);
                continueSwitch = 0;
                Util.EndCompiling();
                return false;
            }
        }

        string GetHasmParameter(string src, string output, bool absolute)
        {
            bool evmeria = Configuration.ProjectType == "EVMERIA" || Configuration.ProjectType == "EVMERIALib";
            string name = Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(src);
            string p = "/p" + Configuration.processor + " ";
            p += HRTool.Ini(evmeria ? Configuration.c_ext_processor_path : Configuration.asm_ext_processor_path);
            p += "-sf\"" + src + "\" ";
            p += "-si\"" + (evmeria ? Configuration.hasm_sysinclude : Configuration.asm_include_path) + "\" ";
            if (HasmInclude != null)
            {
                foreach (string s in HasmInclude.Split(','))
                {
                    if (s.Trim() == "") continue;
                    string dir = s.Trim();
                    if (!dir.Contains(":") && !Path.IsPathRooted(dir))
                        dir = Path.GetDirectoryName(Configuration.project_path) + "\\" + dir;
                    p += "-" + HRTool.Para("HasmInclude", "i") + "\"" + dir.TrimEnd('\\') + "\" ";
                }
            }
            if (!absolute)
                p += "-" + HRTool.Para("OBJ", "obj") + " ";
            if (HRTool.On(HasmError, "HasmError"))
                p += "-" + HRTool.Para("HasmError", "ef") + "\"" + name + ".err\" ";
            if (HRTool.On(HasmList, "HasmList"))
                p += "-" + HRTool.Para("HasmList", "lst") + "\"" + name + ".lst\" ";
            if (HRTool.On(HasmMap, "HasmMap")) p += "-" + HRTool.Para("HasmMap", "map") + " ";
            if (HRTool.On(CS, "CS")) p += "-" + HRTool.Para("CS", "cs") + " ";
            if (HRTool.On(MP, "MP")) p += "-" + HRTool.Para("MP", "mp") + " ";
            if (OutputMessageType == "All messages") p += "-wl0 ";
            else if (OutputMessageType == "Errors and warnings") p += "-wl1 ";
            else if (OutputMessageType == "Errors only") p += "-wl2 ";
            if (RadixFormat == "hex" || RadixFormat == "dec" || RadixFormat == "oct") p += "-r" + RadixFormat + " ";
            if (HasmExtraOption != null && HasmExtraOption.Trim() != "")
                p += HasmExtraOption.Trim() + " ";
            p += "-df\"" + output + "\" ";
            return p;
        }
    }
}
