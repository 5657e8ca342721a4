// Stand-in for Microsoft's MPF project framework (namespace Microsoft.VisualStudio.Project): see Misc.cs.
// The project configurations (Debug, Release), the buildable configuration that runs MSBuild
// targets, and the provider the shell asks for them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Project
{
    public class ProjectConfig : IVsCfg
    {
        private readonly ProjectNode project;
        private readonly string configName;

        public ProjectConfig(ProjectNode project, string configuration)
        {
            this.project = project;
            configName = configuration;
        }

        public ProjectNode ProjectMgr { get { return project; } }

        public string ConfigName { get { return configName; } }

        public virtual int get_DisplayName(out string name)
        {
            name = configName;
            return VSConstants.S_OK;
        }

        public virtual int get_IsDebugOnly(out int fDebug)
        {
            fDebug = string.Compare(configName, "Debug", StringComparison.OrdinalIgnoreCase) == 0 ? 1 : 0;
            return VSConstants.S_OK;
        }

        public virtual int get_IsReleaseOnly(out int fRelease)
        {
            fRelease = string.Compare(configName, "Release", StringComparison.OrdinalIgnoreCase) == 0 ? 1 : 0;
            return VSConstants.S_OK;
        }

        /// <summary>Any project can be launched unless a subclass says otherwise.</summary>
        public virtual int QueryDebugLaunch(uint flags, out int fCanLaunch)
        {
            fCanLaunch = 1;
            return VSConstants.S_OK;
        }

        public virtual int DebugLaunch(uint grfLaunch)
        {
            // This stub returns E_NOTIMPL, so a debug launch never starts; MPF's ProjectConfig
            // starts the debugger on the project's output.
            return VSConstants.E_NOTIMPL;
        }

        public virtual int get_BuildableProjectCfg(out IVsBuildableProjectCfg pb)
        {
            pb = new BuildableProjectConfig(this);
            return VSConstants.S_OK;
        }
    }

    /// <summary>Runs the Build and Clean targets of a configuration and tells the build status listeners.</summary>
    public class BuildableProjectConfig : IVsBuildableProjectCfg
    {
        private readonly ProjectConfig config;
        private readonly Dictionary<uint, IVsBuildStatusCallback> callbacks = new Dictionary<uint, IVsBuildStatusCallback>();
        private uint nextCookie = 1;
        private volatile bool building;

        public BuildableProjectConfig(ProjectConfig config)
        {
            this.config = config;
        }

        public int AdviseBuildStatusCallback(IVsBuildStatusCallback callback, out uint cookie)
        {
            cookie = nextCookie++;
            callbacks[cookie] = callback;
            return VSConstants.S_OK;
        }

        public int UnadviseBuildStatusCallback(uint cookie)
        {
            callbacks.Remove(cookie);
            return VSConstants.S_OK;
        }

        public int get_ProjectCfg(out IVsProjectCfg p)
        {
            p = config as IVsProjectCfg;
            return VSConstants.S_OK;
        }

        public int QueryStartBuild(uint options, int[] supported, int[] ready)
        {
            if (supported != null && supported.Length > 0) supported[0] = 1;
            if (ready != null && ready.Length > 0) ready[0] = building ? 0 : 1;
            return VSConstants.S_OK;
        }

        public int QueryStartClean(uint options, int[] supported, int[] ready)
        {
            return QueryStartBuild(options, supported, ready);
        }

        public int QueryStartUpToDateCheck(uint options, int[] supported, int[] ready)
        {
            if (supported != null && supported.Length > 0) supported[0] = 0;
            if (ready != null && ready.Length > 0) ready[0] = 0;
            return VSConstants.S_OK;
        }

        public int QueryStatus(out int done)
        {
            done = building ? 0 : 1;
            return VSConstants.S_OK;
        }

        public virtual int StartBuild(IVsOutputWindowPane pane, uint options)
        {
            return Run(pane, options, "Build");
        }

        public virtual int StartClean(IVsOutputWindowPane pane, uint options)
        {
            return Run(pane, options, "Clean");
        }

        public int StartUpToDateCheck(IVsOutputWindowPane pane, uint options)
        {
            return VSConstants.E_NOTIMPL;
        }

        public virtual int Stop(int fsync)
        {
            building = false;
            return VSConstants.S_OK;
        }

        public int Wait(uint ms, int fTickWhenMessageQNotEmpty)
        {
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>Runs the target and reports begin and end to the listeners (the shell's build manager).</summary>
        private int Run(IVsOutputWindowPane pane, uint options, string target)
        {
            int cont = 1;
            foreach (IVsBuildStatusCallback cb in callbacks.Values.ToList()) cb.BuildBegin(ref cont);
            if (cont == 0) return VSConstants.E_ABORT;
            building = true;
            MSBuildResult result;
            try
            {
                result = config.ProjectMgr.Build(options, config.ConfigName, pane, target);
            }
            finally
            {
                building = false;
            }
            foreach (IVsBuildStatusCallback cb in callbacks.Values.ToList()) cb.BuildEnd(result == MSBuildResult.Successful ? 1 : 0);
            return result == MSBuildResult.Successful ? VSConstants.S_OK : VSConstants.E_FAIL;
        }
    }

    /// <summary>Gives the configurations of a project by name, one object per name.</summary>
    public class ConfigProvider
    {
        private readonly ProjectNode project;
        private readonly Dictionary<string, ProjectConfig> configurationsList = new Dictionary<string, ProjectConfig>(StringComparer.OrdinalIgnoreCase);

        public ConfigProvider(ProjectNode manager)
        {
            project = manager;
        }

        protected ProjectNode ProjectMgr { get { return project; } }

        protected virtual ProjectConfig CreateProjectConfiguration(string configName)
        {
            return new ProjectConfig(project, configName);
        }

        public virtual int GetCfgOfName(string name, string platName, out IVsCfg cfg)
        {
            ProjectConfig config;
            if (!configurationsList.TryGetValue(name, out config))
            {
                config = CreateProjectConfiguration(name);
                configurationsList[name] = config;
            }
            cfg = config;
            return VSConstants.S_OK;
        }

    }
}
