/*
 * A modal dialog for choosing one device from a drop-down list. InitializeContent must run after
 * construction and before the dialog is shown, because it fills the list and the lookup table that
 * Connect reads. Pressing Connect stores the chosen DeviceInfo in
 * Utils.Instance.ConnectedDeviceInfo. On any close, Utils.Instance.UserCancel is set to true
 * unless Connect was pressed.
 */
using WeldeLia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace draleLia.iDebugEngine
{
    public class DeviceConnection : Form
    {
        /// <summary>
        /// Maps each device's Index to its DeviceInfo. A duplicate Index makes Dictionary.Add
        /// throw.
        /// </summary>
        Dictionary<int, DeviceInfo> iDeviceInfos;

        bool connect;

        private IContainer components = null;
        private ComboBox DeviceNames;
        private Button Connect;
        private Button Cancel;
        private Label label1;

        public DeviceConnection()
        {
            InitializeComponent();
        }

        public void InitializeContent(DeviceInfo[] iDeviceInfo)
        {
            iDeviceInfos = new Dictionary<int, DeviceInfo>();
            foreach (DeviceInfo stcDeviceInfo in iDeviceInfo)
            {
                // Items.Insert throws if Index is greater than the current item count, so indices
                // must arrive in an order that never skips past the end of the list.
                DeviceNames.Items.Insert(stcDeviceInfo.Index, stcDeviceInfo.Name);
                iDeviceInfos.Add(stcDeviceInfo.Index, stcDeviceInfo);
            }
            // With an empty array the list has no items, and this assignment throws.
            DeviceNames.SelectedIndex = 0;
            Connect.Text = "连接";
            Cancel.Text = "取消";
            label1.Text = "选择设备:";
            Text = "设备连接";
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            connect = true;
            int iIndex = DeviceNames.SelectedIndex;
            // Uses the combo position as the dictionary key, which only finds the right device
            // when each item sits at its own Index.
            Utils.Instance.ConnectedDeviceInfo = iDeviceInfos[iIndex];

            Close();
        }

        private void DeviceConnection_FormClosed(object sender, FormClosedEventArgs e)
        {
            // FormClosed fires for Connect, Cancel and the window's close box alike.
            Utils.Instance.UserCancel = !connect;
        }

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
            this.DeviceNames = new ComboBox();
            this.Connect = new Button();
            this.Cancel = new Button();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // DeviceNames
            // 
            this.DeviceNames.DropDownStyle = ComboBoxStyle.DropDownList;
            this.DeviceNames.FormattingEnabled = true;
            this.DeviceNames.Location = new Point(82, 15);
            this.DeviceNames.Name = "DeviceNames";
            this.DeviceNames.Size = new Size(170, 20);
            this.DeviceNames.TabIndex = 0;
            // 
            // Connect
            // 
            this.Connect.Location = new Point(86, 50);
            this.Connect.Name = "Connect";
            this.Connect.Size = new Size(75, 23);
            this.Connect.TabIndex = 1;
            this.Connect.UseVisualStyleBackColor = true;
            this.Connect.Click += new EventHandler(this.Connect_Click);
            // 
            // Cancel
            // 
            this.Cancel.DialogResult = DialogResult.Cancel;
            this.Cancel.Location = new Point(176, 50);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new Size(75, 23);
            this.Cancel.TabIndex = 2;
            this.Cancel.UseVisualStyleBackColor = true;
            this.Cancel.Click += new EventHandler(this.Cancel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 18);
            this.label1.Name = "label1";
            this.label1.Size = new Size(59, 12);
            this.label1.TabIndex = 3;
            this.label1.Text = "选择设备:";
            // 
            // DeviceConnection
            // 
            this.AcceptButton = this.Connect;
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.Cancel;
            this.ClientSize = new Size(274, 82);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.Connect);
            this.Controls.Add(this.DeviceNames);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DeviceConnection";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "设备连接";
            this.FormClosed += new FormClosedEventHandler(this.DeviceConnection_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
