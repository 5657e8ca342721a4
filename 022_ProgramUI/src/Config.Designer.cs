namespace ProgramUI
{
    partial class Config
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

        private void InitializeComponent()
        {
            this.propertyGrid_Config = new System.Windows.Forms.PropertyGrid();
            this.btn_ReadConfig = new System.Windows.Forms.Button();
            this.btn_DownloadConfig = new System.Windows.Forms.Button();
            this.encryptinfo = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // propertyGrid_Config
            // 
            this.propertyGrid_Config.Location = new System.Drawing.Point(5, 5);
            this.propertyGrid_Config.Name = "propertyGrid_Config";
            this.propertyGrid_Config.Size = new System.Drawing.Size(340, 346);
            this.propertyGrid_Config.TabIndex = 0;
            // 
            // btn_ReadConfig
            // 
            this.btn_ReadConfig.Location = new System.Drawing.Point(64, 390);
            this.btn_ReadConfig.Name = "btn_ReadConfig";
            this.btn_ReadConfig.Size = new System.Drawing.Size(75, 23);
            this.btn_ReadConfig.TabIndex = 1;
            this.btn_ReadConfig.Text = "读取配置字";
            this.btn_ReadConfig.UseVisualStyleBackColor = true;
            this.btn_ReadConfig.Click += new System.EventHandler(this.btn_ReadConfig_Click);
            // 
            // btn_DownloadConfig
            // 
            this.btn_DownloadConfig.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btn_DownloadConfig.Location = new System.Drawing.Point(211, 390);
            this.btn_DownloadConfig.Name = "btn_DownloadConfig";
            this.btn_DownloadConfig.Size = new System.Drawing.Size(75, 23);
            this.btn_DownloadConfig.TabIndex = 2;
            this.btn_DownloadConfig.Text = "下载配置字";
            this.btn_DownloadConfig.UseVisualStyleBackColor = true;
            this.btn_DownloadConfig.Click += new System.EventHandler(this.btn_DownloadConfig_Click);
            // 
            // encryptinfo
            // 
            this.encryptinfo.AutoSize = true;
            this.encryptinfo.Location = new System.Drawing.Point(5, 363);
            this.encryptinfo.Name = "encryptinfo";
            this.encryptinfo.Size = new System.Drawing.Size(0, 12);
            this.encryptinfo.TabIndex = 3;
            // 
            // Config
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(352, 425);
            this.Controls.Add(this.encryptinfo);
            this.Controls.Add(this.btn_DownloadConfig);
            this.Controls.Add(this.btn_ReadConfig);
            this.Controls.Add(this.propertyGrid_Config);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 360);
            this.Name = "Config";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Form1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Config_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PropertyGrid propertyGrid_Config;
        private System.Windows.Forms.Button btn_ReadConfig;
        private System.Windows.Forms.Button btn_DownloadConfig;
        private System.Windows.Forms.Label encryptinfo;
    }
}
