/*
 * User control that lists header file paths in a tree under one bold summary node showing their
 * count. Double-clicking a path's node opens that file in the code view. Initialize must run
 * before any double-click, because it stores the service provider the open call uses.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace IXBEREX.EvnoDex
{
    public partial class OpenHeaderControl : UserControl
    {
        private IServiceProvider service;//VS提供的一种服务，可以由它获取当前VS的一些信息；比如打开一个文档

        public OpenHeaderControl()
        {
            InitializeComponent();
        }

        public void Initialize(IServiceProvider svr, List<string> files)
        {
            service = svr;
            HeaderTreeView.Nodes.Clear();
            TreeNode node = new TreeNode();
            node.Text = String.Format("共计找到{0}个头文件:               ", files.Count);
            // Image 1 is the list's 'NoItems.bmp' entry, and image 0, used for each file node, is
            // 'referenceNode.bmp'.
            node.ImageIndex = 1;
            node.SelectedImageIndex = 1;
            node.NodeFont = new System.Drawing.Font("Tahoma", 9, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            foreach (string s in files)
            {
                TreeNode nd = new TreeNode();
                nd.Text = s;
                nd.Tag = s;
                nd.ImageIndex = 0;
                nd.SelectedImageIndex = 0;
                node.Nodes.Add(nd);
            }
            node.Expand();
            HeaderTreeView.Nodes.Add(node);
        }

        private void HeaderTreeView_DoubleClick(object sender, EventArgs e)
        {
            // Only nodes with a parent are file entries, so the summary root is ignored.
            if (HeaderTreeView.SelectedNode != null && HeaderTreeView.SelectedNode.Parent != null)
            {
                IVsWindowFrame iFrame = null;            
                IVsUIHierarchy iHierarchy;
                uint itemID;
                Guid id = VSConstants.LOGVIEWID_Code;
                VsShellUtilities.OpenDocument(service, HeaderTreeView.SelectedNode.Text, id, out iHierarchy, out itemID, out iFrame);
            }
        }
    }
}
