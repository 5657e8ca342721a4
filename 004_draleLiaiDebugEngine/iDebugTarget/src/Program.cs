using System;
using System.Diagnostics;
using System.Threading;

namespace draleLia.iDebugTarget
{
    /// <summary>
    /// The process the debug engine launches for a session: the device itself is the program being
    /// debugged, so this one only stands for it in the debugger. It lives until the engine kills it
    /// (TerminateProcess) or until the IDE named by -pid:N ends.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            int pid = -1;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-pid:", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(arg.Substring(5), out pid);
            }

            if (pid <= 0)
            {
                Console.Error.WriteLine("usage: iDebugTarget.exe -pid:<IDE process id>");
                return 1;
            }

            try
            {
                // Polled: Mono's WaitForExit does not wait for a process that is not its child.
                Process ide = Process.GetProcessById(pid);
                while (!ide.HasExited)
                    Thread.Sleep(500);
            }
            catch (ArgumentException)
            {
                // The IDE has already gone.
            }
            return 0;
        }
    }
}
