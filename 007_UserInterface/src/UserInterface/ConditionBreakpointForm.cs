/*
 * Edits condition-breakpoint settings held as a 160-bit string of '0'/'1' characters, in which
 * other characters such as spaces are skipped when bits are counted. ObjectBitMap links each
 * control to a bit position and width. The constructor lays out the groups from the ';'-separated
 * fields of debug_config.ConditionState, builds the map, loads the saved hex string into bits (or
 * the default), and then pushes the bits into the controls. Every control's change event calls
 * UpdateUI(true), which writes the control values back into the bits and shows the grouped hex in
 * tbxMsgText. OK encodes the bits as 40 hex digits, sends them to the debug process if one exists,
 * and saves them to the config.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace UserInterface
{
    public partial class ConditionBreakpointForm : Form
    {
        public ConditionBreakpointForm()
        {
            // The designer wires change handlers that can fire here, but UpdateUI returns early
            // because strConditionBitArray and ObjectBitMap are still null.
            InitializeComponent();

            // Runs before the map is built and only decides which controls get a parent; controls
            // left out stay unparented and are not shown.
            SetUI();

            // Positions count only '0'/'1' characters, starting at 0. For example, tbxComRegAddr
            // covers bits 54 to 63 and nbxPCCounter covers bits 118 to 127. UpdateUI skips the
            // leading null entry.
            this.ObjectBitMap = new OBJECT_BIT_MAP[]
            {
                null,
                new OBJECT_BIT_MAP(cbxSkipInterrupt, 0, 1),
                new OBJECT_BIT_MAP(cbxPCAndCond, 6, 1),
                new OBJECT_BIT_MAP(cbxAReg, 14, 1),
                new OBJECT_BIT_MAP(cbxPC, 8, 1),
                new OBJECT_BIT_MAP(cbxPSW, 15, 1),
                new OBJECT_BIT_MAP(cbxComReg, 13, 1),
                new OBJECT_BIT_MAP(cbbComRegType, 11, 2),

                new OBJECT_BIT_MAP(nbxCValue, 31, 1),
                new OBJECT_BIT_MAP(nbxDCValue, 30, 1),
                new OBJECT_BIT_MAP(nbxZValue, 29, 1),
                new OBJECT_BIT_MAP(nbxOVValue, 28, 1),
                new OBJECT_BIT_MAP(nbxNValue, 27, 1),
                new OBJECT_BIT_MAP(cbxEnableC, 26, 1),
                new OBJECT_BIT_MAP(cbxEnableDC, 25, 1),
                new OBJECT_BIT_MAP(cbxEnableZ, 24, 1),
                new OBJECT_BIT_MAP(cbxEnableOV, 23, 1),
                new OBJECT_BIT_MAP(cbxEnableN, 22, 1),

                new OBJECT_BIT_MAP(tbxARegValue, 40, 8),
                new OBJECT_BIT_MAP(tbxComRegAddr, 54, 10),
                new OBJECT_BIT_MAP(tbxComRegValue, 72, 8),

                new OBJECT_BIT_MAP(nbxPCCounter, 118, 10),
                new OBJECT_BIT_MAP(nbxRegCounter, 134, 10),
            };

            string strConditionBreakpoint = debug_config.ConditionBreak;
            // A saved string shorter than 8 characters is treated as absent, so the default bit
            // text is used.
            if (strConditionBreakpoint == null || strConditionBreakpoint.Length < 8)
            {
                this.strConditionBitArray = strDefaultValue.ToCharArray();
            }
            else
            {
                SetConditionBreakpoint(strConditionBreakpoint);
            }

            // Copies the bits into the controls; bIsUpdateUI blocks the change events this raises
            // from writing a half-updated state back.
            UpdateUI(false);

            // Runs last and replaces the designer's fixed captions with Resource strings.
            SetText();
        }

        void SetText()
        {
            gbConfig.Text = Resource.ConfigWord;
            cbxSkipInterrupt.Text = Resource.IgnoreInterrupt;
            cbxPSW.Text = Resource.PSW + Resource.EnableBreakpoint;
            cbxPC.Text = Resource.PC + Resource.EnableBreakpoint;
            label1.Text = Resource.Type;

            cbxComReg.Text = Resource.CommonReg + Resource.EnableBreakpoint;
            cbxAReg.Text = Resource.AReg + Resource.EnableBreakpoint;
            cbxPCAndCond.Text = Resource.PCAndCondition;
            cbxEnableOV.Text = Resource.CBXOV + Resource.Enable;
            cbxEnableDC.Text = Resource.CBXDC + Resource.Enable;
            cbxEnableN.Text = Resource.CBXN + Resource.Enable;
            cbxEnableZ.Text = Resource.CBXZ + Resource.Enable;
            cbxEnableC.Text = Resource.CBXC + Resource.Enable;

            gbAReg.Text = Resource.AReg;
            label7.Text = Resource.BreakValue;

            gbComReg.Text = Resource.CommonReg;
            label9.Text = Resource.Value;
            label8.Text = Resource.Address;

            gbCount.Text = Resource.Count;
            lbComReg.Text = Resource.Register;
            label10.Text = Resource.PCCounter;

            btnCancel.Text = Resource.B_Cancel;
            btnOK.Text = Resource.B_OK;
            btnDefault.Text = Resource.DefaultValue;
            this.Text = Resource.ConditionBreakpoint;
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so SetUI can read
        /// ConditionState.
        /// </summary>
        Configuration.DebugConfig debug_config = new Configuration.DebugConfig();

        /// <summary>
        /// Field index 8 of ConditionState turns the skip-interrupt option on; if the field is
        /// missing or "0" the result is None, otherwise bit 0 (cbxSkipInterrupt) selects Skip or
        /// Debug.
        /// </summary>
        public DebugInterruptState GetInterrputState()
        {
            string[] strs = debug_config.ConditionState.Split(';');
            if (strs.Length < 9 || strs[8] == "0")
            {
                return DebugInterruptState.None;
            }

            if (GetBitValue(0) == 1)
            {
                return DebugInterruptState.SkipInterrupt;
            }
            else
            {
                return DebugInterruptState.DebugInterrupt;
            }
        }

        /// <summary>
        /// Fields 5 to 9 of ConditionState select the optional groups, and the form and gbConfig
        /// heights shrink for each omitted group so no gap remains.
        /// </summary>
        public void SetUI()
        {
            string[] strs = debug_config.ConditionState.Split(';');
            // With fewer than 9 fields, every group is shown except cbxSkipInterrupt, and no
            // height is adjusted.
            if (strs.Length < 9)
            {
                layoutConfig.Controls.Add(cbxPC);
                layoutConfig.Controls.Add(cbxAReg);
                layoutConfig.Controls.Add(cbxPSW);
                layoutConfig.Controls.Add(gbComRegEn);

                this.Controls.Add(tbxMsgText);
                this.Controls.Add(btnDefault);
                this.Controls.Add(btnOK);
                this.Controls.Add(btnCancel);

                layoutGroup.Controls.Add(gbConfig);
                layoutGroup.Controls.Add(gbPSW);
                layoutGroup.Controls.Add(gbAReg);
                layoutGroup.Controls.Add(gbComReg);
                layoutGroup.Controls.Add(gbCount);
                return;
            }

            layoutGroup.Controls.Add(gbConfig);

            layoutConfig.Controls.Add(cbxPC);
            int iLayoutConfigLength = 1;
            // Field 7 enables the PSW checkbox and its group; without it the form loses the PSW
            // group's space.
            if (strs[7] == "1")
            {
                layoutConfig.Controls.Add(cbxPSW);

                layoutGroup.Controls.Add(gbPSW);

                iLayoutConfigLength++;
            }
            else
            {
                this.Height -= 90;
            }
            // Field 6 enables the A-register checkbox and group.
            if (strs[6] == "1")
            {
                layoutConfig.Controls.Add(cbxAReg);

                layoutGroup.Controls.Add(gbAReg);

                iLayoutConfigLength++;
            }
            else
            {
                this.Height -= 44;
            }
            // Field 8 only adds the checkbox, so it changes no group height.
            if (strs[8] == "1")
            {
                layoutConfig.Controls.Add(cbxSkipInterrupt);
                iLayoutConfigLength++;
            }
            if (strs[5] == "1")
            {
                layoutConfig.Controls.Add(gbComRegEn);

                layoutGroup.Controls.Add(gbComReg);
            }
            else
            {
                // Without field 5, gbConfig loses the 37-pixel gbComRegEn row and the form also
                // loses the gbComReg group.
                this.gbConfig.Height -= 37;
                this.Height -= 37;
                this.Height -= 44;
            }

            // The count group stays when field 9 is missing or is anything but "0".
            if (strs.Length < 10 || strs[9] != "0")
            {
                layoutGroup.Controls.Add(gbCount);
            }
            else
            {
                this.Height -= 44;
            }

            // Checkboxes sit two per row, and gbConfig is sized for two rows. Counts of 1 or 2
            // give (2 - 1) * 18 = 18 pixels removed, while 3 or 4 give (2 - 2) * 18 = 0.
            int iTemp = (2 - (iLayoutConfigLength + 1) / 2) * 18;
            this.gbConfig.Height -= iTemp;
            this.Height -= iTemp;
            
        }


        /// <summary>
        /// 160 bits encode to 40 hex digits, as GetConditionString reads 4 bits per digit.
        /// </summary>
        const int iMaxBitLen = 160;

        /// <summary>
        /// Holds 40 groups of 4 bits separated by spaces, which the bit readers skip. Bit 8, the
        /// third group's first character, is 1, and the map ties bit 8 to cbxPC.
        /// </summary>
        static string strDefaultValue = "0000 0000 1000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 ";

        /// <summary>
        /// Builds a whole form, which reads the config and lays out controls, only to encode the
        /// default. For example, the result starts with "0080".
        /// </summary>
        public static string GetDefaultConditionBreak()
        {
            ConditionBreakpointForm form = new ConditionBreakpointForm();
            form.strConditionBitArray = strDefaultValue.ToCharArray();
            return form.GetConditionString(false);
        }
        /// <summary>
        /// 将条件断点编码成字符串
        /// </summary>
        /// <param name="bIsTest">true:测试使用，每隔4Bit插入空格 false:实际编码的值</param>
        /// <returns></returns>
        private string GetConditionString(bool bIsTest)
        {
            // Without bits, the result is an empty string instead of a string of zeros.
            if (strConditionBitArray == null)
            {
                return "";
            }
            string strConvert = "0123456789ABCDEF";
            string strValue = "";
            // Each step reads 4 bits, most significant first, into one hex digit; in test mode a
            // space goes before every fourth digit, for example "0080 0000 ...". Bits past the end
            // of the array read as 0.
            for (int i = 0; i < iMaxBitLen; i += 4)
            {
                if (bIsTest && i > 0 && i / 4 % 4 == 0)
                {
                    strValue += " ";
                }
                int iTemp = GetValue(i, 4);
                if (iTemp < strConvert.Length)
                {
                    strValue += strConvert.Substring(iTemp, 1);
                }
                else
                {
                    strValue += "?";
                }
            }

            return strValue;
        }


        /// <summary>
        /// 根据UI控制项位置，得到对应的bit值，即第几个bit
        /// </summary>
        /// <param name="iPos">UI控制项位置</param>
        /// <returns>指定位值</returns>
        private int GetBitValue(int iPos)
        {
            // Scans the whole array for each call and counts only '0'/'1' characters, so the
            // spaced default text and the unspaced parsed text address the same bits.
            if (strConditionBitArray == null)
            {
                return 0;
            }

            int iData = -1;
            for (int i = 0; i < strConditionBitArray.Length; i++)
            {
                char strTemp = strConditionBitArray[i];
                if (strTemp == '0' || strTemp == '1')
                {
                    iData++;
                    if (iData == iPos)
                    {
                        if (strTemp == '1')
                        {
                            return 1;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
            }

            // A position past the last bit reads as 0.
            return 0;
        }

        /// <summary>
        /// Bit iPos is the most significant bit. For example, bits 11 and 12 holding 1 and 0 give
        /// 2, which selects combo item "10:WRITE".
        /// </summary>
        private int GetValue(int iPos, int iLen)
        {
            int iValue = 0;
            for (int i = 0; i < iLen; i++)
            {
                iValue <<= 1;
                if (GetBitValue(i + iPos) != 0)
                {
                    iValue++;
                }
            }

            return iValue;
        }

        /// <summary>
        /// Uses the same counting as GetBitValue; a position past the end is ignored without error.
        /// </summary>
        private void SetBitValue(int iPos, int iValue)
        {
            if (strConditionBitArray == null)
            {
                return;
            }
            int iData = -1;
            for (int i = 0; i < strConditionBitArray.Length; i++)
            {
                char strTemp = strConditionBitArray[i];
                if (strTemp == '0' || strTemp == '1')
                {
                    iData++;
                    if (iData == iPos)
                    {
                        if (iValue == 0)
                        {
                            strConditionBitArray[i] = '0';
                        }
                        else
                        {
                            strConditionBitArray[i] = '1';
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes from the lowest bit, at iPos + iLen - 1, upward; bits of iValue above iLen are
        /// dropped. For example, SetValue(11, 2, 3) sets bits 11 and 12 to 1.
        /// </summary>
        private void SetValue(int iPos, int iLen, int iValue)
        {
            for (int i = iLen - 1; i >= 0; i--)
            {
                SetBitValue(i + iPos, iValue % 2);
                iValue /= 2;
            }
        }

        /// <summary>
        /// Guards against re-entry, because setting a control's value raises the same change event
        /// that calls UpdateUI.
        /// </summary>
        bool bIsUpdateUI = false;

        /// <summary>
        /// Can contain spaces when taken from strDefaultValue; the text parsed from hex has none.
        /// </summary>
        char[] strConditionBitArray;

        OBJECT_BIT_MAP[] ObjectBitMap;

        /// <summary>
        /// With bIn true, control values are written into the bits; with false, the bits are loaded
        /// into the controls.
        /// </summary>
        private void UpdateUI(bool bIn)
        {
            if (strConditionBitArray == null)
            {
                return;
            }
            if (ObjectBitMap == null)
            {
                return;
            }

            if (bIsUpdateUI)
            {
                return;
            }
            bIsUpdateUI = true;

            foreach (OBJECT_BIT_MAP bitMap in ObjectBitMap)
            {
                if (bitMap == null || bitMap.obj == null)
                {
                    continue;
                }

                CheckBox checkBox = bitMap.obj as CheckBox;
                if (checkBox != null)
                {
                    if (bIn)
                    {
                        int iValue = checkBox.Checked ? 1 : 0;
                        SetValue(bitMap.iPos, bitMap.iLen, iValue);
                    }
                    else
                    {
                        int iValue = GetValue(bitMap.iPos, bitMap.iLen);
                        checkBox.Checked = iValue != 0;
                    }
                }
                NumericUpDown upDown = bitMap.obj as NumericUpDown;
                if (upDown != null)
                {
                    if (bIn)
                    {
                        int iValue = 0;
                        try
                        {
                            iValue = decimal.ToInt32(upDown.Value);
                            // Tag "1" marks a counter shown 1-based but stored 0-based, so a shown
                            // 1024 is stored as 1023 and fits the 10-bit field.
                            if (upDown.Tag != null && upDown.Tag.ToString() == "1")
                            {
                                iValue--;
                            }
                            // Clamping first and then throwing sends control to the catch block,
                            // which writes the clamped value back to the control.
                            if (iValue < bitMap.iMin)
                            {
                                iValue = bitMap.iMin;
                                throw (new Exception("minimum"));
                            }
                            if (iValue > bitMap.iMax)
                            {
                                iValue = bitMap.iMax;
                                throw (new Exception("maximum"));
                            }
                        }
                        catch (Exception)
                        {
                            if (upDown.Tag != null && upDown.Tag.ToString() == "1")
                            {
                                // Setting Value raises ValueChanged, but UpdateUI returns at once
                                // while bIsUpdateUI is set.
                                upDown.Value = iValue + 1;
                            }
                            else
                            {
                                upDown.Value = iValue;
                            }
                            upDown.Select();
                        }

                        // Runs whether or not the value was clamped, so the bits always get an
                        // in-range value.
                        SetValue(bitMap.iPos, bitMap.iLen, iValue);
                    }
                    else
                    {
                        int iValue = GetValue(bitMap.iPos, bitMap.iLen);
                        if (upDown.Tag != null && upDown.Tag.ToString() == "1")
                        {
                            upDown.Value = iValue + 1;
                        }
                        else
                        {
                            upDown.Value = iValue;
                        }
                    }
                }

                TextBox textBox = bitMap.obj as TextBox;
                if (textBox != null)
                {
                    if (bIn)
                    {
                        int iValue = 0;
                        try
                        {
                            if (textBox.Text.Length > 0)
                            {
                                // When the text is not valid hex, Convert throws before assigning,
                                // so iValue stays 0 and the box is rewritten as "0".
                                iValue = Convert.ToInt32(textBox.Text, 16);
                            }
                            if (iValue < bitMap.iMin)
                            {
                                iValue = bitMap.iMin;
                                throw (new Exception("minimum"));
                            }
                            if (iValue > bitMap.iMax)
                            {
                                iValue = bitMap.iMax;
                                throw (new Exception("maximum。"));
                            }

                        }
                        catch (Exception)
                        {
                            // Rewrites the box as uppercase hex and selects it so the user can
                            // retype.
                            textBox.Text = iValue.ToString("X");
                            textBox.SelectAll();
                        }
                        SetValue(bitMap.iPos, bitMap.iLen, iValue);
                    }
                    else
                    {
                        int iValue = GetValue(bitMap.iPos, bitMap.iLen);
                        textBox.Text = iValue.ToString("X");
                    }

                }

                ComboBox comboBox = bitMap.obj as ComboBox;
                if (comboBox != null)
                {
                    if (bIn)
                    {
                        // The four combo items match the four values of the 2-bit field.
                        int iValue = comboBox.SelectedIndex;
                        SetValue(bitMap.iPos, bitMap.iLen, iValue);
                    }
                    else
                    {
                        int iValue = GetValue(bitMap.iPos, bitMap.iLen);
                        // Values 0 to 3 from the 2-bit field always fall within the four items.
                        comboBox.SelectedIndex = iValue;
                    }
                }
            }

            bIsUpdateUI = false;

            // Shows the result of each update as spaced hex.
            tbxMsgText.Text = GetConditionString(true);
        }


        /// <summary>
        /// Turns each hex digit into four bit characters and skips any other character. For
        /// example, "8A" becomes "10001010", and "8-A" gives the same result.
        /// </summary>
        void SetConditionBreakpoint(string strBP)
        {
            string strSetValue = "";

            string[] ConvertTable = new string[]{
                "0000","0001","0010","0011",
                "0100","0101","0110","0111",
                "1000","1001","1010","1011",
                "1100","1101","1110","1111",
            };

            foreach (char cTemp in strBP)
            {
                int iValue = -1;
                if (cTemp >= '0' && cTemp <= '9')
                {
                    iValue = cTemp - '0';
                }
                else if (cTemp >= 'A' && cTemp <= 'F')
                {
                    iValue = (cTemp - 'A') + 0xA;
                }
                else if (cTemp >= 'a' && cTemp <= 'f')
                {
                    iValue = (cTemp - 'a') + 0xA;
                }
                if (iValue >= 0)
                {
                    strSetValue += ConvertTable[iValue];
                }
            }

            strConditionBitArray = strSetValue.ToCharArray();
        }

        private void btnDefault_Click(object sender, EventArgs e)
        {
            // Replaces the bits, then reloads every control; the change events this raises are
            // blocked by the guard.
            strConditionBitArray = strDefaultValue.ToCharArray();

            UpdateUI(false);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Captures the latest control state before encoding.
            UpdateUI(true);

            if (draleLia.iDebugEngine.Utils.Instance.IDebugProcess != null)
            {
                WeldeLia.Metadata mtd = new WeldeLia.Metadata();
                // When the state is None, no DebugInterrupt metadata is set.
                DebugInterruptState dis = GetInterrputState();
                if (dis == DebugInterruptState.SkipInterrupt)
                    mtd.SetMetadata("DebugInterrupt", false);
                else if (dis == DebugInterruptState.DebugInterrupt)
                    mtd.SetMetadata("DebugInterrupt", true);

                string strConditionBreakpoint = GetConditionString(false);
                mtd.SetMetadata("ConditionBreakpoint", strConditionBreakpoint);

                int ret = draleLia.iDebugEngine.Utils.Instance.IDebugProcess.SetMetadata(mtd);
                // The config is saved and the dialog closes only when the debug process accepts
                // the metadata; on failure the process's message is shown and the dialog stays
                // open.
                if (ret == WeldeLia.iConstants.S_OK)
                {
                    debug_config.ConditionBreak = strConditionBreakpoint;
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    string strMsgText;
                    draleLia.iDebugEngine.Utils.Instance.IDebugProcess.GetMessageInfo(ret, out strMsgText);
                    MessageBox.Show(strMsgText);
                }
            }
            else
            {
                // Without a debug process, the setting is only saved to the config.
                debug_config.ConditionBreak = GetConditionString(false);
                this.DialogResult = DialogResult.OK;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Serves as the shared change handler for every mapped control, so any edit re-encodes all
        /// the bits.
        /// </summary>
        private void cbxEnableC_CheckedChanged(object sender, EventArgs e)
        {
            UpdateUI(true);
        }

        private void nbxPCCounter_KeyDown(object sender, KeyEventArgs e)
        {
            NumericUpDown obj = sender as NumericUpDown;
            if (obj == null)
            {
                return;
            }
            if (mValueChengedHandler == null)
            {
                mValueChengedHandler = new System.EventHandler(this.cbxEnableC_CheckedChanged);
            }
            // Queues the update to run after the current key message has been handled, so the bits
            // are re-synced after keyboard edits as well.
            obj.BeginInvoke(mValueChengedHandler);
        }

        /// <summary>
        /// Created once on first use and then reused for later keystrokes.
        /// </summary>
        private System.EventHandler mValueChengedHandler;
    }
}
