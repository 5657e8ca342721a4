/*
 * Runs a configured process to completion: Execute starts it, calls the base Execute, waits for
 * exit and returns the exit code, or int.MinValue after logging an exception.
 */
using System;
using Microsoft.Build.Utilities;

namespace Compiler
{
    public class SyncProcess : CProcess
    {
        public SyncProcess(ProcessInfo info)
        {
            this.Initialize(info);

        }

        public int Execute()
        {
            try
            {
                iProcess.Start();
                base.Execute();

                iProcess.WaitForExit();
                return iProcess.ExitCode;
            }
            catch (Exception e)
            {
                Compiler.Utils.LogException(e);
            }
            return int.MinValue;
        }

    }
}
