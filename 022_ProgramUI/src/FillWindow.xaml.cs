/*
 * Fill dialog that asks for a start word address, an end word address and a hex fill value. The
 * inputs are checked against the chip's ROM size and the instruction width. When all checks pass,
 * DialogResult is set true and the caller reads BegAddr, EndAddr and the zero-padded FillString.
 * The fields are updated during checking, so their values are only meaningful after a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ProgramUI
{
    /// <summary>
    /// FillWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FillWindow : Window
    {
        private DataFormat dataFor = new DataFormat();

        private int begAddr;
        private int endAddr;
        private int maxAddr;

        private string fillString;

        /// <summary>
        /// 2 means 4 hex digits per word and 4 means 8; any other value leaves the allowed length
        /// at 0, so every fill value is rejected as too long.
        /// </summary>
        private int  instucType;

        public FillWindow(int chipRomSize, int instucType)
        {
            InitializeComponent();

            begAddr = 0;
            endAddr = 0;
            // The highest valid word address, e.g. a ROM size of 0x800 gives 0x7FF.
            maxAddr = chipRomSize - 1;
            fillString = "";

            this.instucType = instucType;
        }

        public int  BegAddr
        {
            get { return begAddr; }
             
        }

        public int  EndAddr
        {
            get { return endAddr; }
            
        }

        public string  FillString
        {
            get { return fillString; }
           
        }

        public int MaxAddr
        {
            get { return maxAddr; }
        }


        private void btn_Fill_Click(object sender, RoutedEventArgs e)
        {
            string strbeg = tb_begAddr.Text.Trim();
            string strend = tb_endAddr.Text.Trim();

            try
            {
                // Both addresses are parsed as hex; a non-hex or empty entry throws, the message
                // is shown, and the dialog stays open.
                begAddr = Convert.ToInt32(strbeg, 16);
                endAddr = Convert.ToInt32(strend, 16);
            }
            catch (Exception)
            {
                MessageBox.Show("填充地址格式不正确。", "错误");
                return;
            }
            fillString = tb_fillString.Text.Trim();
            if (fillString == "" || (!dataFor.IsValidCharHex(fillString.ToUpper())))
            {
                MessageBox.Show("填充数据格式不正确。", "错误");
                return;
            }

            int  length = 0;

            if (instucType == 2)        //2 指令 //4数据  //填充数据格式 4 位数据 8位指令
            {
                length = 4;
            }
            else if (instucType == 4)
            {
                length = 8;
            }

            // An optional "0x" prefix is removed before the length check, so "0x1F" counts as 2
            // digits.
            if (fillString.Length > 2)
                if (fillString.Substring(0, 2).ToUpper() == "0X")      //判断是否开始有 0x
                {
                    fillString = fillString.Substring(2, fillString.Length - 2);
                }
            if (fillString == "")         //判断字符串长度
            {
                MessageBox.Show("填充数据为空。", "错误");
                return;
            }
            if (fillString.Length > length) //有效位数
            {
                MessageBox.Show("填充数据超出范围。", "错误");
                return;
            }
            // Pads to the full word width, e.g. "1F" with type 2 becomes "001F".
            fillString = fillString.PadLeft(length, '0');     //左边填充为 '0'

            // The range is inclusive, so equal start and end addresses fill a single word.
            if (begAddr > endAddr)
            {
                MessageBox.Show("起始地址必须小于等于结束地址。", "错误");
                return;
            }
            if (endAddr > maxAddr)
            {
                MessageBox.Show("结束地址必须小于等于最大地址。", "错误");
                return;
            }

            this.DialogResult = true;
        }

        private void btn_CancelFill_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.textBlock1.Text = "起始地址(字):  0x";
            this.textBlock2.Text = "结束地址(字):  0x";
            this.textBlock3.Text = "填充数据(字):  0x";
        }

    }
}
