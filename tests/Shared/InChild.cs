using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

/// <summary>
/// The parts read their data from Application.StartupPath (009's Configure, 011's Templates), the folder
/// of the running program. Under the test runner that is the runner's own folder, so each test body runs
/// again in a child "mono &lt;tests&gt;.exe &lt;class&gt; &lt;test&gt;" started from the test folder, where the
/// build copies that data. The child gets a fresh HOME, so its HKCU (Mono's registry store) holds only the
/// keys the test sets. Shared by the test projects that are built as programs.
/// </summary>
public static partial class InChild
{
    static readonly string Here = Path.GetDirectoryName(typeof(InChild).Assembly.Location);

    /// <summary>True in the runner, after the child has passed; false in the child, which then runs the body.</summary>
    public static bool Ran(object test, [CallerMemberName] string name = null)
    {
        if (Path.GetFullPath(System.Windows.Forms.Application.StartupPath) == Path.GetFullPath(Here))
            return false;
        string home = Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        try
        {
            var psi = new ProcessStartInfo("mono", "--debug \"" + typeof(InChild).Assembly.Location + "\" " + test.GetType().FullName + " " + name)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Here,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                bool ended = p.WaitForExit(60000);
                if (!ended)
                    p.Kill();
                Assert.True(ended, "child did not end");
                Assert.True(p.ExitCode == 0, output + err.Result);
            }
        }
        finally
        {
            Directory.Delete(home, true);
        }
        return true;
    }

    static int Main(string[] args)
    {
        try
        {
            object test = Activator.CreateInstance(Type.GetType(args[0], true));
            try
            {
                test.GetType().GetMethod(args[1]).Invoke(test, null);
            }
            finally
            {
                IDisposable disposable = test as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            return 0;
        }
        catch (TargetInvocationException ex)
        {
            Console.WriteLine(ex.InnerException);
            return 1;
        }
    }
}
