namespace ProjectTranslate
{
	partial class ConvertForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#region Windows Form 设计器生成的代码

		/// <summary>
		/// 设计器支持所需的方法 - 不要
		/// 使用代码编辑器修改此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConvertForm));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.ConvertText = new System.Windows.Forms.TextBox();
            this.SourceText = new System.Windows.Forms.TextBox();
            this.ConvertBtn = new System.Windows.Forms.Button();
            this.SourceBtn = new System.Windows.Forms.Button();
            this.Target_Btn = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.Target_Btn);
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Controls.Add(this.ConvertText);
            this.groupBox1.Controls.Add(this.SourceText);
            this.groupBox1.Controls.Add(this.ConvertBtn);
            this.groupBox1.Controls.Add(this.SourceBtn);
            this.groupBox1.Location = new System.Drawing.Point(2, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(284, 243);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "转换";
            // 
            // textBox1
            // 
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(23, 52);
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(250, 14);
            this.textBox1.TabIndex = 4;
            this.textBox1.Text = "支持IDE3.0/Keil至draleLia4.1项目文件转换";
            // 
            // ConvertText
            // 
            this.ConvertText.Location = new System.Drawing.Point(23, 167);
            this.ConvertText.Name = "ConvertText";
            this.ConvertText.ReadOnly = true;
            this.ConvertText.Size = new System.Drawing.Size(239, 21);
            this.ConvertText.TabIndex = 3;
            // 
            // SourceText
            // 
            this.SourceText.Location = new System.Drawing.Point(23, 72);
            this.SourceText.Name = "SourceText";
            this.SourceText.Size = new System.Drawing.Size(239, 21);
            this.SourceText.TabIndex = 2;
            // 
            // ConvertBtn
            // 
            this.ConvertBtn.Location = new System.Drawing.Point(23, 204);
            this.ConvertBtn.Name = "ConvertBtn";
            this.ConvertBtn.Size = new System.Drawing.Size(75, 23);
            this.ConvertBtn.TabIndex = 10;
            this.ConvertBtn.Text = "转换";
            this.ConvertBtn.UseVisualStyleBackColor = true;
            this.ConvertBtn.Click += new System.EventHandler(this.ConvertBtn_Click);
            // 
            // SourceBtn
            // 
            this.SourceBtn.Location = new System.Drawing.Point(23, 23);
            this.SourceBtn.Name = "SourceBtn";
            this.SourceBtn.Size = new System.Drawing.Size(75, 23);
            this.SourceBtn.TabIndex = 0;
            this.SourceBtn.Text = "原项目文件";
            this.SourceBtn.UseVisualStyleBackColor = true;
            this.SourceBtn.Click += new System.EventHandler(this.SourceBtn_Click);
            // 
            // Target_Btn
            // 
            this.Target_Btn.Location = new System.Drawing.Point(23, 116);
            this.Target_Btn.Name = "Target_Btn";
            this.Target_Btn.Size = new System.Drawing.Size(75, 23);
            this.Target_Btn.TabIndex = 5;
            this.Target_Btn.Text = "目标文件夹";
            this.Target_Btn.UseVisualStyleBackColor = true;
            this.Target_Btn.Click += new System.EventHandler(this.Target_Btn_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(21, 147);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(173, 12);
            this.label1.TabIndex = 11;
            this.label1.Text = "目标文件夹必须与原文件夹平级";
            // 
            // ConvertForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(289, 267);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ConvertForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "项目文件转换工具";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion
		
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox ConvertText;
		private System.Windows.Forms.TextBox SourceText;
		private System.Windows.Forms.Button ConvertBtn;
		private System.Windows.Forms.Button SourceBtn;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button Target_Btn;
		private System.Windows.Forms.Label label1;
	}
}
