namespace LinkServer
{
    partial class CommT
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
            this.LoadFirmwareStart = new System.Windows.Forms.Button();
            this.Hand = new System.Windows.Forms.Button();
            this.LoadFirmware = new System.Windows.Forms.Button();
            this.ChangeDevice = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LoadFirmwareStart
            // 
            this.LoadFirmwareStart.Location = new System.Drawing.Point(25, 64);
            this.LoadFirmwareStart.Name = "LoadFirmwareStart";
            this.LoadFirmwareStart.Size = new System.Drawing.Size(104, 30);
            this.LoadFirmwareStart.TabIndex = 0;
            this.LoadFirmwareStart.Text = "开始更新固件";
            this.LoadFirmwareStart.UseVisualStyleBackColor = true;
            this.LoadFirmwareStart.Click += new System.EventHandler(this.LoadFirmwareStart_Click);
            // 
            // Hand
            // 
            this.Hand.Location = new System.Drawing.Point(25, 28);
            this.Hand.Name = "Hand";
            this.Hand.Size = new System.Drawing.Size(55, 30);
            this.Hand.TabIndex = 1;
            this.Hand.Text = "握手";
            this.Hand.UseVisualStyleBackColor = true;
            this.Hand.Click += new System.EventHandler(this.Hand_Click);
            // 
            // LoadFirmware
            // 
            this.LoadFirmware.Location = new System.Drawing.Point(25, 101);
            this.LoadFirmware.Name = "LoadFirmware";
            this.LoadFirmware.Size = new System.Drawing.Size(75, 28);
            this.LoadFirmware.TabIndex = 2;
            this.LoadFirmware.Text = "发送新固件";
            this.LoadFirmware.UseVisualStyleBackColor = true;
            this.LoadFirmware.Click += new System.EventHandler(this.LoadFirmware_Click);
            // 
            // ChangeDevice
            // 
            this.ChangeDevice.Location = new System.Drawing.Point(99, 28);
            this.ChangeDevice.Name = "ChangeDevice";
            this.ChangeDevice.Size = new System.Drawing.Size(95, 29);
            this.ChangeDevice.TabIndex = 3;
            this.ChangeDevice.Text = "切换设备类";
            this.ChangeDevice.UseVisualStyleBackColor = true;
            this.ChangeDevice.Click += new System.EventHandler(this.ChangeDevice_Click);
            // 
            // CommT
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(596, 402);
            this.Controls.Add(this.ChangeDevice);
            this.Controls.Add(this.LoadFirmware);
            this.Controls.Add(this.Hand);
            this.Controls.Add(this.LoadFirmwareStart);
            this.Name = "CommT";
            this.Text = "通信测试";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button LoadFirmwareStart;
        private System.Windows.Forms.Button Hand;
        private System.Windows.Forms.Button LoadFirmware;
        private System.Windows.Forms.Button ChangeDevice;
    }
}
