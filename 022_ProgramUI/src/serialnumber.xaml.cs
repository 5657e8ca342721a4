/*
 * A dialog for editing one serial-number setting: whether it is enabled, a hex start address, a
 * length in bytes, an increment and a hex initial value. The constructor copies the current values
 * and the memory layout (flash top, EEPROM start and size) into fields, and Serial_Loaded shows
 * them in the text boxes. but_SetSeq_Click parses the edits and checks them against that layout.
 * Only when every check passes does it store the padded initial value and set DialogResult to
 * true, while cancelling sets it to false; the results are read back through the public
 * properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ProgramUI
{
    /// <summary>
    /// SerialNumber.xaml 的交互逻辑
    /// </summary>
    public partial class SerialNumber : Window
    {
        /// <summary>
        /// The fields are filled before InitializeComponent, and Serial_Loaded, not the
        /// constructor, copies them into the controls.
        /// </summary>
        public SerialNumber(bool isSetSerial, int serialtAddr, int serialLength,
            string serialDataStr, int serialIncrease,int maxAddr_Rom,int size_EE,int startAddr_EE)
        {
            this.isSetSerial = isSetSerial;
            this.serialAddr = serialtAddr;
            this.serialLength = serialLength;
            this.serialDataStr = serialDataStr;
            this.serialIncrease = serialIncrease;
            this.maxAddr_Rom = maxAddr_Rom;
            this.size_EE = size_EE;
            this.startAddr_EE = startAddr_EE;
            format = new DataFormat();
            InitializeComponent();
        }
        private bool isSetSerial;
        public bool IsSetSerial
        {
            get { return isSetSerial; }
            set { isSetSerial = value; }
        }
        private int serialAddr;
        public int SerialtAddr
        {
            get { return serialAddr; }
            set { serialAddr = value; }
        }
        private int serialLength;
        public int SerialLength
        {
            get { return serialLength; }
            set { serialLength = value; }
        }
        private string serialDataStr;
        public string SerialDataStr
        {
            get { return serialDataStr; }
            set { serialDataStr = value; }
        }
        private byte[] serialData;
        public byte[] SerialData
        {
            get { return serialData; }
            set { serialData = value; }
        }
        private int serialIncrease;
        public int SerialIncrease
        {
            get { return serialIncrease; }
            set { serialIncrease = value; }
        }
        private int maxAddr_Rom;//FLASH最大地址
        private int size_EE;//EEPROM大小
        /// <summary>
        /// This is the first EEPROM address; when size_EE is above zero, the accepted ranges are
        /// [0, maxAddr_Rom) and [startAddr_EE, startAddr_EE + size_EE).
        /// </summary>
        private int startAddr_EE;
        private DataFormat format;
        private void but_SetSeq_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox state is stored before any check, so it is kept even when a later check
            // rejects the input; the numeric fields are likewise overwritten one by one as their
            // own checks pass.
            if (this.checkBox_serial.IsChecked == true)
                isSetSerial = true;
            else
                isSetSerial = false;

            //检查字符合法性
            if (!format.IsValidCharHex(this.tb_Addr.Text.ToUpper()))
            {
                MessageBox.Show("地址格式不正确。", "错误");
                return;
            }
            if (!format.IsValidChar(this.tb_Length.Text))
            {
                MessageBox.Show("长度格式不正确。", "错误");
                return;
            }
            if (!format.IsValidChar(this.tb_Increase.Text))
            {
                MessageBox.Show("增量格式不正确。", "错误");
                return;
            }
            if (!format.IsValidCharHex(this.tb_Data.Text.ToUpper()))
            {
                MessageBox.Show("初始值格式不正确。", "错误");
                return;
            }

            try
            {
                // Empty or non-numeric text, or a value beyond Int32, throws here and is reported
                // with the maximum-length message.
                this.serialLength = Convert.ToInt32(tb_Length.Text);
            }
            catch
            {
                MessageBox.Show("长度最大为8。", "错误");
                return;
            }
            if (this.serialLength == 0 || tb_Length.Text == "")
            {
                MessageBox.Show("长度必须大于0。", "错误");
                return;
            }
            try
            {
                // Base-16 parsing reads eight-digit values as two's complement, so FFFFFFFF
                // becomes -1; the next check rejects such negative results.
                this.serialAddr = Convert.ToInt32(tb_Addr.Text, 16);
            }
            catch
            {
                MessageBox.Show("地址范围越界。", "错误");
                return;
            }
            if (this.serialAddr < 0)
            {
                MessageBox.Show("地址范围越界。", "错误");
                return;
            }
            if(this.serialLength>8)
            {
                MessageBox.Show("长度最大为8。", "错误");
                return;
            }
            // With EEPROM present, the span must lie wholly in flash or wholly in EEPROM. Example:
            // with maxAddr_Rom 0x8000, length 4 and address 0x7FFE, the end 0x8002 exceeds 0x8000
            // and is rejected; an address in the gap between the flash top and startAddr_EE is
            // rejected outright.
            if (this.size_EE > 0)
            {
                if (serialAddr >= maxAddr_Rom && serialAddr < startAddr_EE)
                {
                    MessageBox.Show("地址范围越界。", "错误");
                    return;
                }
                else if (serialAddr < maxAddr_Rom && serialAddr + serialLength > maxAddr_Rom)
                {
                    MessageBox.Show("地址范围越界。", "错误");
                    return;
                }
                else if (SerialtAddr >= startAddr_EE && serialAddr + serialLength > startAddr_EE + size_EE)
                {
                    MessageBox.Show("地址范围越界。", "错误");
                    return;
                }
            }
            else
            {
                // Without EEPROM, the whole span must end at or below maxAddr_Rom.
                if (serialAddr >= maxAddr_Rom || serialAddr + serialLength > maxAddr_Rom)
                {
                    MessageBox.Show("地址范围越界。", "错误");
                    return;
                }
            }
            try
            {
                this.serialIncrease = Convert.ToInt32(tb_Increase.Text);
            }
            catch
            {
                MessageBox.Show("增量数值范围越界。", "错误");
                return;
            }
            if (this.serialIncrease == 0 || this.tb_Increase.Text == "")
            {
                MessageBox.Show("增量必须大于0。", "错误");
                return;
            }
            string str = this.tb_Data.Text;
            // The initial value takes two hex digits per byte: with length 3, "1A" is padded to
            // "00001A", while more than six digits is refused.
            if (str.Length < this.serialLength * 2)
            {
                str = str.PadLeft(this.serialLength * 2, '0');
            }
            else if (str.Length > this.serialLength * 2)
            {
                MessageBox.Show("初始值过长。", "错误");
                return;
            }
            this.serialDataStr = str;
            // In a window shown with ShowDialog, setting DialogResult closes it and becomes the
            // value ShowDialog returns.
            this.DialogResult = true;
        }

        private void btn_CancelSeq_Click(object sender, RoutedEventArgs e)
        {

            this.DialogResult = false;
        }

        private void Serial_Loaded(object sender, RoutedEventArgs e)
        {
            if(this.isSetSerial)
                this.checkBox_serial.IsChecked = true;
            else
            {
                this.checkBox_serial.IsChecked = false;
            }
            // The address is shown as lowercase hex padded to at least four digits, so 496 becomes
            // "01f0"; the click handler upper-cases the text before checking it.
            this.tb_Addr.Text = Convert.ToString(serialAddr, 16).PadLeft(4, '0');
            this.tb_Length.Text = serialLength.ToString();
            // An empty or null initial value is replaced by "0" in the field as well, so the box
            // never opens blank.
            if (serialDataStr == null || serialDataStr == "")
            {
                serialDataStr = "0";
            }
            this.tb_Data.Text = serialDataStr;
            this.tb_Increase.Text = serialIncrease.ToString();
        }
    }
}
