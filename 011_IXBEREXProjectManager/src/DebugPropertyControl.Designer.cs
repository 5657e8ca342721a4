namespace IXBEREX.ProjectManager
{
    partial class DebugPropertyControl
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

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.hr8bit_group = new System.Windows.Forms.GroupBox();
            this.skip_interrupt_cb = new System.Windows.Forms.CheckBox();
            this.verify_check = new System.Windows.Forms.CheckBox();
            this.hr32bit_group = new System.Windows.Forms.GroupBox();
            this.debug_cbx = new System.Windows.Forms.ComboBox();
            this.gb_erase = new System.Windows.Forms.GroupBox();
            this.cb_downloadconfig = new System.Windows.Forms.CheckBox();
            this.rb_noerase = new System.Windows.Forms.RadioButton();
            this.rb_erasesector = new System.Windows.Forms.RadioButton();
            this.rb_eraseall = new System.Windows.Forms.RadioButton();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.hr8bit_group.SuspendLayout();
            this.hr32bit_group.SuspendLayout();
            this.gb_erase.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // hr8bit_group
            // 
            this.hr8bit_group.Controls.Add(this.skip_interrupt_cb);
            this.hr8bit_group.Controls.Add(this.verify_check);
            this.hr8bit_group.Location = new System.Drawing.Point(3, 83);
            this.hr8bit_group.Name = "hr8bit_group";
            this.hr8bit_group.Size = new System.Drawing.Size(420, 90);
            this.hr8bit_group.TabIndex = 2;
            this.hr8bit_group.TabStop = false;
            // 
            // skip_interrupt_cb
            // 
            this.skip_interrupt_cb.AutoSize = true;
            this.skip_interrupt_cb.Location = new System.Drawing.Point(15, 23);
            this.skip_interrupt_cb.Name = "skip_interrupt_cb";
            this.skip_interrupt_cb.Size = new System.Drawing.Size(147, 21);
            this.skip_interrupt_cb.TabIndex = 1;
            this.skip_interrupt_cb.Text = "单步执行跳过中断函数";
            this.skip_interrupt_cb.UseVisualStyleBackColor = true;
            this.skip_interrupt_cb.CheckedChanged += new System.EventHandler(this.skip_interrupt_cb_CheckedChanged);
            // 
            // verify_check
            // 
            this.verify_check.AutoSize = true;
            this.verify_check.Enabled = false;
            this.verify_check.Location = new System.Drawing.Point(15, 23);
            this.verify_check.Name = "verify_check";
            this.verify_check.Size = new System.Drawing.Size(87, 21);
            this.verify_check.TabIndex = 0;
            this.verify_check.Text = "下载后校验";
            this.verify_check.UseVisualStyleBackColor = true;
            this.verify_check.Visible = false;
            this.verify_check.CheckedChanged += new System.EventHandler(this.verify_check_CheckedChanged);
            // 
            // hr32bit_group
            // 
            this.hr32bit_group.Controls.Add(this.debug_cbx);
            this.hr32bit_group.Location = new System.Drawing.Point(3, 3);
            this.hr32bit_group.Name = "hr32bit_group";
            this.hr32bit_group.Size = new System.Drawing.Size(420, 74);
            this.hr32bit_group.TabIndex = 1;
            this.hr32bit_group.TabStop = false;
            this.hr32bit_group.Text = "调试工具";
            // 
            // debug_cbx
            // 
            this.debug_cbx.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.debug_cbx.FormattingEnabled = true;
            this.debug_cbx.Location = new System.Drawing.Point(15, 32);
            this.debug_cbx.Name = "debug_cbx";
            this.debug_cbx.Size = new System.Drawing.Size(147, 25);
            this.debug_cbx.TabIndex = 1;
            this.debug_cbx.SelectedIndexChanged += new System.EventHandler(this.debug_cbx_SelectedIndexChanged);
            // 
            // gb_erase
            // 
            this.gb_erase.Controls.Add(this.cb_downloadconfig);
            this.gb_erase.Controls.Add(this.rb_noerase);
            this.gb_erase.Controls.Add(this.rb_erasesector);
            this.gb_erase.Controls.Add(this.rb_eraseall);
            this.gb_erase.Location = new System.Drawing.Point(3, 179);
            this.gb_erase.Name = "gb_erase";
            this.gb_erase.Size = new System.Drawing.Size(420, 132);
            this.gb_erase.TabIndex = 2;
            this.gb_erase.TabStop = false;
            this.gb_erase.Text = "编程选项";
            // 
            // cb_downloadconfig
            // 
            this.cb_downloadconfig.AutoSize = true;
            this.cb_downloadconfig.Checked = true;
            this.cb_downloadconfig.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cb_downloadconfig.Location = new System.Drawing.Point(6, 103);
            this.cb_downloadconfig.Name = "cb_downloadconfig";
            this.cb_downloadconfig.Size = new System.Drawing.Size(87, 21);
            this.cb_downloadconfig.TabIndex = 3;
            this.cb_downloadconfig.Text = "更新配置字";
            this.cb_downloadconfig.UseVisualStyleBackColor = true;
            this.cb_downloadconfig.CheckedChanged += new System.EventHandler(this.cb_downloadconfig_CheckedChanged);
            // 
            // rb_noerase
            // 
            this.rb_noerase.AutoSize = true;
            this.rb_noerase.Location = new System.Drawing.Point(6, 76);
            this.rb_noerase.Name = "rb_noerase";
            this.rb_noerase.Size = new System.Drawing.Size(62, 21);
            this.rb_noerase.TabIndex = 2;
            this.rb_noerase.Text = "不编程";
            this.rb_noerase.UseVisualStyleBackColor = true;
            this.rb_noerase.CheckedChanged += new System.EventHandler(this.rb_erase_CheckedChanged);
            // 
            // rb_erasesector
            // 
            this.rb_erasesector.AutoSize = true;
            this.rb_erasesector.Location = new System.Drawing.Point(6, 49);
            this.rb_erasesector.Name = "rb_erasesector";
            this.rb_erasesector.Size = new System.Drawing.Size(110, 21);
            this.rb_erasesector.TabIndex = 1;
            this.rb_erasesector.Text = "仅擦除代码区域";
            this.rb_erasesector.UseVisualStyleBackColor = true;
            this.rb_erasesector.CheckedChanged += new System.EventHandler(this.rb_erase_CheckedChanged);
            // 
            // rb_eraseall
            // 
            this.rb_eraseall.AutoSize = true;
            this.rb_eraseall.Checked = true;
            this.rb_eraseall.Location = new System.Drawing.Point(6, 22);
            this.rb_eraseall.Name = "rb_eraseall";
            this.rb_eraseall.Size = new System.Drawing.Size(74, 21);
            this.rb_eraseall.TabIndex = 0;
            this.rb_eraseall.TabStop = true;
            this.rb_eraseall.Text = "全部擦除";
            this.rb_eraseall.UseVisualStyleBackColor = true;
            this.rb_eraseall.CheckedChanged += new System.EventHandler(this.rb_erase_CheckedChanged);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.Controls.Add(this.hr32bit_group);
            this.flowLayoutPanel1.Controls.Add(this.hr8bit_group);
            this.flowLayoutPanel1.Controls.Add(this.gb_erase);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(4, 4);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(637, 360);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // DebugPropertyControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.flowLayoutPanel1);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "DebugPropertyControl";
            this.Size = new System.Drawing.Size(644, 367);
            this.hr8bit_group.ResumeLayout(false);
            this.hr8bit_group.PerformLayout();
            this.hr32bit_group.ResumeLayout(false);
            this.gb_erase.ResumeLayout(false);
            this.gb_erase.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox hr8bit_group;
        private System.Windows.Forms.CheckBox verify_check;
        private System.Windows.Forms.GroupBox hr32bit_group;
        private System.Windows.Forms.ComboBox debug_cbx;
        private System.Windows.Forms.CheckBox skip_interrupt_cb;
        private System.Windows.Forms.GroupBox gb_erase;
        private System.Windows.Forms.RadioButton rb_erasesector;
        private System.Windows.Forms.RadioButton rb_eraseall;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.RadioButton rb_noerase;
        private System.Windows.Forms.CheckBox cb_downloadconfig;

    }
}
