/*
 * Runs a configured child process to completion and returns its exit code, logging any exception
 * and returning int.MinValue instead.
 */
using System;
using System.Timers;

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
            int num;
            try
            {
                // The process is started before base.Execute runs, and only then does this call
                // block until the process exits.
                this.iProcess.Start();
                base.Execute();
                this.iProcess.WaitForExit();
                num = this.iProcess.ExitCode;
            }
            catch (Exception exception)
            {
                Utils.LogException(exception);
                // int.MinValue marks failure to start or run, apart from the process's own exit
                // codes.
                num = int.MinValue;
            }
            return num;
        }
    }
}
