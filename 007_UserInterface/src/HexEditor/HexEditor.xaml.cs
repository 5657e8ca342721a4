/*
 * Shows a HexData's Text in the TextBox hex_tb, keeps the caret on a single hex digit, and writes
 * typed digits back into both the character column and HexData.Hex. Text positions and byte
 * addresses are converted using the fixed row layout: a 10-character address prefix, LineLength
 * characters per row, and groups of (int)EditorMode bytes written most significant first. The
 * TextChanged, SelectionChanged and ScrollChanged handlers are detached around programmatic text,
 * selection or scroll changes so that those changes do not re-enter them, then reattached.
 * ScrollViewer is taken from the template part's Initialized event, and SetHexData has to be
 * called before any method that reads HexObject.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace HexEditor
{
    #region HexEditor
    /// <summary>
    /// HexEditor.xaml 的交互逻辑
    /// </summary>
    public partial class HexEditor : UserControl
    {
        /// <summary>
        /// 键盘键入事件句柄
        /// </summary>
        private TextChangedEventHandler text_changed_handler;

        /// <summary>
        /// 鼠标事件句柄
        /// </summary>
        private RoutedEventHandler selection_changed_handler;

        /// <summary>
        /// 滚动事件句柄
        /// </summary>
        private ScrollChangedEventHandler scroll_changed_handler;

        /// <summary>
        /// 滚动条
        /// </summary>
        public ScrollViewer ScrollViewer { get; set; }

        /// <summary>
        /// Hex文件的数据
        /// </summary>
        public HexData HexObject;

        /// <summary>
        /// 用于存储textbox的地址
        /// </summary>
        public TextBox scroll_tb;

        /// <summary>
        /// 存储现有元素的地址
        /// </summary>
        public double CurrentItemAddr;

        /// <summary>
        /// 上一次转发的滚动事件参数
        /// </summary>
        private ScrollChangedEventArgs last_scroll_args;

        /// <summary>
        /// 滚动事件
        /// </summary>
        public event MemoryTextScrollChangedHandler ScrollChanged;

        /// <summary>
        /// 计算能够显示到滚动条上的Hex数量的数据
        /// </summary>
        public int OnePageDataCount
        {
            get
            {
                // The viewport height is divided by 15.97 and truncated, then multiplied by bytes
                // per row; for example, a height of 320 gives 20 rows, or 320 bytes at 16 per row.
                return (int)(ScrollViewer.ViewportHeight / 15.97) * HexObject.HexLineBase;
            }
        }

        /// <summary>
        /// 选中的数据起始位
        /// </summary>
        Tuple<int, int> selected = new Tuple<int, int>(0, 0); 

        /// <summary>
        /// HexEditor类的构造函数
        /// </summary>
        public HexEditor()
        {
            // InitializeComponent has to run first, because the handlers are attached to hex_tb,
            // which it creates.
            InitializeComponent();
            Initialize();
            scroll_tb = hex_tb;
        }

        /// <summary>
        /// 初始化Hexeditor中的textbox
        /// </summary>
        private void Initialize()
        {
            InitHanlder();
        }

        /// <summary>
        /// 初始化句柄
        /// </summary>
        private void InitHanlder()
        {
            // The delegates are stored once so that the Remove methods detach exactly the
            // instances that were added. The scroll handler is created later, when the template's
            // ScrollViewer exists.
            text_changed_handler = new TextChangedEventHandler(hex_tb_TextChanged);
            selection_changed_handler = new RoutedEventHandler(hex_tb_SelectionChanged);
            this.AddSelectionChangedEvent();
            this.AddTextChangedEvent();
        }

        /// <summary>
        /// 注册键盘键入事件
        /// </summary>
        private void AddTextChangedEvent()
        {
            hex_tb.TextChanged += text_changed_handler;
        }

        /// <summary>
        /// 取消键盘键入事件的注册
        /// </summary>
        private void RemoveTextChangedEvent()
        {
            hex_tb.TextChanged -= text_changed_handler;
        }

        /// <summary>
        /// 注册鼠标点击事件
        /// </summary>
        private void AddSelectionChangedEvent()
        {
            hex_tb.SelectionChanged += selection_changed_handler;
        }

        /// <summary>
        /// 取消鼠标点击事件的注册
        /// </summary>
        private void RemoveSelectionChangedEvent()
        {
            hex_tb.SelectionChanged -= selection_changed_handler;
        }

        /// <summary>
        /// 将文本绑定到句柄
        /// </summary>
        private void BindText()
        {
            // Rebinding after ParseData makes the TextBox read the newly rendered Text value.
            Binding binding = new Binding();
            binding.Source = this.HexObject;
            binding.Path = new PropertyPath("Text");
            hex_tb.SetBinding(TextBox.TextProperty, binding);
        }

        /// <summary>
        /// 设置Hex文件的数据
        /// </summary>
        /// <param name="hex_data">Hex文件的数据</param>
        public void SetHexData(HexData hex_data)
        {
            // This only stores the object; nothing is displayed until SetHexFile, SetEditMode or
            // SetRandomData renders it.
            this.HexObject = hex_data;
        }

        /// <summary>
        /// 通过Hex文件名称设置Hex文件的数据
        /// </summary>
        /// <param name="filename">Hex文件名称</param>
        /// <returns>成功的话返回ConstantDefine.S_OK，否则返回-1</returns>
        public int SetHexFile(string filename)
        {
            // Returns -1 when no data is set or the load returns anything but S_OK, including
            // overflow, and leaves the displayed text unchanged.
            if (this.HexObject == null)
            {
                return -1;
            }
            if (HexObject.SetHexFile(filename) != ConstantDefine.S_OK)
            {
                return -1;
            }

            // Save Current State
            int CurPos = hex_tb.SelectionStart;
            // The caret row and column are captured so that the caret can be placed near the same
            // spot after the reload.
            int CurLine = CurPos / HexObject.LineLength ;
            int CurCol = CurPos % HexObject.LineLength;

            //获取鼠标所处的列，左边或者右边等等
            int LSideCol = 0, RSideCol = 0;
            // Character width is estimated as extent width divided by LineLength, giving the first
            // and last visible columns.
            double WidthPerCol = ScrollViewer.ExtentWidth / HexObject.LineLength;
            if (WidthPerCol > 0)
            {
                LSideCol = (int)(ScrollViewer.HorizontalOffset / WidthPerCol);
                RSideCol = (int)((ScrollViewer.HorizontalOffset
                    + ScrollViewer.ViewportWidth) / WidthPerCol);
            }

            // A column outside the visible range is pulled 3 columns inside the nearer edge; for
            // example, with columns 20 to 60 visible, column 5 becomes 23 and column 70 becomes
            // 57.
            if (CurCol < LSideCol)
            {
                CurCol = LSideCol + 3;
            }
            else if (CurCol > RSideCol - 3)
            {
                CurCol = RSideCol - 3;
            }


            //获得鼠标所在的行，上边或者下边
            int TopSideLine = 0, BottomSideLine = 0;
            // Row height is estimated as extent height divided by the TextBox line count.
            // CurrentItemAddr is used here as the vertical pixel offset of the view.
            double HeightPerLine = ScrollViewer.ExtentHeight / scroll_tb.LineCount;

            if (HeightPerLine > 0)
            {
                TopSideLine = (int)(this.CurrentItemAddr / HeightPerLine);
                BottomSideLine = (int)((this.CurrentItemAddr
                    + ScrollViewer.ViewportHeight) / HeightPerLine);
            }

            // A row outside the visible rows is moved one row inside the nearer edge.
            if (CurLine < TopSideLine)
            {
                CurLine = TopSideLine + 1;
            }
            else if (CurLine > BottomSideLine)
            {
                CurLine = BottomSideLine - 1;
            }

            CurPos = CurLine * HexObject.LineLength + CurCol;

            // Set Position, Focus
            RemoveSelectionChangedEvent();
            RemoveTextChangedEvent();
            this.hex_tb.Text = this.HexObject.Text;
            // SelectIndex snaps the restored position onto a hex digit.
            SelectIndex(CurPos, Key.None);
            AddTextChangedEvent();
            AddSelectionChangedEvent();
            return ConstantDefine.S_OK;
        }

        /// <summary>
        /// 设置编辑模式
        /// </summary>
        /// <param name="mode">编辑模式</param>
        public void SetEditMode(DisplayMode mode)
        {
            // The byte address and digit (inner: 0 for the high digit, 1 for the low) are taken
            // before the layout changes. The same digit is then found in the new layout.
            Tuple<int, int> index = this.GetHexByteIndex(this.hex_tb.SelectionStart);
            int addr = index.Item1;
            int inner = index.Item2;

            // Changing the mode changes both the grouping in Text and LineLength, so ParseData has
            // to run before any position is computed again.
            this.HexObject.EditorMode = mode;
            this.HexObject.ParseData();

            // Handlers are off while rebinding so that the new text is not processed as an edit.
            this.RemoveSelectionChangedEvent();
            this.RemoveTextChangedEvent();
            this.BindText();
            this.AddTextChangedEvent();
            this.AddSelectionChangedEvent();

            // GetStringIndex gives the high digit of the byte, and adding inner moves to the low
            // digit when that one was selected.
            int stringIndex = this.GetStringIndex(addr) + inner;
            this.SelectIndex(stringIndex, Key.None);
            this.hex_tb.Focus();
        }


        //产生随机数
        public void SetRandomData()
        {
            // Hex is filled with random bytes and re-rendered, then the view is rebound and the
            // caret moved to the first digit.
            this.HexObject.InitRandom();

            this.RemoveSelectionChangedEvent();
            this.RemoveTextChangedEvent();
            this.BindText();
            this.AddTextChangedEvent();
            this.AddSelectionChangedEvent();
            this.SelectIndex(0, Key.None);
            this.hex_tb.Focus();
        }

        /// <summary>
        /// 通过指定的Key以及Hex的序列号（假设插入的是空格）插入Hex，并且设定当前的选中区域的位置以及长度
        /// </summary>
        /// <param name="source">Hex的序列号（假设插入的是空格）</param>
        /// <param name="target">指定的Key</param>
        public void SelectIndex(int source, Key target)
        {
            // A negative position is clamped to 0, and the key is ignored for that call.
            if (source < 0)
            {
                source = 0;
                target = Key.None;
            }

            int line = source / HexObject.LineLength;
            int col = source % HexObject.LineLength;

            // Columns 0-9 are the address prefix, so the caret snaps to column 10, the first hex
            // digit. LineLength-21 is the last hex digit when a row has 16 bytes (column 56 when
            // LineLength is 77).
            if (col < 10)
            {
                col = 10;
            }
            else if (col > HexObject.LineLength - 21)
            {
                col = HexObject.LineLength - 21;
            }
            else if (this.hex_tb.Text[source] == ' ' || this.hex_tb.Text[source] == '-')
            {
                col = col + 1;
            }

            int targetPos, tempPos;
            switch (target)
            {
                case (Key.Up):
                    {
                        if (line > 0)
                        {
                            line--;
                        }
                        break;
                    }
                case (Key.Down):
                    {
                        // Down stops at the last line.
                        if (line < HexObject.Info.Size / HexObject.HexLineBase - 1)
                        {
                            line++;
                        }
                        break;
                    }
                case (Key.Left):
                    {
                        // From the first digit of a row, Left wraps to the last digit of the
                        // previous row.
                        if (col == 10)
                        {
                            if (line > 0)
                            {
                                line--;
                                col = HexObject.LineLength - 21;
                            }
                        }
                        else
                        {
                            targetPos = line * HexObject.LineLength + col - 1;
                            // When the character to the left is a separator, the caret moves two
                            // columns to land on the last digit of the previous group.
                            if (this.hex_tb.Text[targetPos] == ' ' || this.hex_tb.Text[targetPos] == '-')
                            {
                                col = col - 2;
                            }
                            else
                            {
                                col--;
                            }
                        }
                        break;
                    }
                case (Key.Right):
                    {
                        // From the last digit of a row, Right wraps to the first digit of the next
                        // row unless the caret is on the last row.
                        if (col == HexObject.LineLength - 21)
                        {
                            if (line < HexObject.Info.Size / HexObject.HexLineBase - 1)
                            {
                                line++;
                                col = 10;
                            }
                        }
                        else
                        {
                            tempPos = line * HexObject.LineLength + col + 1;
                            // When the next character is a separator, the caret moves two columns
                            // to land on the first digit of the next group.
                            if (this.hex_tb.Text[tempPos] == ' ' || this.hex_tb.Text[tempPos] == '-')
                            {
                                col = col + 2;
                            }
                            else
                            {
                                col++;
                            }
                        }
                        break;
                    }
            }
            // selected is set before Select so that the SelectionChanged event raised by Select
            // sees a matching position and does not call SelectIndex again.
            this.selected = new Tuple<int, int>(HexObject.LineLength * line + col, 1);
            // A one-character selection means the next typed digit replaces that digit, which
            // gives overwrite editing.
            hex_tb.Select(HexObject.LineLength * line + col, 1);
        }

        /// <summary>
        /// 键盘按下后的处理，响应方向键，空格键的按下以及退格键的按下
        /// </summary>
        private void hex_tb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // These keys are swallowed so that characters cannot be deleted or inserted and the
            // caret cannot jump to non-digit positions; Next and Prior are Page Down and Page Up.
            if (e.Key == Key.Space ||
                e.Key == Key.Back ||
                 e.Key == Key.Next ||
                 e.Key == Key.Prior ||
                 e.Key == Key.Scroll ||
                 e.Key == Key.Delete ||
                 e.Key == Key.Home ||
                 e.Key == Key.End)
            {
                e.Handled = true;
            }

            //方向键
            if (e.Key == Key.Left ||
                e.Key == Key.Right ||
                e.Key == Key.Up ||
                e.Key == Key.Down)
            {
                // Arrow keys are handled entirely by SelectIndex, and marking them handled stops
                // the TextBox's own caret move.
                this.SelectIndex(hex_tb.SelectionStart, e.Key);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 文本区域中的文字发生变化后的处理，通过Hex的序列号确定其行列，并将其在数据区中的位置解析出来，
        /// 获得数据区中的数据以及待修改后的ASCII码字符串。对数据区进行修改，并在文本区域中进行修改，
        /// 重新设定选中区域，以防下次键盘键入的时候是对原选中区域内容的修改而非紧随其后。
        /// </summary>
        private void hex_tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            //找到字节序位
            int stringIndex = e.Changes.ToArray()[0].Offset; ;

            //stringIndex是字符串中的序列，将其转化为行，col，
            //同时将col转化为十六进制序列中的顺序
            int line = stringIndex / this.HexObject.LineLength;
            int col = stringIndex % this.HexObject.LineLength;
            // The 10-character address prefix is removed so that col counts from the first hex
            // digit.
            col = col - 10;
            // This is the number of characters per group including its separator: 3 for 1-byte
            // groups and 5 for 2-byte groups.
            int hexCount = 2 * (int)this.HexObject.EditorMode + 1;
            int spliceIndex = col / hexCount;
            int subIndex = col % hexCount;
            // Groups are written most significant first, so the byte is counted from the group's
            // end. For example, with 2-byte groups and col 7, the group is 1 and the offset 2, so
            // hexCol = 2-1-1+2 = 2.
            int hexCol = (int)this.HexObject.EditorMode - 1 - subIndex / 2 + spliceIndex * (int)this.HexObject.EditorMode;
            // hexIndex is an index into Hex, without the start address.
            int hexIndex = line * this.HexObject.HexLineBase + hexCol;  //处于第几行，第几个字符。

            //对字符串进行转化，找到完整的ASCII码
            string str = hex_tb.Text.Substring(subIndex % 2 == 0 ? stringIndex : stringIndex - 1, 2);

            //将ASCII数字进行转化
            byte data = Convert.ToByte(str, 16);

            //将行的最后一个ASCII码自动删除（会有几个十六进制数并到一个字符），
            //之后将进行插入。
            RemoveSelectionChangedEvent();
            // The character column of byte k sits at LineLength*(line+1) - (18-k), where 18 is 16
            // characters plus CRLF, so this matches rows of 16 bytes. Selection events are
            // detached first so that this selection is not snapped back onto a digit.
            hex_tb.Select(this.HexObject.LineLength * (line + 1) - (18 - hexCol), 1);
            // Text events are detached so that replacing the character does not run this handler
            // again.
            RemoveTextChangedEvent();
            hex_tb.SelectedText = HexHelper.GetASCII(data).ToString();
            AddTextChangedEvent();
            AddSelectionChangedEvent();

            // The caret advances to the next digit so that consecutive digits fill in order.
            SelectIndex(stringIndex, Key.Right);

            //改数据区的数据
            HexObject.Hex[hexIndex] = data;
        }

        /// <summary>
        /// 进行一层检查，保证并不是输入的符号也会引起文本的发生变化
        /// </summary>
        private void hex_tb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only input that parses as hex reaches the TextBox; for example, "a" is accepted and
            // "g" or "-" is rejected.
            short temp;
            if (!short.TryParse(e.Text, System.Globalization.NumberStyles.HexNumber, null, out temp))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// 点击事件的处理，此处暂无实际作用
        /// </summary>
        private void hex_tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// 选中区域发生改变的事件处理，用于实时更新当前选定位置，注意的是如果更新的位置不在合适的位置，则会自动移动到合适的位置
        /// 比如点击到一个空格上则唯一会自动偏移的情况，来调整到左右两侧的数据之一
        /// </summary>
        private void hex_tb_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // A selection that matches the last one set by SelectIndex is left alone, which stops
            // SelectIndex and this handler from calling each other. Any other selection, such as
            // one from a click, is snapped onto a digit.
            if (hex_tb.SelectionStart != selected.Item1 ||
                 hex_tb.SelectionLength != selected.Item2)
            {
                SelectIndex(hex_tb.SelectionStart, Key.None);
            }
        }

        /// <summary>
        /// 绑定命令的可执行判断，此处只将事件标记为已处理，因此该命令不可执行
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// 在以某种模式展示的情况下，根据文本中的序列选择得到其在数据区中对应的位置以及当前模式的 inner值即，一个指令（比如16位）的一半的位置
        /// </summary>
        private Tuple<int, int> GetHexByteIndex(int index)
        {
            // This uses the same layout arithmetic as hex_tb_TextChanged but adds StartAddress, so
            // the result is an absolute address.
            int line = index / HexObject.LineLength;
            int col = index % HexObject.LineLength;

            col -= 10;
            int hexCount = 2 * (int)HexObject.EditorMode + 1;
            int spliceIndex = col / hexCount;
            int subIndex = col % hexCount;
            int hexCol = (int)HexObject.EditorMode - 1 - subIndex / 2 + spliceIndex * (int)HexObject.EditorMode;
            int hexIndex = line * HexObject.HexLineBase + hexCol + HexObject.Info.StartAddress;

            // inner is 0 on a byte's high digit and 1 on its low digit.
            int inner = subIndex % 2;
            return new Tuple<int, int>(hexIndex, inner);
        }

        /// <summary>
        /// 在以某种模式展示的情况下，根据Hex数据区的序列选择得到其在文本区域的位置
        /// </summary>
        private int GetStringIndex(int index)
        {
            //找到物理上的行列，同时除去一些特定的数据
            int addr = index - HexObject.Info.StartAddress;
            // This is the inverse of GetHexByteIndex and returns the position of the byte's high
            // digit.
            int col = addr % HexObject.HexLineBase;
            int line = addr / HexObject.HexLineBase;

            int splice = col % (int)HexObject.EditorMode;
            int hex = col / (int)HexObject.EditorMode;
            // For example, with 2-byte groups (LineLength 69) and relative address 0x13, row 1 and
            // byte 3 give 69+10+5*1+0 = 84, the first digit of group 1, where byte 3 is shown
            // first.
            int stringIndex = line * HexObject.LineLength + 10 +
                ((int)HexObject.EditorMode * 2 + 1) * hex + ((int)HexObject.EditorMode - 1 - splice) * 2;
            return stringIndex;
        }

        /// <summary>
        /// 将滚动条滚动，使得hexByteIndex目标的Hex数据区数据滚动到屏幕当前需要显示到的位置
        /// </summary>
        public void GotoByteIndex(int index)
        {
            // index is an absolute address, as returned by GetHexByteIndex.
            int stringIndex = GetStringIndex(index);

            //首先得到目标时在滚动条上的位置，并找到滚动条当前状况能够实际移动到的范围，之后将目标位置移动到滚动条上
            int line = stringIndex / this.HexObject.LineLength;
            int col = stringIndex % this.HexObject.LineLength;

            // Column width and row height are estimated from the extent divided by LineLength and
            // by the TextBox line count.
            double hOffsetPerCol = this.ScrollViewer.ExtentWidth / this.HexObject.LineLength;
            double hFinalOffset = col * hOffsetPerCol;

            double currentHOffset = this.ScrollViewer.HorizontalOffset;
            double currentHLarge = this.ScrollViewer.HorizontalOffset + this.ScrollViewer.ViewportWidth;

            double vOffsetPerLine = this.ScrollViewer.ExtentHeight / hex_tb.LineCount;
            double vFinalOffset = line * vOffsetPerLine;

            double currentVOffset = this.ScrollViewer.VerticalOffset;
            double currentVLarge = this.ScrollViewer.VerticalOffset + this.ScrollViewer.ViewportHeight;

            // Selection and scroll handlers are detached while the caret and offsets are set here.
            RemoveSelectionChangedEvent();
            RemoveScrollChangedEvent();
            SelectIndex(stringIndex, Key.None);

            //Horizontal
            if (hFinalOffset > currentHLarge)
            {
                hFinalOffset -= this.ScrollViewer.ViewportWidth / 2;
                this.ScrollViewer.ScrollToHorizontalOffset(hFinalOffset);
            }
            else if (hFinalOffset < currentHOffset)
            {
                hFinalOffset -= 10 * hOffsetPerCol;
                this.ScrollViewer.ScrollToHorizontalOffset(hFinalOffset);
            }

            //Vertical
            if (vFinalOffset > currentVLarge || vFinalOffset < currentVOffset)
            {
                this.ScrollViewer.ScrollToVerticalOffset(vFinalOffset);
            }

            hex_tb.Focus();
            AddScrollChangedEvent();
            AddSelectionChangedEvent();
        }

        /// <summary>
        /// 从当前位置向后查找指定的字节，到末尾后从起始地址继续查找，找到则跳转过去。
        /// </summary>
        /// <param name="data">要查找的字节</param>
        /// <param name="match_current">从当前字节开始查找还是从下一个字节开始查找</param> 
        /// <returns>如果找到则返回true否则返回false</returns>
        public bool GotoNextTargetByte(byte data, bool match_current)
        {
            //判断当前和下一个状态是否溢出，起始地址与终止地址之间
            int curIndex = GetHexByteIndex(hex_tb.SelectionStart).Item1;
            int start;
            if (match_current)
            {
                start = curIndex;
            }
            else
            {
                start = curIndex + 1;
            }

            int nextIndex = this.FindNextWithinRange(start, HexObject.Info.StartAddress + HexObject.Info.Size - 1, data);
            if (nextIndex == -1)
            {
                nextIndex = this.FindNextWithinRange(HexObject.Info.StartAddress, curIndex - 1, data);
            }
            if (nextIndex == -1)
            {
                return false;
            }
            else
            {
                GotoByteIndex(nextIndex);
                return true;
            }

        }

        /// <summary>
        /// 在指定的范围内寻找匹配的Hex值
        /// </summary>
        /// <param name="start">起始地址</param>
        /// <param name="end">终止地址</param>
        /// <param name="data">Hex值</param>
        /// <returns>范围内的某个地址如果没有找到则返回-1</returns>
        private int FindNextWithinRange(int start, int end, byte data)
        {
            int foundIndex = -1;
            // start and end are absolute and inclusive and are converted to array indexes by
            // subtracting StartAddress; when start is past end, the result is -1.
            for (int i = start; i <= end; i++)
            {
                if (this.HexObject.Hex[i - HexObject.Info.StartAddress] == data)
                {
                    foundIndex = i;
                    break;
                }
            }

            return foundIndex;
        }
        #endregion

        #region 滚动事件Scroll Event
        /// <summary>
        /// 转发滚动事件，同一个参数只转发一次
        /// </summary>
        /// <param name="sender">滚动条信息</param>
        /// <param name="e">滚动参数</param>
        private void hex_tb_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The args are compared by reference, so the same instance reaching this handler more
            // than once is forwarded once.
            if (this.ScrollChanged != null && this.last_scroll_args != e)
            {
                this.ScrollChanged(sender, e);
            }
            this.last_scroll_args = e;
        }

        /// <summary>
        /// 初始化滚动条，保存模板中的滚动条并注册滚动事件
        /// </summary>
        /// <param name="sender">顶层滚动条信息</param>
        /// <param name="e">顶层参数</param>
        private void PART_ContentHost_Initialized(object sender, EventArgs e)
        {
            // The sender is the template's content host, so ScrollViewer and the scroll handler
            // exist only after this runs. AddScrollChangedEvent and RemoveScrollChangedEvent
            // depend on both.
            this.ScrollViewer = sender as ScrollViewer;
            scroll_changed_handler = new ScrollChangedEventHandler(hex_tb_ScrollChanged);
            this.AddScrollChangedEvent();
        }

        /// <summary>
        /// 注册滚动信息事件
        /// </summary>
        public void AddScrollChangedEvent()
        {
            // The same stored delegate is added here and removed in RemoveScrollChangedEvent, so
            // repeated detach and reattach calls stay paired.
            this.ScrollViewer.ScrollChanged += this.scroll_changed_handler;
        }


        /// <summary>
        /// 取消滚动信息事件的注册
        /// </summary>
        public void RemoveScrollChangedEvent()
        {
            this.ScrollViewer.ScrollChanged -= this.scroll_changed_handler;
        }
        #endregion
    }
}
