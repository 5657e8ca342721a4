/*
 * Shows symbol search results in a tree grouped by file and jumps to a result on double-click.
 * Initialize stores the service provider and the searched identifier, then builds one bold parent
 * node per file, tagged with the file name, and one child per hit, tagged with line, column and
 * length as strings. The double-click handler reads these tags back, opens the file in a code
 * view, and sends EVMERIALanguageService a Goto parse request for the hit's span. Initialize must
 * run before any double-click, since the handler relies on the stored service and identifier.
 */
namespace IXBEREX.EvnoDex
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using Microsoft.VisualStudio.Package;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.VisualStudio;
    using System.Runtime.InteropServices;

    public class RefrenceControl : UserControl
    {
        private System.ComponentModel.IContainer components;
        private ImageList referenceImag;
        private TreeView ReferenceTreeView;
        private IServiceProvider service = null;
        private string mIdentifier = null;


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Image indexes 0, 1 and 2 here are the ones Initialize assigns to file nodes, hit nodes
        /// and the empty-result node.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RefrenceControl));
            this.referenceImag = new ImageList(this.components);
            this.ReferenceTreeView = new TreeView();
            this.SuspendLayout();
            // 
            // referenceImag
            // 
            this.referenceImag.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("referenceImag.ImageStream")));
            this.referenceImag.TransparentColor = System.Drawing.Color.Transparent;
            this.referenceImag.Images.SetKeyName(0, "referenceRoot.bmp");
            this.referenceImag.Images.SetKeyName(1, "referenceNode.bmp");
            this.referenceImag.Images.SetKeyName(2, "NoItems.bmp");
            // 
            // ReferenceTreeView
            // 
            this.ReferenceTreeView.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right));
            this.ReferenceTreeView.BorderStyle = BorderStyle.None;
            this.ReferenceTreeView.HideSelection = false;
            this.ReferenceTreeView.ImageIndex = 0;
            this.ReferenceTreeView.ImageList = this.referenceImag;
            this.ReferenceTreeView.Location = new System.Drawing.Point(0, 0);
            this.ReferenceTreeView.Name = "ReferenceTreeView";
            this.ReferenceTreeView.SelectedImageIndex = 0;
            this.ReferenceTreeView.Size = new System.Drawing.Size(1077, 238);
            this.ReferenceTreeView.TabIndex = 0;
            this.ReferenceTreeView.DoubleClick += new EventHandler(this.ReferenceTreeView_DoubleClick);
            // 
            // RefrenceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.ReferenceTreeView);
            this.Name = "RefrenceControl";
            this.Size = new System.Drawing.Size(1080, 238);
            this.ResumeLayout(false);
        }

        public void Initialize(IServiceProvider serviceArg, string identifier, List<symbol> results)
        {
            this.service = serviceArg;
            this.mIdentifier = identifier;
            // Clearing first lets the same control be refilled for each new search.
            ReferenceTreeView.Nodes.Clear();
            if (results.Count == 0)
            {
                // The placeholder node uses image 2 and has no parent, so the double-click handler
                // ignores it.
                ReferenceTreeView.Nodes.Add("NoItems", "查找到的引用结果为0.", 2, 2);
                return;
            }
            // Groups hits by file name, keeping each file's hits in result order; a null filename
            // throws ArgumentNullException from ContainsKey.
            Dictionary<string, List<symbol>> files = new Dictionary<string, List<symbol>>();

            foreach (symbol s in results)
            {
                if (files.ContainsKey(s.filename) == false)
                {
                    files.Add(s.filename, new List<symbol>());
                }
                files[s.filename].Add(s);
            }

            foreach (string filename in files.Keys)
            {
                TreeNode parent = new TreeNode();
                // Gives, for example, "a.c (3) :" followed by padding spaces.
                parent.Text = filename + " (" + files[filename].Count + ") :               ";
                parent.Tag = filename;
                parent.ImageIndex = 0;
                parent.SelectedImageIndex = 0;
                parent.NodeFont = new Font("Tahoma", 9, FontStyle.Bold, GraphicsUnit.Point, 0);

                foreach (symbol s in files[filename])
                {
                    string text = "(" + s.line + ", " + s.col + ") : " + s.source;
                    TreeNode son = new TreeNode(text);
                    son.ImageIndex = 1;
                    son.SelectedImageIndex = 1;
                    // Positions are stored as strings in the order line, column, length, and the
                    // double-click handler parses them back in that same order.
                    string[] tag = { s.line.ToString(), s.col.ToString(), s.length.ToString() };
                    son.Tag = tag;
                    parent.Nodes.Add(son);
                }
                ReferenceTreeView.Nodes.Add(parent);
            }
        }

        public RefrenceControl()
        {
            InitializeComponent();
        }

        private void ReferenceTreeView_DoubleClick(object sender, EventArgs e)
        {
            TreeView referenceView = (TreeView)sender;
            string filename = "";
            int line = 0, col = 0, len = 0;
            // Only hit nodes have a Parent, so double-clicks on file nodes and the placeholder do
            // nothing.
            if(referenceView != null && referenceView.SelectedNode != null && referenceView.SelectedNode.Parent != null)
            {
                try
                {
                    string[] s = referenceView.SelectedNode.Tag as string[];
                    filename = referenceView.SelectedNode.Parent.Tag as string;
                    line = int.Parse(s[0]);
                    col = int.Parse(s[1]);
                    len = int.Parse(s[2]);
                    if (filename == "")
                        return;
                    EVMERIALanguageService hServices = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                    // The language service's goto mode is switched to SEARCHSYMBOL before the Goto
                    // request below is issued.
                    hServices.UpdateGotoSpan(EVMERIALanguageService.GOTOSPAN.SEARCHSYMBOL);
                    IVsWindowFrame frame = null;
                    IVsUIHierarchy uiHierarchy;
                    uint itemID;
                    Guid logicalView = VSConstants.LOGVIEWID_Code;
                    VsShellUtilities.OpenDocument(service, filename, logicalView, out uiHierarchy,
                        out itemID, out frame);

                    if (frame != null)
                    {
                        frame.Show();
                    }

                    System.IntPtr ptr;
                    Guid codeWindowGuid = typeof(IVsCodeWindow).GUID;
                    frame.QueryViewInterface(ref codeWindowGuid, out ptr);
                    IVsCodeWindow cWindow = (IVsCodeWindow)Marshal.GetObjectForIUnknown(ptr);
                    IVsTextView textView = null;
                    cWindow.GetPrimaryView(out textView);
                    Source source = hServices.GetSource(textView);
                    string sourceText = source.GetText();
                    TokenInfo tokenInfo = new TokenInfo();
                    // Line and column are treated as 1-based, hence the -1s. On a line containing
                    // #undef, the span is shifted by the identifier's index in that line: col 1,
                    // len 3 and index 7 give start 7 and end 10. Otherwise col 5 and len 3 give
                    // start 4 and end 7.
                    if (source.GetLine(line - 1).Contains("#undef"))
                    {
                        tokenInfo.StartIndex = col - 1 + source.GetLine(line - 1).IndexOf(this.mIdentifier);
                        tokenInfo.EndIndex = col + len - 1 + source.GetLine(line - 1).IndexOf(this.mIdentifier);
                    }
                    else
                    {
                        tokenInfo.StartIndex = col - 1;
                        tokenInfo.EndIndex = col + len - 1;
                    }
                    // The request carries the zero-based line and column plus the token span, and
                    // ParseSource's result is stored as the request's Scope.
                    ParseRequest gotoRequest = hServices.CreateParseRequest(source, line - 1, col - 1, tokenInfo, sourceText, filename, ParseReason.Goto, textView);
                    gotoRequest.Scope = hServices.ParseSource(gotoRequest);
                    return;
                }
                catch (Exception exptemp)
                {
                    // Any failure, including unparsable tags, is reported through
                    // Configuration.ExceptionShoot rather than escaping the UI event.
                    Configuration.ExceptionShoot(exptemp);
                }
            }
        }
    }
}
