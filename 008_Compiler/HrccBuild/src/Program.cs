using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Build.BuildEngine;
using Microsoft.Build.Framework;

namespace HrccBuild
{
    /// <summary>
    /// Builds a .hrccproj the way the IDE does: in this process, with the MSBuild engine that Mono
    /// ships (xbuild's Microsoft.Build.Engine), so that the tasks see this program's folder as
    /// Application.StartupPath (the IDE folder, with Configure\ and Compiler.dll).
    /// Mono's engine has no $(registry:...) property function, which a .hrccproj uses to import
    /// EVMERIA.targets; this host reads those values from the registry (Mono's registry store)
    /// and puts them in place before the engine loads the project.
    ///   mono HrccBuild.exe project.hrccproj... [/t:Build|Clean|Rebuild] [/p:Name=Value]... [/v:q|m|n|d]
    /// Several projects are built in turn in the one process. Exit code 0 when every build
    /// succeeded, 1 when one failed, 2 on a usage error.
    /// </summary>
    public static class Program
    {
        static readonly Regex RegistryFunction = new Regex(@"\$\(registry:(?<key>[^@)]*)(@(?<value>[^)]*))?\)", RegexOptions.IgnoreCase);

        public static int Main(string[] args)
        {
            List<string> projects = new List<string>();
            List<string> targets = new List<string>();
            Dictionary<string, string> properties = new Dictionary<string, string>();
            LoggerVerbosity verbosity = LoggerVerbosity.Normal;
            foreach (string a in args)
            {
                string lower = a.ToLowerInvariant();
                if (lower.StartsWith("/t:") || lower.StartsWith("-t:"))
                    targets.AddRange(a.Substring(3).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
                else if (lower.StartsWith("/p:") || lower.StartsWith("-p:"))
                {
                    int eq = a.IndexOf('=');
                    if (eq < 0) return Usage();
                    properties[a.Substring(3, eq - 3)] = a.Substring(eq + 1);
                }
                else if (lower.StartsWith("/v:") || lower.StartsWith("-v:"))
                {
                    switch (lower.Substring(3, 1))
                    {
                        case "q": verbosity = LoggerVerbosity.Quiet; break;
                        case "m": verbosity = LoggerVerbosity.Minimal; break;
                        case "d": verbosity = LoggerVerbosity.Detailed; break;
                        default: verbosity = LoggerVerbosity.Normal; break;
                    }
                }
                else
                    projects.Add(a);
            }
            if (projects.Count == 0 || !projects.TrueForAll(File.Exists))
                return Usage();
            // Several projects are built one after the other in this process, as the IDE builds
            // the projects of a solution; the first failure ends the run.
            foreach (string project in projects.ConvertAll(Path.GetFullPath))
                if (!Build(project, targets.ToArray(), properties, new ConsoleLogger(verbosity)))
                    return 1;
            return 0;
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: HrccBuild.exe project.hrccproj... [/t:Build|Clean|Rebuild] [/p:Name=Value]... [/v:q|m|n|d]");
            return 2;
        }

        /// <summary>
        /// Builds the targets (the project's default ones when none) of the project file.
        /// </summary>
        public static bool Build(string projectFile, string[] targets, IDictionary<string, string> properties, ILogger logger)
        {
            Engine engine = new Engine();
            engine.RegisterLogger(logger);
            foreach (KeyValuePair<string, string> p in properties)
                engine.GlobalProperties.SetProperty(p.Key, p.Value);
            try
            {
                Project project = engine.CreateNewProject();
                project.FullFileName = projectFile;
                project.LoadXml(ExpandRegistry(File.ReadAllText(projectFile)));
                string cwd = Environment.CurrentDirectory;
                Environment.CurrentDirectory = Path.GetDirectoryName(projectFile);
                try
                {
                    return targets.Length == 0 ? engine.BuildProject(project) : engine.BuildProject(project, targets);
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
            }
            catch (InvalidProjectFileException e)
            {
                Console.Error.WriteLine(projectFile + ": error: " + e.Message);
                return false;
            }
            finally
            {
                engine.UnregisterAllLoggers();
            }
        }

        /// <summary>
        /// Replaces each $(registry:KEY@VALUE) (KEY@ for the default value) with the value read
        /// from the registry, or with "" when it is missing, as MSBuild does.
        /// </summary>
        public static string ExpandRegistry(string text)
        {
            return RegistryFunction.Replace(text, m =>
            {
                try
                {
                    object v = Microsoft.Win32.Registry.GetValue(m.Groups["key"].Value, m.Groups["value"].Success ? m.Groups["value"].Value : "", null);
                    return v == null ? "" : System.Security.SecurityElement.Escape(v.ToString());
                }
                catch (Exception)
                {
                    return "";
                }
            });
        }
    }
}
