namespace UserInterface
{
    partial class ConditionBreakpointForm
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
            this.gbConfig = new System.Windows.Forms.GroupBox();
            this.layoutConfig = new System.Windows.Forms.FlowLayoutPanel();
            this.cbxSkipInterrupt = new System.Windows.Forms.CheckBox();
            this.cbxPSW = new System.Windows.Forms.CheckBox();
            this.cbxPC = new System.Windows.Forms.CheckBox();
            this.gbComRegEn = new System.Windows.Forms.GroupBox();
            this.cbbComRegType = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cbxComReg = new System.Windows.Forms.CheckBox();
            this.cbxAReg = new System.Windows.Forms.CheckBox();
            this.cbxPCAndCond = new System.Windows.Forms.CheckBox();
            this.gbPSW = new System.Windows.Forms.GroupBox();
            this.nbxNValue = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.nbxZValue = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.nbxOVValue = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.nbxDCValue = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.nbxCValue = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.cbxEnableOV = new System.Windows.Forms.CheckBox();
            this.cbxEnableDC = new System.Windows.Forms.CheckBox();
            this.cbxEnableN = new System.Windows.Forms.CheckBox();
            this.cbxEnableZ = new System.Windows.Forms.CheckBox();
            this.cbxEnableC = new System.Windows.Forms.CheckBox();
            this.gbAReg = new System.Windows.Forms.GroupBox();
            this.tbxARegValue = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.gbComReg = new System.Windows.Forms.GroupBox();
            this.tbxComRegValue = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.tbxComRegAddr = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.gbCount = new System.Windows.Forms.GroupBox();
            this.nbxRegCounter = new System.Windows.Forms.NumericUpDown();
            this.lbComReg = new System.Windows.Forms.Label();
            this.nbxPCCounter = new System.Windows.Forms.NumericUpDown();
            this.label10 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnDefault = new System.Windows.Forms.Button();
            this.tbxMsgText = new System.Windows.Forms.TextBox();
            this.layoutGroup = new System.Windows.Forms.FlowLayoutPanel();
            this.gbConfig.SuspendLayout();
            this.gbComRegEn.SuspendLayout();
            this.gbPSW.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbxNValue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxZValue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxOVValue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxDCValue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxCValue)).BeginInit();
            this.gbAReg.SuspendLayout();
            this.gbComReg.SuspendLayout();
            this.gbCount.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbxRegCounter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxPCCounter)).BeginInit();
            this.SuspendLayout();
            // 
            // gbConfig
            // 
            this.gbConfig.Controls.Add(this.layoutConfig);
            this.gbConfig.Location = new System.Drawing.Point(3, 3);
            this.gbConfig.Name = "gbConfig";
            this.gbConfig.Size = new System.Drawing.Size(355, 123);
            this.gbConfig.TabIndex = 0;
            this.gbConfig.TabStop = false;
            this.gbConfig.Text = "配置字";
            // 
            // layoutConfig
            // 
            this.layoutConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.layoutConfig.Location = new System.Drawing.Point(6, 20);
            this.layoutConfig.Name = "layoutConfig";
            this.layoutConfig.Size = new System.Drawing.Size(343, 97);
            this.layoutConfig.TabIndex = 0;
            // 
            // cbxSkipInterrupt
            // 
            this.cbxSkipInterrupt.Location = new System.Drawing.Point(3, 47);
            this.cbxSkipInterrupt.Name = "cbxSkipInterrupt";
            this.cbxSkipInterrupt.Size = new System.Drawing.Size(156, 16);
            this.cbxSkipInterrupt.TabIndex = 26;
            this.cbxSkipInterrupt.Text = "单步执行跳过中断函数";
            this.cbxSkipInterrupt.UseVisualStyleBackColor = true;
            this.cbxSkipInterrupt.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxPSW
            // 
            this.cbxPSW.Location = new System.Drawing.Point(165, 25);
            this.cbxPSW.Name = "cbxPSW";
            this.cbxPSW.Size = new System.Drawing.Size(156, 16);
            this.cbxPSW.TabIndex = 3;
            this.cbxPSW.Text = "PSW状态断点使能";
            this.cbxPSW.UseVisualStyleBackColor = true;
            this.cbxPSW.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxPC
            // 
            this.cbxPC.Location = new System.Drawing.Point(165, 3);
            this.cbxPC.Name = "cbxPC";
            this.cbxPC.Size = new System.Drawing.Size(156, 16);
            this.cbxPC.TabIndex = 1;
            this.cbxPC.Text = "PC断点使能";
            this.cbxPC.UseVisualStyleBackColor = true;
            this.cbxPC.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // gbComRegEn
            // 
            this.gbComRegEn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbComRegEn.Controls.Add(this.cbbComRegType);
            this.gbComRegEn.Controls.Add(this.label1);
            this.gbComRegEn.Controls.Add(this.cbxComReg);
            this.gbComRegEn.Location = new System.Drawing.Point(3, 69);
            this.gbComRegEn.Name = "gbComRegEn";
            this.gbComRegEn.Size = new System.Drawing.Size(339, 37);
            this.gbComRegEn.TabIndex = 25;
            this.gbComRegEn.TabStop = false;
            // 
            // cbbComRegType
            // 
            this.cbbComRegType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbbComRegType.FormattingEnabled = true;
            this.cbbComRegType.Items.AddRange(new object[] {
            "00:READ",
            "01:READ MATCH",
            "10:WRITE",
            "11:WRITE MATCH"});
            this.cbbComRegType.Location = new System.Drawing.Point(227, 13);
            this.cbbComRegType.Name = "cbbComRegType";
            this.cbbComRegType.Size = new System.Drawing.Size(106, 20);
            this.cbbComRegType.TabIndex = 5;
            this.cbbComRegType.SelectedIndexChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(189, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "类型:";
            // 
            // cbxComReg
            // 
            this.cbxComReg.AutoSize = true;
            this.cbxComReg.Location = new System.Drawing.Point(5, 15);
            this.cbxComReg.Name = "cbxComReg";
            this.cbxComReg.Size = new System.Drawing.Size(132, 16);
            this.cbxComReg.TabIndex = 4;
            this.cbxComReg.Text = "普通寄存器断点使能";
            this.cbxComReg.UseVisualStyleBackColor = true;
            this.cbxComReg.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxAReg
            // 
            this.cbxAReg.Location = new System.Drawing.Point(3, 25);
            this.cbxAReg.Name = "cbxAReg";
            this.cbxAReg.Size = new System.Drawing.Size(156, 16);
            this.cbxAReg.TabIndex = 2;
            this.cbxAReg.Text = "A寄存器断点使能";
            this.cbxAReg.UseVisualStyleBackColor = true;
            this.cbxAReg.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxPCAndCond
            // 
            this.cbxPCAndCond.Location = new System.Drawing.Point(3, 3);
            this.cbxPCAndCond.Name = "cbxPCAndCond";
            this.cbxPCAndCond.Size = new System.Drawing.Size(156, 16);
            this.cbxPCAndCond.TabIndex = 0;
            this.cbxPCAndCond.Text = "PC断点和条件断点与使能";
            this.cbxPCAndCond.UseVisualStyleBackColor = true;
            this.cbxPCAndCond.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // gbPSW
            // 
            this.gbPSW.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbPSW.Controls.Add(this.nbxNValue);
            this.gbPSW.Controls.Add(this.label4);
            this.gbPSW.Controls.Add(this.nbxZValue);
            this.gbPSW.Controls.Add(this.label3);
            this.gbPSW.Controls.Add(this.nbxOVValue);
            this.gbPSW.Controls.Add(this.label6);
            this.gbPSW.Controls.Add(this.nbxDCValue);
            this.gbPSW.Controls.Add(this.label5);
            this.gbPSW.Controls.Add(this.nbxCValue);
            this.gbPSW.Controls.Add(this.label2);
            this.gbPSW.Controls.Add(this.cbxEnableOV);
            this.gbPSW.Controls.Add(this.cbxEnableDC);
            this.gbPSW.Controls.Add(this.cbxEnableN);
            this.gbPSW.Controls.Add(this.cbxEnableZ);
            this.gbPSW.Controls.Add(this.cbxEnableC);
            this.gbPSW.Location = new System.Drawing.Point(14, 158);
            this.gbPSW.Name = "gbPSW";
            this.gbPSW.Size = new System.Drawing.Size(355, 88);
            this.gbPSW.TabIndex = 6;
            this.gbPSW.TabStop = false;
            this.gbPSW.Text = "PSW";
            // 
            // nbxNValue
            // 
            this.nbxNValue.Location = new System.Drawing.Point(95, 61);
            this.nbxNValue.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxNValue.Name = "nbxNValue";
            this.nbxNValue.Size = new System.Drawing.Size(39, 21);
            this.nbxNValue.TabIndex = 15;
            this.nbxNValue.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(78, 65);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(17, 12);
            this.label4.TabIndex = 1;
            this.label4.Text = "N:";
            // 
            // nbxZValue
            // 
            this.nbxZValue.Location = new System.Drawing.Point(95, 38);
            this.nbxZValue.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxZValue.Name = "nbxZValue";
            this.nbxZValue.Size = new System.Drawing.Size(39, 21);
            this.nbxZValue.TabIndex = 11;
            this.nbxZValue.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(78, 42);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(17, 12);
            this.label3.TabIndex = 1;
            this.label3.Text = "Z:";
            // 
            // nbxOVValue
            // 
            this.nbxOVValue.Location = new System.Drawing.Point(296, 38);
            this.nbxOVValue.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxOVValue.Name = "nbxOVValue";
            this.nbxOVValue.Size = new System.Drawing.Size(39, 21);
            this.nbxOVValue.TabIndex = 13;
            this.nbxOVValue.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(273, 42);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(23, 12);
            this.label6.TabIndex = 1;
            this.label6.Text = "OV:";
            // 
            // nbxDCValue
            // 
            this.nbxDCValue.Location = new System.Drawing.Point(295, 15);
            this.nbxDCValue.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxDCValue.Name = "nbxDCValue";
            this.nbxDCValue.Size = new System.Drawing.Size(39, 21);
            this.nbxDCValue.TabIndex = 9;
            this.nbxDCValue.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(272, 19);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(23, 12);
            this.label5.TabIndex = 1;
            this.label5.Text = "DC:";
            // 
            // nbxCValue
            // 
            this.nbxCValue.Location = new System.Drawing.Point(95, 15);
            this.nbxCValue.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxCValue.Name = "nbxCValue";
            this.nbxCValue.Size = new System.Drawing.Size(39, 21);
            this.nbxCValue.TabIndex = 7;
            this.nbxCValue.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(78, 19);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(17, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "C:";
            // 
            // cbxEnableOV
            // 
            this.cbxEnableOV.AutoSize = true;
            this.cbxEnableOV.Location = new System.Drawing.Point(199, 40);
            this.cbxEnableOV.Name = "cbxEnableOV";
            this.cbxEnableOV.Size = new System.Drawing.Size(66, 16);
            this.cbxEnableOV.TabIndex = 12;
            this.cbxEnableOV.Text = "OV 使能";
            this.cbxEnableOV.UseVisualStyleBackColor = true;
            this.cbxEnableOV.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxEnableDC
            // 
            this.cbxEnableDC.AutoSize = true;
            this.cbxEnableDC.Location = new System.Drawing.Point(198, 17);
            this.cbxEnableDC.Name = "cbxEnableDC";
            this.cbxEnableDC.Size = new System.Drawing.Size(66, 16);
            this.cbxEnableDC.TabIndex = 8;
            this.cbxEnableDC.Text = "DC 使能";
            this.cbxEnableDC.UseVisualStyleBackColor = true;
            this.cbxEnableDC.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxEnableN
            // 
            this.cbxEnableN.AutoSize = true;
            this.cbxEnableN.Location = new System.Drawing.Point(13, 63);
            this.cbxEnableN.Name = "cbxEnableN";
            this.cbxEnableN.Size = new System.Drawing.Size(60, 16);
            this.cbxEnableN.TabIndex = 14;
            this.cbxEnableN.Text = "N 使能";
            this.cbxEnableN.UseVisualStyleBackColor = true;
            this.cbxEnableN.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxEnableZ
            // 
            this.cbxEnableZ.AutoSize = true;
            this.cbxEnableZ.Location = new System.Drawing.Point(13, 40);
            this.cbxEnableZ.Name = "cbxEnableZ";
            this.cbxEnableZ.Size = new System.Drawing.Size(60, 16);
            this.cbxEnableZ.TabIndex = 10;
            this.cbxEnableZ.Text = "Z 使能";
            this.cbxEnableZ.UseVisualStyleBackColor = true;
            this.cbxEnableZ.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // cbxEnableC
            // 
            this.cbxEnableC.AutoSize = true;
            this.cbxEnableC.Location = new System.Drawing.Point(13, 17);
            this.cbxEnableC.Name = "cbxEnableC";
            this.cbxEnableC.Size = new System.Drawing.Size(60, 16);
            this.cbxEnableC.TabIndex = 6;
            this.cbxEnableC.Text = "C 使能";
            this.cbxEnableC.UseVisualStyleBackColor = true;
            this.cbxEnableC.CheckedChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // gbAReg
            // 
            this.gbAReg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbAReg.Controls.Add(this.tbxARegValue);
            this.gbAReg.Controls.Add(this.label7);
            this.gbAReg.Controls.Add(this.label14);
            this.gbAReg.Location = new System.Drawing.Point(14, 252);
            this.gbAReg.Name = "gbAReg";
            this.gbAReg.Size = new System.Drawing.Size(355, 42);
            this.gbAReg.TabIndex = 16;
            this.gbAReg.TabStop = false;
            this.gbAReg.Text = "A寄存器";
            // 
            // tbxARegValue
            // 
            this.tbxARegValue.Location = new System.Drawing.Point(63, 14);
            this.tbxARegValue.Name = "tbxARegValue";
            this.tbxARegValue.Size = new System.Drawing.Size(69, 21);
            this.tbxARegValue.TabIndex = 16;
            this.tbxARegValue.TextChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(13, 18);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(47, 12);
            this.label7.TabIndex = 1;
            this.label7.Text = "断点值:";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(135, 18);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(65, 12);
            this.label14.TabIndex = 1;
            this.label14.Text = "(Hex,8Bit)";
            // 
            // gbComReg
            // 
            this.gbComReg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbComReg.Controls.Add(this.tbxComRegValue);
            this.gbComReg.Controls.Add(this.label9);
            this.gbComReg.Controls.Add(this.tbxComRegAddr);
            this.gbComReg.Controls.Add(this.label13);
            this.gbComReg.Controls.Add(this.label12);
            this.gbComReg.Controls.Add(this.label8);
            this.gbComReg.Location = new System.Drawing.Point(14, 300);
            this.gbComReg.Name = "gbComReg";
            this.gbComReg.Size = new System.Drawing.Size(355, 42);
            this.gbComReg.TabIndex = 17;
            this.gbComReg.TabStop = false;
            this.gbComReg.Text = "普通寄存器";
            // 
            // tbxComRegValue
            // 
            this.tbxComRegValue.Location = new System.Drawing.Point(247, 16);
            this.tbxComRegValue.Name = "tbxComRegValue";
            this.tbxComRegValue.Size = new System.Drawing.Size(66, 21);
            this.tbxComRegValue.TabIndex = 18;
            this.tbxComRegValue.TextChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(199, 20);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(47, 12);
            this.label9.TabIndex = 1;
            this.label9.Text = "数  值:";
            // 
            // tbxComRegAddr
            // 
            this.tbxComRegAddr.Location = new System.Drawing.Point(63, 16);
            this.tbxComRegAddr.Name = "tbxComRegAddr";
            this.tbxComRegAddr.Size = new System.Drawing.Size(69, 21);
            this.tbxComRegAddr.TabIndex = 17;
            this.tbxComRegAddr.TextChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(314, 20);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(35, 12);
            this.label13.TabIndex = 1;
            this.label13.Text = "(Hex)";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(135, 20);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(35, 12);
            this.label12.TabIndex = 1;
            this.label12.Text = "(Hex)";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(13, 20);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(47, 12);
            this.label8.TabIndex = 1;
            this.label8.Text = "地  址:";
            // 
            // gbCount
            // 
            this.gbCount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.gbCount.Controls.Add(this.nbxRegCounter);
            this.gbCount.Controls.Add(this.lbComReg);
            this.gbCount.Controls.Add(this.nbxPCCounter);
            this.gbCount.Controls.Add(this.label10);
            this.gbCount.Location = new System.Drawing.Point(14, 348);
            this.gbCount.Name = "gbCount";
            this.gbCount.Size = new System.Drawing.Size(355, 42);
            this.gbCount.TabIndex = 19;
            this.gbCount.TabStop = false;
            this.gbCount.Text = "匹配次数";
            // 
            // nbxRegCounter
            // 
            this.nbxRegCounter.Location = new System.Drawing.Point(247, 16);
            this.nbxRegCounter.Maximum = new decimal(new int[] {
            1024,
            0,
            0,
            0});
            this.nbxRegCounter.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxRegCounter.Name = "nbxRegCounter";
            this.nbxRegCounter.Size = new System.Drawing.Size(69, 21);
            this.nbxRegCounter.TabIndex = 20;
            this.nbxRegCounter.Tag = "1";
            this.nbxRegCounter.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxRegCounter.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            this.nbxRegCounter.KeyDown += new System.Windows.Forms.KeyEventHandler(this.nbxPCCounter_KeyDown);
            // 
            // lbComReg
            // 
            this.lbComReg.AutoSize = true;
            this.lbComReg.Location = new System.Drawing.Point(199, 20);
            this.lbComReg.Name = "lbComReg";
            this.lbComReg.Size = new System.Drawing.Size(47, 12);
            this.lbComReg.TabIndex = 1;
            this.lbComReg.Text = "寄存器:";
            // 
            // nbxPCCounter
            // 
            this.nbxPCCounter.Location = new System.Drawing.Point(63, 16);
            this.nbxPCCounter.Maximum = new decimal(new int[] {
            1024,
            0,
            0,
            0});
            this.nbxPCCounter.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxPCCounter.Name = "nbxPCCounter";
            this.nbxPCCounter.Size = new System.Drawing.Size(69, 21);
            this.nbxPCCounter.TabIndex = 19;
            this.nbxPCCounter.Tag = "1";
            this.nbxPCCounter.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nbxPCCounter.ValueChanged += new System.EventHandler(this.cbxEnableC_CheckedChanged);
            this.nbxPCCounter.KeyDown += new System.Windows.Forms.KeyEventHandler(this.nbxPCCounter_KeyDown);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(13, 20);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(47, 12);
            this.label10.TabIndex = 1;
            this.label10.Text = "PC指针:";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(282, 384);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 23;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(195, 384);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 22;
            this.btnOK.Text = "确定";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnDefault
            // 
            this.btnDefault.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDefault.Location = new System.Drawing.Point(108, 384);
            this.btnDefault.Name = "btnDefault";
            this.btnDefault.Size = new System.Drawing.Size(75, 23);
            this.btnDefault.TabIndex = 21;
            this.btnDefault.Text = "默认值";
            this.btnDefault.UseVisualStyleBackColor = true;
            this.btnDefault.Click += new System.EventHandler(this.btnDefault_Click);
            // 
            // tbxMsgText
            // 
            this.tbxMsgText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tbxMsgText.Location = new System.Drawing.Point(2, 411);
            this.tbxMsgText.Name = "tbxMsgText";
            this.tbxMsgText.ReadOnly = true;
            this.tbxMsgText.Size = new System.Drawing.Size(360, 21);
            this.tbxMsgText.TabIndex = 24;
            // 
            // layoutGroup
            // 
            this.layoutGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.layoutGroup.AutoSize = true;
            this.layoutGroup.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.layoutGroup.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.layoutGroup.Location = new System.Drawing.Point(0, 8);
            this.layoutGroup.Name = "layoutGroup";
            this.layoutGroup.Size = new System.Drawing.Size(0, 0);
            this.layoutGroup.TabIndex = 0;
            // 
            // ConditionBreakpointForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(364, 434);
            this.Controls.Add(this.layoutGroup);
            this.Controls.Add(this.tbxMsgText);
            this.Controls.Add(this.btnDefault);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConditionBreakpointForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "条件断点";
            this.gbConfig.ResumeLayout(false);
            this.gbComRegEn.ResumeLayout(false);
            this.gbComRegEn.PerformLayout();
            this.gbPSW.ResumeLayout(false);
            this.gbPSW.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbxNValue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxZValue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxOVValue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxDCValue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxCValue)).EndInit();
            this.gbAReg.ResumeLayout(false);
            this.gbAReg.PerformLayout();
            this.gbComReg.ResumeLayout(false);
            this.gbComReg.PerformLayout();
            this.gbCount.ResumeLayout(false);
            this.gbCount.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nbxRegCounter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nbxPCCounter)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.GroupBox gbConfig;
        private System.Windows.Forms.GroupBox gbPSW;
        private System.Windows.Forms.GroupBox gbAReg;
        private System.Windows.Forms.GroupBox gbComReg;
        private System.Windows.Forms.GroupBox gbCount;
        private System.Windows.Forms.CheckBox cbxPSW;
        private System.Windows.Forms.CheckBox cbxPC;
        private System.Windows.Forms.CheckBox cbxComReg;
        private System.Windows.Forms.GroupBox gbComRegEn;
        private System.Windows.Forms.CheckBox cbxAReg;
        private System.Windows.Forms.CheckBox cbxPCAndCond;
        private System.Windows.Forms.ComboBox cbbComRegType;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox cbxEnableOV;
        private System.Windows.Forms.CheckBox cbxEnableDC;
        private System.Windows.Forms.CheckBox cbxEnableN;
        private System.Windows.Forms.CheckBox cbxEnableZ;
        private System.Windows.Forms.CheckBox cbxEnableC;
        private System.Windows.Forms.NumericUpDown nbxNValue;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.NumericUpDown nbxZValue;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown nbxCValue;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown nbxOVValue;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.NumericUpDown nbxDCValue;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox tbxARegValue;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox tbxComRegValue;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox tbxComRegAddr;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown nbxRegCounter;
        private System.Windows.Forms.Label lbComReg;
        private System.Windows.Forms.NumericUpDown nbxPCCounter;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnDefault;
        private System.Windows.Forms.TextBox tbxMsgText;
        private System.Windows.Forms.CheckBox cbxSkipInterrupt;
        private System.Windows.Forms.FlowLayoutPanel layoutConfig;
        private System.Windows.Forms.FlowLayoutPanel layoutGroup;
    }
}
