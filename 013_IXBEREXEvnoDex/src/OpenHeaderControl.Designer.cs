namespace IXBEREX.EvnoDex
{
    partial class OpenHeaderControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OpenHeaderControl));
            this.HeaderTreeView = new System.Windows.Forms.TreeView();
            this.headerImg = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // HeaderTreeView
            // 
            this.HeaderTreeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.HeaderTreeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.HeaderTreeView.HideSelection = false;
            this.HeaderTreeView.Location = new System.Drawing.Point(0, 0);
            this.HeaderTreeView.Name = "HeaderTreeView";
            this.HeaderTreeView.Size = new System.Drawing.Size(643, 163);
            this.HeaderTreeView.TabIndex = 0;
            this.HeaderTreeView.DoubleClick += new System.EventHandler(this.HeaderTreeView_DoubleClick);
            // 
            // headerImg
            // 
            this.headerImg.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("headerImg.ImageStream")));
            this.headerImg.TransparentColor = System.Drawing.Color.Transparent;
            this.headerImg.Images.SetKeyName(0, "referenceNode.bmp");
            this.headerImg.Images.SetKeyName(1, "NoItems.bmp");
            // 
            // OpenHeaderControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.HeaderTreeView);
            this.Name = "OpenHeaderControl";
            this.Size = new System.Drawing.Size(643, 163);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TreeView HeaderTreeView;
        private System.Windows.Forms.ImageList headerImg;
    }
}
