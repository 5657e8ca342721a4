/*
 * Shows the results of a symbol reference search as a tree in a Windows Forms user control, and
 * jumps to a chosen result in the Visual Studio editor. Initialize groups the given symbols by
 * file name into bold file nodes whose Tag holds the path, each with child nodes whose Tag holds
 * line, column and length as strings. Double-clicking a child node reads those tags back, opens
 * the file as a code view, gets its text view and source from the language service, and issues a
 * Goto parse request at that spot. Initialize must run before any double-click, since it stores
 * the service provider and identifier the handler needs.
 */
using Configuration = IXBEREX.EvnoDex.Configuration;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace IXBEREX.EvnoDex
{
    public class RefrenceControl : System.Windows.Forms.UserControl
    {
        private IContainer components = null;
        /// <summary>
        /// Set by Initialize; until then the double-click handler's GetService call throws and ends
        /// up in its catch block.
        /// </summary>
        private System.IServiceProvider service = null;
        private ImageList referenceImag;
        private TreeView ReferenceTreeView;

        /// <summary>
        /// Used only for lines containing "#undef", where the column is offset by this identifier's
        /// position in the line.
        /// </summary>
        private string mIdentifier;
        public void Initialize(System.IServiceProvider serviceArg,string identifier, List<symbol> results)
        {
            service = serviceArg;
            mIdentifier = identifier;
            // Clearing first makes each call replace the previous results instead of appending to
            // them.
            this.ReferenceTreeView.Nodes.Clear();
            // An empty result list gets a single root node with image 2; it has no parent, so
            // double-clicking it does nothing.
            if (results.Count == 0)
                this.ReferenceTreeView.Nodes.Add("NoItems", "查找到的引用结果为0.", 2, 2);
            else
            {
              // Groups symbols by file name so each file gets one parent node.
              Dictionary<string, List<symbol>> sortResults = new Dictionary<string, List<symbol>>();
              foreach (symbol s in results)
              {
                  if(!sortResults.ContainsKey(s.filename))
                      sortResults.Add(s.filename, new List<symbol>());
                  sortResults[s.filename].Add(s);                  
              }

              foreach (string file_key in sortResults.Keys)
              {
                  TreeNode fileNode = new TreeNode();
                  // For example, two hits in "a.src" give the text "a.src (2) :" followed by
                  // padding spaces.
                  fileNode.Text = file_key + " (" + sortResults[file_key].Count + ") :               ";
                  fileNode.Tag = file_key;
                  fileNode.ImageIndex = 0;
                  fileNode.SelectedImageIndex = 0;
                  fileNode.NodeFont = new Font("Tahoma", 9, FontStyle.Bold, GraphicsUnit.Point, (byte)0);              
                  foreach(symbol s in sortResults[file_key])
                  {
                      string nodeTitle = "(" + s.line + ", " + s.col + ") : " + s.source;
                      TreeNode node = new TreeNode(nodeTitle);
                      node.ImageIndex = 1;
                      node.SelectedImageIndex = 1;
                      // Kept as strings in line, column, length order; the double-click handler
                      // parses them back by these indexes.
                      string[] param = new string[3];
                      param[0] = s.line.ToString();
                      param[1] = s.col.ToString();
                      param[2] = s.length.ToString();
                      node.Tag = param;
                      fileNode.Nodes.Add(node);
                  }
                  this.ReferenceTreeView.Nodes.Add(fileNode);
              }
            }           
        }

        public RefrenceControl()
        {
            InitializeComponent();
        }      

        private void ReferenceTreeView_DoubleClick(object sender, EventArgs e)
        {
            TreeView tree = (TreeView)sender;
            string sUrl = "";
            int line = 0, col = 0,length = 0;
            // Only child nodes have a parent, so file nodes are skipped here and the handler goes
            // on only for an actual reference.
            if (tree == null || tree.SelectedNode == null || tree.SelectedNode.Parent == null)
                return;
            try
            {
                string[] param = tree.SelectedNode.Tag as string[];
                sUrl = tree.SelectedNode.Parent.Tag as string;
                line = int.Parse(param[0]);
                col = int.Parse(param[1]);
                length = int.Parse(param[2]);
                // A file node whose Tag is an empty path gives nothing to open.
                if (sUrl == "")
                    return;
                EVMERIALanguageService langService = service.GetService(typeof(EVMERIALanguageService)) as EVMERIALanguageService;
                // Called before the document is opened and parsed, so the language service already
                // has its goto mode set when ParseSource runs.
                langService.UpdateGotoSpan(EVMERIALanguageService.GOTOSPAN.SEARCHSYMBOL);
                IVsWindowFrame windowFrame = null;
                Guid viewID = VSConstants.LOGVIEWID_Code;
                IVsUIHierarchy projectResult;
                uint idResult;
                VsShellUtilities.OpenDocument(service, sUrl, viewID, out projectResult, out idResult, out windowFrame);
                if (windowFrame != null)
                    windowFrame.Show();

                IVsTextView vsTextView = null;

                Guid codeWinGuid = typeof(IVsCodeWindow).GUID;
                IntPtr intPtr;
                windowFrame.QueryViewInterface(ref codeWinGuid, out intPtr);
                IVsCodeWindow codeWindow = (IVsCodeWindow)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(intPtr);
                codeWindow.GetPrimaryView(out vsTextView);
                Source source = langService.GetSource(vsTextView);

                string text = source.GetText();

                TokenInfo info = new TokenInfo();
                // Line and column are 1-based here. On an "#undef" line the column is added to the
                // identifier's index in that line: col 1, length 3, identifier at index 7 gives
                // StartIndex 7 and EndIndex 10.
                if (source.GetLine(line - 1).Contains("#undef"))
                {
                    info.StartIndex = col - 1 + source.GetLine(line - 1).IndexOf(mIdentifier);
                    info.EndIndex = col + length - 1 + source.GetLine(line - 1).IndexOf(mIdentifier);
                }
                else
                {
                    info.StartIndex = col - 1;
                    info.EndIndex = col + length - 1;
                }
                // Line and column are converted to zero-based values for the parse request.
                ParseRequest request = langService.CreateParseRequest(source, line - 1, col - 1, info, text, sUrl, ParseReason.Goto, vsTextView);

                request.Scope = langService.ParseSource(request);
            }
            catch (Exception ex)
            {
                // Any failure while opening, parsing the tags or parsing the source is passed here
                // instead of reaching the tree view's event.
                Configuration.ExceptionShoot(ex);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container owns the image list created in InitializeComponent, so
            // disposing it releases that list too.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RefrenceControl));
            this.referenceImag = new System.Windows.Forms.ImageList(this.components);
            this.ReferenceTreeView = new System.Windows.Forms.TreeView();
            this.SuspendLayout();

            this.referenceImag.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("referenceImag.ImageStream")));
            this.referenceImag.TransparentColor = System.Drawing.Color.Transparent;
            this.referenceImag.Images.SetKeyName(0, "referenceRoot.bmp");
            this.referenceImag.Images.SetKeyName(1, "referenceNode.bmp");
            this.referenceImag.Images.SetKeyName(2, "NoItems.bmp");
            
            this.ReferenceTreeView.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right;
            this.ReferenceTreeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.ReferenceTreeView.HideSelection = false;
            this.ReferenceTreeView.ImageIndex = 0;
            this.ReferenceTreeView.ImageList = this.referenceImag;
            this.ReferenceTreeView.Location = new System.Drawing.Point(0, 0);
            this.ReferenceTreeView.Name = "ReferenceTreeView";
            this.ReferenceTreeView.SelectedImageIndex = 0;
            this.ReferenceTreeView.Size = new System.Drawing.Size(1077, 238);
            this.ReferenceTreeView.TabIndex = 0;
            this.ReferenceTreeView.DoubleClick += new System.EventHandler(this.ReferenceTreeView_DoubleClick);
            // 
            // RefrenceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.ReferenceTreeView);
            this.Name = "RefrenceControl";
            this.Size = new System.Drawing.Size(1080, 238);            
            this.ResumeLayout(false);
        }
        #endregion
    }
}
