/*
 * Ends the build by clearing CompileOption.Compiling, and succeeds only when preExitCode is 1.
 */
using Microsoft.Build.Utilities;
using Configuration;

namespace Compiler
{
    public class EndTask : Task
    {
        public int preExitCode { get; set; }
        public override bool Execute()
        {
            CompileOption.Compiling = false;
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
