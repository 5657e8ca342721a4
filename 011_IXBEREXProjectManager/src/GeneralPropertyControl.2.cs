/*
 * A WinForms panel that shows a project's type, output directory and output file name, and writes
 * the two editable values back through the designer's project manager. BindProperties fills the
 * fields from stored project properties. Each text box commits its value when it loses focus. An
 * invalid entry is reverted to the stored value. A valid change sets the property and marks both
 * the project file and the designer dirty.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IXBEREX.ProjectManager {

    public class GeneralPropertyControl : UserControl {
        public GeneralPropertyDesigner designer;
		/// <summary>
		/// Accepts 1 to 100 characters: a letter, digit or underscore first, then up to 99 of those
		/// or spaces. For example, "my app" matches and "a-b" does not.
		/// </summary>
		public Regex target_rx = new Regex("^([a-zA-Z0-9_]{1})([a-zA-Z0-9_ ]{0,99})$");
        #region Winform Controls
        private Panel panel;
        private GroupBox output_group;
        private TextBox target_txt;
        private TextBox output_txt;
        private Label type_label;
        private Label label3;
        private Label label2;
        private Label label1;
        private Label ext_label;
		private IContainer components = null;
        #endregion
        /// <summary>
        /// The focus handlers are attached after InitializeComponent because the text boxes must
        /// exist first. The label texts set here replace the designer texts, which use full-width
        /// colons.
        /// </summary>
        public GeneralPropertyControl(GeneralPropertyDesigner designer) {
            InitializeComponent();
            this.designer = designer;
            this.output_txt.LostFocus += OutputLostFocus;
            this.target_txt.LostFocus += TargetLostFocus;
            this.output_group.Text = "输出信息";
            this.label2.Text = "项目类型:";
            this.label1.Text = "输出目录:";
            this.label3.Text = "输出文件:";
        }
        /// <summary>
        /// Needs the designer's project manager to be ready. The extension label maps EVMERIALib to
        /// .hrlib and ES32Lib to .a, and any other type to .hex.
        /// </summary>
        public void BindProperties() {
            this.type_label.Text = designer.ProjectMgr.GetProjectProperty("ProjectType",false);
            if (this.type_label.Text == "EVMERIALib")
            {
                this.ext_label.Text = ".hrlib";
            }
            else if (this.type_label.Text == "ES32Lib")
            {
                this.ext_label.Text = ".a";
            }
            else
            {
                this.ext_label.Text = ".hex";
            }
            this.output_txt.Text = designer.ProjectMgr.GetProjectProperty("TargetPath", false);
            this.target_txt.Text = designer.ProjectMgr.GetProjectProperty("Name", false);
        }
        private void OutputLostFocus(object sender, EventArgs arg) {
            string OldOutputPath = designer.ProjectMgr.GetProjectProperty("TargetPath", false);
            string NewOutputPath = (sender as TextBox).Text.Trim();
            // The trimmed text is compared with the stored property, not the old box text. Leaving
            // the box unchanged therefore commits nothing and sets no dirty flag.
            if (OldOutputPath != NewOutputPath) {
                if (!OutputValidation(NewOutputPath)) {
                    (sender as TextBox).Text = OldOutputPath;
                }
                else {
					designer.ProjectMgr.SetProjectProperty("TargetPath", NewOutputPath);
                    designer.ProjectMgr.SetProjectFileDirty(true);
                    designer.IsDirty = true;
                }
            }
        }
        /// <summary>
        /// A path containing ':' is checked as given. Any other path is resolved against the
        /// project file's folder, so "bin" with Url C:\p\a.proj is checked as C:\p\bin. A missing
        /// directory is probed by creating and deleting it, and any exception means invalid.
        /// </summary>
        private bool OutputValidation(string path) {
            if (path.Contains(":")) {
                if (Directory.Exists(path)) return true;
                else {
                    try {
                        Directory.CreateDirectory(path);
                        Directory.Delete(path);
                        return true;
                    }
                    catch (Exception) {
                        return false;
                    }
                }
            }
            else {
                string path1 = Path.GetDirectoryName(designer.ProjectMgr.Url);
                string path2 = Path.Combine(path1, path);
                if (Directory.Exists(path2)) return true;
                else {
                    try {
                        Directory.CreateDirectory(path2);
                        Directory.Delete(path2);
                        return true;
                    }
                    catch (Exception) {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same commit-or-revert flow as OutputLostFocus, but validates with target_rx.
        /// </summary>
        private void TargetLostFocus(object sender, EventArgs arg) {
            string OldTarget = designer.ProjectMgr.GetProjectProperty("Name", false);
            string NewTarget = (sender as TextBox).Text.Trim();
            if (OldTarget != NewTarget)
            {
                if (!target_rx.IsMatch(NewTarget))
                {
                    (sender as TextBox).Text = OldTarget;
                }
                else
                {
                    designer.ProjectMgr.SetProjectProperty("Name", NewTarget);
					designer.ProjectMgr.SetProjectFileDirty(true);
					designer.IsDirty = true;
                }
            }
        }

		protected override void Dispose( bool disposing ) {
			if( disposing && components != null) components.Dispose();
			base.Dispose( disposing );
		}

        #region Window Auto-Generated

        private void InitializeComponent() {
            this.panel = new System.Windows.Forms.Panel();
            this.output_group = new System.Windows.Forms.GroupBox();
            this.ext_label = new System.Windows.Forms.Label();
            this.target_txt = new System.Windows.Forms.TextBox();
            this.output_txt = new System.Windows.Forms.TextBox();
            this.type_label = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.panel.SuspendLayout();
            this.output_group.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel.Controls.Add(this.output_group);
            this.panel.Location = new System.Drawing.Point(3, 3);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(504, 145);
            this.panel.TabIndex = 0;
            // 
            // output_group
            // 
            this.output_group.Controls.Add(this.ext_label);
            this.output_group.Controls.Add(this.target_txt);
            this.output_group.Controls.Add(this.output_txt);
            this.output_group.Controls.Add(this.type_label);
            this.output_group.Controls.Add(this.label3);
            this.output_group.Controls.Add(this.label2);
            this.output_group.Controls.Add(this.label1);
            this.output_group.Location = new System.Drawing.Point(11, 13);
            this.output_group.Name = "output_group";
            this.output_group.Size = new System.Drawing.Size(448, 105);
            this.output_group.TabIndex = 0;
            this.output_group.TabStop = false;
            this.output_group.Text = "输出信息";
            // 
            // ext_label
            // 
            this.ext_label.AutoSize = true;
            this.ext_label.Location = new System.Drawing.Point(380, 78);
            this.ext_label.Name = "ext_label";
            this.ext_label.Size = new System.Drawing.Size(31, 17);
            this.ext_label.TabIndex = 6;
            this.ext_label.Text = ".hex";
            // 
            // target_txt
            // 
            this.target_txt.Location = new System.Drawing.Point(138, 76);
            this.target_txt.Name = "target_txt";
            this.target_txt.Size = new System.Drawing.Size(237, 23);
            this.target_txt.TabIndex = 5;
            // 
            // output_txt
            // 
            this.output_txt.Location = new System.Drawing.Point(138, 44);
            this.output_txt.Name = "output_txt";
            this.output_txt.Size = new System.Drawing.Size(237, 23);
            this.output_txt.TabIndex = 4;
            // 
            // type_label
            // 
            this.type_label.AutoSize = true;
            this.type_label.Location = new System.Drawing.Point(135, 20);
            this.type_label.Name = "type_label";
            this.type_label.Size = new System.Drawing.Size(41, 17);
            this.type_label.TabIndex = 3;
            this.type_label.Text = "EVMERIA";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 78);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(68, 17);
            this.label3.TabIndex = 2;
            this.label3.Text = "输出文件：";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(27, 20);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(68, 17);
            this.label2.TabIndex = 0;
            this.label2.Text = "项目类型：";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(27, 47);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(68, 17);
            this.label1.TabIndex = 1;
            this.label1.Text = "输出目录：";
            // 
            // GeneralPropertyControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Name = "GeneralPropertyControl";
            this.Size = new System.Drawing.Size(509, 150);
            this.panel.ResumeLayout(false);
            this.output_group.ResumeLayout(false);
            this.output_group.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion
	}
}
