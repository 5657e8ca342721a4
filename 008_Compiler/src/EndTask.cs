/*
 * Clears the global compiling flag, then returns success only when preExitCode equals 1, so the
 * earlier step's exit code decides this task's result.
 */
namespace Compiler
{
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;

    public class EndTask : Microsoft.Build.Utilities.Task
    {
        public int preExitCode { get; set; }
        public override bool Execute()
        {
            global::Configuration.CompileOption.Compiling = false;
            if (preExitCode == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }
}
