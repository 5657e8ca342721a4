/*
 * Holds the process-runner contract (IProcess and its two callback delegates) and Util, whose
 * static helpers flip the shared compiling flag around a build and derive a RISC-V ABI name from a
 * processor string.
 */
using System;
using System.Linq;

namespace Compiler
{
    #region 指令执行线程
    public delegate void MessagePrint(CProcess cp);
    public delegate void MessageProc(object stateInfo);
    public interface IProcess
    {
        int Initialize(ProcessInfo info);
        int ReadStandardOutput(out string[] output);
        int ReadStandardError(out string[] error);
        int Execute();
        int ExePre();
        int ExePost();
        bool IsExited();
    }
    #endregion
    class Util
    {
        internal static void StartCompiling()
        {
            global::Configuration.CompileOption.Compiling = true;
        }

        internal static void EndCompiling()
        {
            // Clearing the single-file target here makes the next build a full one.
            Configuration.BuildSingleFile = null;//路径/dir/single.c
            global::Configuration.CompileOption.Compiling = false;
        }

        /// <summary>
        /// Checks are substring tests on the upper-cased name: "rv32imafd" gives "ilp32" plus "d" =
        /// "ilp32d". With no "32" the base is "lp64", and "D" takes precedence over "F".
        /// </summary>
        public static string GetRV32mabi(string processor)
        {
            string proc = processor.ToUpper();
            string mabi = "";
            if (proc.Contains("32"))
            {
                mabi = "ilp32";
            }
            else
            {
                mabi = "lp64";
            }
            if (proc.Contains("E"))
            {
                mabi += "e";
            }
            if (proc.Contains("D"))
            {
                mabi += "d";
            }
            else if (proc.Contains("F"))
            {
                mabi += "f";
            }
            return mabi;
        }
    }
}
