/*
 * Property-grid object for a filter node: it shows the filter's path as a read-only GroupName and
 * supplies the class name shown in the grid.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Project;

namespace IXBEREX.ProjectManager
{
    [CLSCompliant(false), ComVisible(true)]
    public class EVMERIAFilterNodeProperties : NodeProperties
    {
        public EVMERIAFilterNodeProperties(HierarchyNode node)
            : base(node)
        {
        }

        [SRCategoryAttribute(SR.Misc)]
        [LocDisplayName("名称")]
        [SRDescriptionAttribute("分组名称")]
        [AutomationBrowsable(true)]
        public string GroupName
        {
            // Read live from the node, so the grid reflects renames without any stored copy.
            get { return this.Node.VirtualNodeName; }
        }


        public override string GetClassName()
        {
            return "文件分组属性";
        }
    }
}
