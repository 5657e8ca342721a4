using System.Drawing;
using System.Windows.Forms;

namespace IXBEREX.ProjectManager {
	partial class GeneralPropertyControl {
		/// <summary> 
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// 清理所有正在使用的资源。
		/// </summary>
		/// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region 组件设计器生成的代码

		/// <summary> 
		/// 设计器支持所需的方法 - 不要
		/// 使用代码编辑器修改此方法的内容。
		/// </summary>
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

		private System.Windows.Forms.Panel panel;
		private System.Windows.Forms.GroupBox output_group;
		private System.Windows.Forms.TextBox target_txt;
		private System.Windows.Forms.TextBox output_txt;
		private System.Windows.Forms.Label type_label;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private Label ext_label;
	}
}
