/*
 * Decides whether the code generator must run and, if so, runs it once over every unit. Each C
 * item maps through EVMERIA.Unit to a .bk input and an .asm output. A rerun happens when the
 * compiled.hrco record is older than any .bk or missing, or when any .asm is missing. The record
 * is removed before and after a failed run, so a broken run is always retried. GetHrcoParameter
 * builds the single command line that HRTool runs.
 */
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
    /// HR 8-bit code generator step, between EVMERIA and HASM: runs hrco.exe (llvm-lto.exe, the
    /// ESCC one, when the tool chain's type is ESCC) once over every compiled unit of the project,
    /// when a unit is newer than the record of the last run (Configuration.hrcoCompiledFile,
    /// &lt;o&gt;\compiled.hrco) or that record is missing.
    ///
    ///   hrco.exe /p&lt;proc&gt; [-ini"…"] [-bas] [-argu] [-sd] [-E"&lt;o&gt;\&lt;P&gt;.err"] [HrcoExtraOption]
    ///            -cf"&lt;o&gt;\compiled.hrco" "&lt;o&gt;\a.bk" "&lt;o&gt;\b.bk" …
    ///
    /// Output: &lt;o&gt;\&lt;n&gt;.asm for each unit, which HASM assembles, and compiled.hrco.
    /// </summary>
    public class HRCO : Task
    {
        public string HrcoError { get; set; }
        public string HrcoExtraOption { get; set; }
        public string BAS { get; set; }
        public string ARGU { get; set; }
        public string SD { get; set; }

        [Output]
        public int continueSwitch { get; private set; }

        public override bool Execute()
        {
            try
            {
                // Starts at 1; every failure path sets it to 0 before returning false, and the
                // value is published as a task output.
                continueSwitch = 1;
                if (Configuration.BuildSingleFile != null)
                    return true;
                Configuration.ReadOption("hrco");
                string[] units = Configuration.c_items.Select(i => EVMERIA.Unit(i, ".bk")).ToArray();
                string[] asms = Configuration.c_items.Select(i => EVMERIA.Unit(i, ".asm")).ToArray();
                // Example: a record written at 10:00 with a.bk rewritten at 10:05 is stale. A
                // deleted .asm also forces a rerun even when every .bk is older. With no C items,
                // only a missing record makes this true.
                bool stale = HRTool.Stale(Configuration.hrcoCompiledFile, units) || asms.Any(a => !File.Exists(a));
                if (!stale)
                {
                    LogFile.LogMessage("hrco: 没有新的编译单元");
                    return true;
                }
                // Removed before the run, so a run that fails or is cut off leaves no record and
                // the next build counts as stale.
                if (File.Exists(Configuration.hrcoCompiledFile))
                    File.Delete(Configuration.hrcoCompiledFile);

                string exe = Configuration.c_bin_path + "\\" +
                    (global::Configuration.CompileOption.HRType == "ESCC" ? Configuration.escoExeName : Configuration.hrcoExeName);
                List<Process> processes = new List<Process> { HRTool.Create(exe, GetHrcoParameter(units), Configuration.c_bin_path) };
                if (!HRTool.RunAll(processes, MessageController.MESSAGETYPE.HRCO, Log, "hrco"))
                {
                    // The tool may have written the record before failing; removing it keeps the
                    // next build from skipping the units.
                    if (File.Exists(Configuration.hrcoCompiledFile))
                        File.Delete(Configuration.hrcoCompiledFile);
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("hrco完成");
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

        /// <summary>
        /// Options come first, then -cf, then each unit quoted, each piece ending in a space. The
        /// error file takes the project's name because one run covers all units.
        /// </summary>
        string GetHrcoParameter(string[] units)
        {
            string p = "/p" + Configuration.processor + " ";
            p += HRTool.Ini(Configuration.c_ext_processor_path);
            if (HRTool.On(BAS, "BAS")) p += "-" + HRTool.Para("BAS", "bas") + " ";
            if (HRTool.On(ARGU, "ARGU")) p += "-" + HRTool.Para("ARGU", "argu") + " ";
            if (HRTool.On(SD, "SD")) p += "-" + HRTool.Para("SD", "sd") + " ";
            if (HRTool.On(HrcoError, "HrcoError"))
                p += "-" + HRTool.Para("HrcoError", "E") + "\"" + Configuration.OutputPath + "\\" + Configuration.ProjectName + ".err\" ";
            if (HrcoExtraOption != null && HrcoExtraOption.Trim() != "")
                p += HrcoExtraOption.Trim() + " ";
            p += "-cf\"" + Configuration.hrcoCompiledFile + "\" ";
            foreach (string u in units)
                p += "\"" + u + "\" ";
            return p;
        }
    }
}
