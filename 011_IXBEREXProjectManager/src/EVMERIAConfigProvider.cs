using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Project;

namespace IXBEREX.ProjectManager
{
    public class EVMERIAConfigProvider : ConfigProvider
    {
        private ProjectNode manager;
        public EVMERIAConfigProvider(ProjectNode prj)
            : base(prj)
        {
            this.manager = prj;
        }
        /// <summary>
        /// Each configuration name gets its own EVMERIAProjectConfig bound to the owning project node.
        /// </summary>
        protected override ProjectConfig CreateProjectConfiguration(string configName)
        {
            return new EVMERIAProjectConfig(this.manager, configName);
        }
    }
}
