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
    /// HR 8-bit C compiler step, between HicpParallel and HRCO: runs evmeria.exe (clang.exe, the
    /// ESCC compiler, when the tool chain's type is ESCC) once per C file that HicpParallel
    /// preprocessed (Configuration.hicp_items), all at once, each watched by a MessageController.
    ///
    ///   evmeria.exe /p&lt;proc&gt; [-ini"&lt;c_bin&gt;\processors\&lt;proc&gt;.ini"] -sf"&lt;o&gt;\&lt;n&gt;.I"
    ///               -df"&lt;o&gt;\&lt;n&gt;.bk" -sy"&lt;o&gt;\&lt;n&gt;.symt" -O&lt;l&gt; [-lfunc] [-lptr] [-usptr] [-fdd] [-fa] [-hs]
    ///               [-E"&lt;o&gt;\&lt;n&gt;.err"] [EvmeriaExtraOption]
    ///
    /// With integrated preprocessing (preprocess.dll, Configuration.preprocessIsolated false) the
    /// source itself is given with HicpParallel's preprocessing parameters (preParameters) in place
    /// of the .I file. Output: the compiled unit &lt;n&gt;.bk, which HRCO turns into &lt;n&gt;.asm, and the
    /// symbol table &lt;n&gt;.symt, which HicpParallel checks.
    /// </summary>
    public class EVMERIA : Task
    {
        public string EvmeriaError { get; set; }
        public string EvmeriaOptimizationSelect { get; set; }
        public string EvmeriaExtraOption { get; set; }
        public string LFUNC { get; set; }
        public string LPTR { get; set; }
        public string USPTR { get; set; }
        public string FDD { get; set; }
        public string FA { get; set; }
        public string HS { get; set; }

        [Output]
        public int continueSwitch { get; private set; }

        public override bool Execute()
        {
            try
            {
                continueSwitch = 1;
                Configuration.ReadOption("evmeria");
                string exe = Configuration.c_bin_path + "\\" +
                    (global::Configuration.CompileOption.HRType == "ESCC" ? Configuration.esccExeName : Configuration.evmeriaExeName);

                ITaskItem[] items = Configuration.hicp_items ?? new ITaskItem[0];
                // A unit whose .bk is missing is compiled even if hicp found it up to date.
                items = items.Concat(Configuration.c_items.Where(i => !File.Exists(Unit(i, ".bk")) && !items.Contains(i))).ToArray();
                List<Process> processes = new List<Process>();
                foreach (ITaskItem item in items)
                    processes.Add(HRTool.Create(exe, GetEvmeriaParameter(item), Configuration.c_bin_path));
                if (processes.Count == 0)
                {
                    LogFile.LogMessage("evmeria: 没有需要编译的文件");
                    return true;
                }
                if (!HRTool.RunAll(processes, MessageController.MESSAGETYPE.EVMERIA, Log, "evmeria"))
                {
                    // A failed unit leaves no .bk or .symt behind, so the next build compiles it again.
                    foreach (ITaskItem item in items)
                        if (File.Exists(Unit(item, ".symt"))) File.Delete(Unit(item, ".symt"));
                    continueSwitch = 0;
                    Util.EndCompiling();
                    return false;
                }
                LogFile.LogMessage("evmeria完成");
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

        internal static string Unit(ITaskItem item, string ext)
        {
            return Configuration.OutputPath + "\\" + Path.GetFileNameWithoutExtension(item.GetMetadata("FullPath")) + ext;
        }

        string GetEvmeriaParameter(ITaskItem item)
        {
            string p = "/p" + Configuration.processor + " ";
            p += HRTool.Ini(Configuration.c_ext_processor_path);
            if (Configuration.preprocessIsolated)
                p += "-sf\"" + Unit(item, ".I") + "\" ";
            else
                p += "-sf\"" + item.GetMetadata("FullPath") + "\" " + Configuration.preParameters + " ";
            p += "-df\"" + Unit(item, ".bk") + "\" ";
            p += "-sy\"" + Unit(item, ".symt") + "\" ";

            string level = EvmeriaOptimizationSelect == null || EvmeriaOptimizationSelect.Trim() == "" ? "O0" : EvmeriaOptimizationSelect.Trim();
            p += "-" + level + " ";
            if (HRTool.On(LFUNC, "LFUNC")) p += "-" + HRTool.Para("LFUNC", "lfunc") + " ";
            if (HRTool.On(LPTR, "LPTR")) p += "-" + HRTool.Para("LPTR", "lptr") + " ";
            if (HRTool.On(USPTR, "USPTR")) p += "-" + HRTool.Para("USPTR", "usptr") + " ";
            if (HRTool.On(FDD, "FDD")) p += "-" + HRTool.Para("FDD", "fdd") + " ";
            if (HRTool.On(FA, "FA")) p += "-" + HRTool.Para("FA", "fa") + " ";
            if (HRTool.On(HS, "HS")) p += "-" + HRTool.Para("HS", "hs") + " ";
            if (HRTool.On(EvmeriaError, "EvmeriaError"))
                p += "-" + HRTool.Para("EvmeriaError", "E") + "\"" + Unit(item, ".err") + "\" ";
            if (EvmeriaExtraOption != null && EvmeriaExtraOption.Trim() != "")
                p += EvmeriaExtraOption.Trim() + " ";
            return p;
        }
    }
}
