using Microsoft.Build.Execution;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Project;
using Microsoft.VisualStudio.Shell;
using MSBuild = Microsoft.Build.Evaluation;
using MSBuildExecution = Microsoft.Build.Execution;

namespace IXBEREX.ProjectManager {
	/// <summary>
	/// Supplies configurations to the project so that each one is created as an EVMERIAProjectConfig
	/// for the same project node.
	/// </summary>
	public class EVMERIAConfigProvider : ConfigProvider {
		private ProjectNode manager;

		public EVMERIAConfigProvider(ProjectNode prj) : base(prj) {
			manager = prj;
		}

		/// <summary>
		/// Called for each configuration name; all of them share the project node passed to the
		/// constructor.
		/// </summary>
		protected override ProjectConfig CreateProjectConfiguration(string configName) {
			return new EVMERIAProjectConfig(manager, configName);
		}
	}
}
