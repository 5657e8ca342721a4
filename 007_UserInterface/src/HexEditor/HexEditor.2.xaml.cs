/*
 * A WPF hex editor control that shows the text of a HexData object in the text box hex_tb and maps
 * caret positions in that text to byte indexes and back. The mapping assumes every text line is
 * LineLength characters long, the hex area starts at column 10, and each group of EditorMode bytes
 * takes EditorMode*2+1 characters, with the bytes in a group shown highest index first. Arrow keys
 * are routed through SelectIndex, typed hex digits are parsed back into HexObject.Hex by
 * hex_tb_TextChanged, and the field selected lets SelectionChanged tell the control's own
 * selections from the user's. Handlers are detached around every programmatic text or selection
 * change so these updates are not handled as user edits. HexObject must be set through SetHexData,
 * and ScrollViewer by PART_ContentHost_Initialized, before the methods that read them run.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HexEditor
{
    /// <summary>
    /// HexEditor.xaml 的交互逻辑
    /// </summary>
    public partial class HexEditor : UserControl
    {
        /// <summary>
        /// Raised from hex_tb_ScrollChanged, and only when the scroll viewer delivers an args
        /// object other than the last one seen.
        /// </summary>
        public event MemoryTextScrollChangedHandler ScrollChanged;

        /// <summary>
        /// Supplies the displayed text, the byte array, the line layout and the editor mode;
        /// SetHexFile returns -1 while it is null.
        /// </summary>
        public HexData HexObject;

        /// <summary>
        /// Assigned when the template's content host initializes; all viewport and extent geometry
        /// below is read from it.
        /// </summary>
        public ScrollViewer ScrollViewer
        {
            get;
            set;
        }
        
        /// <summary>
        /// Set to hex_tb in the constructor; SetHexFile reads its LineCount to get the height of
        /// one line.
        /// </summary>
        public TextBox scroll_tb;
        /// <summary>
        /// SetHexFile uses this as the top vertical offset when it works out which lines are
        /// visible.
        /// </summary>
        public double CurrentItemAddr;

        public int OnePageDataCount
        {
            get
            {
                // Whole lines that fit the viewport, times bytes per line; e.g. a viewport height
                // of 320 gives (int)(320/15.97) = 20 lines, so 320 bytes when HexLineBase is 16.
                return (int)(ScrollViewer.ViewportHeight / 15.97) * HexObject.HexLineBase;
            }
        }

        /// <summary>
        /// Kept in fields so each add and remove pair works on the same delegate.
        /// </summary>
        private TextChangedEventHandler text_changed_handler;
        private RoutedEventHandler selection_changed_handler;
        private ScrollChangedEventHandler scroll_changed_handler;
        
        /// <summary>
        /// The last (start, length) selection the code made itself; it is stored before every
        /// Select call so the resulting SelectionChanged can recognise it and skip re-snapping.
        /// </summary>
        private Tuple<int, int> selected = new Tuple<int, int>(0, 0); 

        public HexEditor()
        {
            InitializeComponent();
            // Runs after InitializeComponent because the handlers attach to hex_tb, which exists
            // only once the XAML is loaded.
            Initialize();
            scroll_tb = hex_tb;
        }

        private void Initialize()
        {
            InitHanlder();
        }

        private void InitHanlder()
        {
            text_changed_handler = hex_tb_TextChanged;
            selection_changed_handler = hex_tb_SelectionChanged;
            AddSelectionChangedEvent();
            AddTextChangedEvent();
        }

        private void AddTextChangedEvent()
        {
            hex_tb.TextChanged += text_changed_handler;
        }

        private void RemoveTextChangedEvent()
        {
            hex_tb.TextChanged -= text_changed_handler;
        }
        
        private void AddSelectionChangedEvent()
        {
            hex_tb.SelectionChanged += selection_changed_handler;
        }

        private void RemoveSelectionChangedEvent()
        {
            hex_tb.SelectionChanged -= selection_changed_handler;
        }


        /// <summary>
        /// Rebinding replaces the whole text, so callers detach the TextChanged handler first;
        /// otherwise the new text would be parsed as a typed edit.
        /// </summary>
        private void BindText()
        {
            var binding = new System.Windows.Data.Binding();
            binding.Source = HexObject;
            binding.Path = new PropertyPath("Text");
            hex_tb.SetBinding(TextBox.TextProperty, binding);
        }

        public void SetHexData(HexData hex_data)
        {
            HexObject = hex_data;
        }

        /// <summary>
        /// Loads the file into HexObject, refills the text and puts the caret back at its old row
        /// and column, pulled into the visible area; returns -1 if there is no data object or the
        /// load fails.
        /// </summary>
        public int SetHexFile(string filename)
        {
            if (HexObject == null) return -1;
            if (HexObject.SetHexFile(filename) != 0) return -1;

            int currentindex = hex_tb.SelectionStart;
            int line = currentindex / HexObject.LineLength;
            int index_in_line = currentindex % HexObject.LineLength;

            int min_index_viewable = 0;
            int max_index_viewable = 0;
            // One character's width is the extent width divided by LineLength; a column left of
            // the view moves 3 characters inside it, and one past max-3 is pulled back to max-3.
            double width_per_char = ScrollViewer.ExtentWidth / HexObject.LineLength;
            if (width_per_char > 0)
            {
                min_index_viewable = (int)(ScrollViewer.HorizontalOffset / width_per_char);
                max_index_viewable = (int)((ScrollViewer.HorizontalOffset + ScrollViewer.ViewportWidth) / width_per_char);
            }
            if (index_in_line < min_index_viewable)
                index_in_line = min_index_viewable + 3;
            else if (index_in_line > max_index_viewable - 3)
                index_in_line = max_index_viewable - 3;

            int min_line_viewable = 0;
            int max_line_viewable = 0;
            double height_per_line = ScrollViewer.ExtentHeight / scroll_tb.LineCount;
            if (height_per_line > 0)
            {
                min_line_viewable = (int)(CurrentItemAddr / height_per_line);
                max_line_viewable = (int)((CurrentItemAddr + ScrollViewer.ViewportHeight) / height_per_line);
            }
            if (line < min_line_viewable)
                line = min_line_viewable + 1;
            else if (line > max_line_viewable)
                line = max_line_viewable - 1;

            currentindex = line * HexObject.LineLength + index_in_line;
            // Both handlers are detached so assigning Text is not parsed as an edit and
            // SelectIndex's selection does not trigger a re-snap.
            RemoveSelectionChangedEvent();
            RemoveTextChangedEvent();
            hex_tb.Text = HexObject.Text;
            SelectIndex(currentindex, Key.None);
            AddTextChangedEvent();
            AddSelectionChangedEvent();
            return 0;
        }

        public void SetEditMode(DisplayMode mode)
        {
            // Byte address and nibble under the caret are read before the mode change, because the
            // new grouping moves every byte to a different text position.
            Tuple<int, int> t = GetHexByteIndex(hex_tb.SelectionStart);
            int bytes_in_line = t.Item1;
            int index_in_byte = t.Item2;

            HexObject.EditorMode = mode;
            HexObject.ParseData();
            RemoveSelectionChangedEvent();
            RemoveTextChangedEvent();
            BindText();
            AddTextChangedEvent();
            AddSelectionChangedEvent();

            // Converts the remembered byte back to a text index under the new layout and adds the
            // nibble offset, so the caret stays on the same byte and the same digit.
            int currentIndex = GetStringIndex(bytes_in_line) + index_in_byte; 
	        SelectIndex(currentIndex, Key.None);
            hex_tb.Focus();
        }

        public void SetRandomData()
        {
            // New random bytes are rebound like a mode change, and the caret is placed back at
            // index 0.
            HexObject.InitRandom();
            RemoveSelectionChangedEvent();
            RemoveTextChangedEvent();
            BindText();
            AddTextChangedEvent();   
            AddSelectionChangedEvent();
            SelectIndex(0, Key.None);
            hex_tb.Focus();
        }

        /// <summary>
        /// Snaps a text index into the hex area [10, LineLength-21], steps off a ' ' or '-'
        /// separator, applies one arrow move and selects the single character there, so typing
        /// overwrites exactly one digit.
        /// </summary>
        public void SelectIndex(int source, Key target)
        {
            // A negative index becomes 0 and any arrow move is dropped.
            if (source < 0)
            {
                source = 0;
                target = Key.None;
            }

            int line = source / HexObject.LineLength;
            int index_in_line = source % HexObject.LineLength;
            if (index_in_line < 10)
            {
                index_in_line = 10;
            }
            else if ( index_in_line > (HexObject.LineLength - 21) )
            {
                index_in_line = HexObject.LineLength - 21; 
            }
            else if (hex_tb.Text[source] == ' ' || hex_tb.Text[source] == '-')
            {
                ++index_in_line;
            }

            switch (target)
            {
                case Key.Up:
                    if (line > 0)
                        --line;
                    break;
                case Key.Down:
                    // Down stops at line Size/HexLineBase - 1, the last full data line.
                    if (line < HexObject.Info.Size / (HexObject.HexLineBase) - 1)
                        ++line;
                    break;
                case Key.Left:
                    // Left from column 10 wraps to the last hex column of the line above;
                    // otherwise a separator on the left is jumped by moving two columns.
                    if (index_in_line == 10)
                    {
                        if (line > 0)
                        {
                            --line;
                            index_in_line = HexObject.LineLength - 21;
                        }
                    }
                    else
                    {
                        int index_left = line * HexObject.LineLength + (index_in_line - 1);
                        if (hex_tb.Text[index_left] == ' ' || hex_tb.Text[index_left] == '-')
                            index_in_line -= 2;
                        else
                            --index_in_line;
                    }
                    break;
                case Key.Right:
                    // Right mirrors Left: from the last hex column it wraps to column 10 of the
                    // next line, and it jumps separators; e.g. from B in "AB CD" it lands on C.
                    if (index_in_line == HexObject.LineLength - 21)
                    {
                        if (line < HexObject.Info.Size / (HexObject.HexLineBase) -1 )
                        {
                            ++line;
                            index_in_line = 10;
                        }
                    }
                    else
                    {
                        int index_right = line * HexObject.LineLength + (index_in_line + 1);
                        if (hex_tb.Text[index_right] == ' ' || hex_tb.Text[index_right] == '-')
                            index_in_line += 2;
                        else
                            ++index_in_line;
                    }
                    break;
            }
            

            selected = new Tuple<int, int>(HexObject.LineLength * line + index_in_line, 1);
            hex_tb.Select(HexObject.LineLength * line + index_in_line, 1);
        }

        private void hex_tb_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            /************************************** KeyPress ***********************************/
            if (e.Key == Key.Space || e.Key == Key.Back || e.Key == Key.Next || e.Key == Key.Prior 
                || e.Key == Key.Scroll || e.Key == Key.Delete || e.Key == Key.Home || e.Key == Key.End)
            {
                // These keys would delete, insert or jump outside the hex area, so they are
                // swallowed and the text length stays fixed.
                e.Handled = true;
            }
            /************************************ KeyPress *************************************/

            if (e.Key == Key.Left || e.Key == Key.Right || 
                e.Key == Key.Up || e.Key == Key.Down)
            {
                // Arrow moves go through SelectIndex so the caret skips separators and stays
                // inside the hex area.
                SelectIndex(hex_tb.SelectionStart, e.Key);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Only the first change is read; with one selected character, a typed digit replaces it in
        /// place, so the offset is the edited digit's text index.
        /// </summary>
        private void hex_tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            int index = e.Changes.ToArray()[0].Offset;
            int row = index / HexObject.LineLength;
            int index_in_line = index % HexObject.LineLength;
            index_in_line -= 10;

            // The column (minus 10) is split into a group and a position inside it; bytes within a
            // group run backwards, so with EditorMode 2 (group width 5), column offset 7 gives
            // group 1, position 2, byte 2-1-1+1*2 = 2.
            int base_for_editline = (int)HexObject.EditorMode * 2 + 1;
            int row_in_line = index_in_line / base_for_editline;
            int index_in_string_line = index_in_line % base_for_editline;
            int hex_index_in_line = (int)HexObject.EditorMode - 1
                            - index_in_string_line/2
                            + row_in_line * (int)HexObject.EditorMode;
                            
            int real_index = row * HexObject.HexLineBase + hex_index_in_line;
            
            // An even position is a pair's first digit and an odd one its second, so the pair
            // always starts at an even position; the two digits are parsed as one byte.
            string str = hex_tb.Text.Substring(((index_in_string_line % 2 == 0) ? index : index - 1), 2);

            byte b = Convert.ToByte(str, 16);

            // Selects the byte's character in the text area at the end of the row, 18 -
            // hex_index_in_line characters before the next row starts, and writes the byte's ASCII
            // form there with TextChanged detached so the write does not re-enter this handler.
            selected = new Tuple<int, int>(HexObject.LineLength * (row + 1) - (18 - hex_index_in_line), 1);
            hex_tb.Select(selected.Item1, 1);
            RemoveTextChangedEvent();
            hex_tb.SelectedText = HexHelper.GetASCII(b).ToString();

            AddTextChangedEvent();
            // Moves the caret to the next digit, so typing runs on through the data.
            SelectIndex(index, Key.Right);

            // The stored index counts from the start of the array and does not include
            // StartAddress.
            HexObject.Hex[real_index] = b;
        }

        private void hex_tb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            short outp;
            // Any text that short.TryParse cannot read as hexadecimal is swallowed, so only hex
            // digits reach the text box.
            if (!short.TryParse(e.Text, System.Globalization.NumberStyles.HexNumber, null, out outp))
            {
                e.Handled = true;
            }
        }

        private void hex_tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void hex_tb_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // A selection the code did not make itself, such as one from a mouse click, is snapped
            // to a valid digit.
            if (hex_tb.SelectionStart != selected.Item1 || hex_tb.SelectionLength != selected.Item2)
            {
                SelectIndex(hex_tb.SelectionStart, Key.None);
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // CanExecute is left at false, so commands bound with this handler stay disabled.
            e.Handled = true;
        }

        /// <summary>
        /// 根据字符串位置得到字节Index与字节内部偏移
        /// </summary>
        /// <param name="index">当前字符串位置</param>
        /// <returns>
        /// Item1:byte数组中的位置
        /// Item2:字节内部的byte位置
        /// </returns>
        private Tuple<int, int> GetHexByteIndex(int index)
        {
            int row = index / HexObject.LineLength;
            int index_in_line = index % HexObject.LineLength;

            // Same group arithmetic as in hex_tb_TextChanged, but StartAddress is added so Item1
            // is an address rather than an array index; Item2 is 0 on a byte's first digit and 1
            // on its second.
            index_in_line -= 10;

            int base_for_editline = (int)HexObject.EditorMode * 2 + 1;
            int row_in_line = index_in_line / base_for_editline;
            int index_in_string_line = index_in_line % base_for_editline;
            int hex_index_in_line = (int)HexObject.EditorMode - 1
                            - index_in_string_line / 2
                            + row_in_line * (int)HexObject.EditorMode;
            int real_addr = row * HexObject.HexLineBase + hex_index_in_line + HexObject.Info.StartAddress;
            int index_in_byte = index_in_string_line % 2;

            return new Tuple<int, int>(real_addr, index_in_byte);
        }
        
        /// <summary>
        /// 根据byte索引得到其在字符串中的位置
        /// </summary>
        /// <param name="index">byte点索引</param>
        /// <returns>字符串索引值</returns>
        private int GetStringIndex(int index)
        {
            int indexFromStart = index - HexObject.Info.StartAddress;
            int indexInLine = indexFromStart % HexObject.HexLineBase;
            int line = indexFromStart / HexObject.HexLineBase;
            int indexInMod = indexInLine % (int)HexObject.EditorMode;
            int Mod = indexInLine / (int)HexObject.EditorMode;
            int PositionByIndex = line * HexObject.LineLength
                                + 10
                                + ((int)HexObject.EditorMode * 2 + 1) * Mod
                                + ((int)HexObject.EditorMode - 1 - indexInMod) * 2;
            return PositionByIndex;
        }

        /// <summary>
        /// 跳转到指定字节索引
        /// </summary>
        /// <param name="index">字节索引</param>
        public void GotoByteIndex(int index)
        {
            // Selects the byte's first digit, then scrolls only when that digit is outside the
            // current view.
            int indexInString = GetStringIndex(index);
            int line = indexInString / HexObject.LineLength;
            int indexInLine = indexInString % HexObject.LineLength;
            double WidthPerChar = ScrollViewer.ExtentWidth / HexObject.LineLength;
            double PositionX = indexInLine * WidthPerChar;
            double MinWidthViewable = ScrollViewer.HorizontalOffset;
            double MaxWidthViewable = ScrollViewer.HorizontalOffset + ScrollViewer.ViewportWidth;

            double HeightPerLine = ScrollViewer.ExtentHeight / hex_tb.LineCount;
            double PositionY = line * HeightPerLine;
            double MinHeightViewable = ScrollViewer.VerticalOffset;
            double MaxHeightViewabe = ScrollViewer.VerticalOffset + ScrollViewer.ViewportHeight;

            // Selection and scroll handlers are detached until the selection and scrolling are
            // done.
            RemoveSelectionChangedEvent();
            RemoveScrollChangedEvent();
            SelectIndex(indexInString, Key.None);
            if (PositionX > MaxWidthViewable)
            {
                // Past the right edge the view scrolls so the digit sits half a viewport in; past
                // the left edge it scrolls to ten characters before the digit.
                PositionX -= ScrollViewer.ViewportWidth/2;
                ScrollViewer.ScrollToHorizontalOffset(PositionX);
            }
            else if (PositionX < MinWidthViewable)
            {
                PositionX -= 10 * WidthPerChar;
                ScrollViewer.ScrollToHorizontalOffset(PositionX);
            }
            // A line above or below the view is scrolled to the top of the viewport.
            if (PositionY > MaxHeightViewabe || PositionY < MinHeightViewable)
            {
                ScrollViewer.ScrollToVerticalOffset(PositionY);
            }
            hex_tb.Focus();
            AddScrollChangedEvent();
            AddSelectionChangedEvent();
        }



        /// <summary>
        /// 查找下一个与指定字节匹配的字节位置并跳转
        /// 未找到返回false，找到返回true
        /// match_current表明是否从当前位置开始匹配，true包含当前位置，false不包含
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool GotoNextTargetByte(byte data, bool match_current)
        {
            // Searches from the caret's byte (or the byte after it) to the last address, then
            // wraps from StartAddress to the byte before the caret; with match_current false the
            // caret's own byte is in neither range.
            int index = GetHexByteIndex(hex_tb.SelectionStart).Item1;
            int start; 
            if (match_current)
            {
                start = index;
            }
            else
            {
                start = index + 1;
            }
            
            int result = FindNextWithinRange(start, HexObject.Info.StartAddress + HexObject.Info.Size - 1, data);
            if (result == -1)
            {
                result = FindNextWithinRange(HexObject.Info.StartAddress, index-1, data);
            }
            if (result == -1)
            {
                
                return false;
            }
            GotoByteIndex(result);
            return true;
        }

        private int FindNextWithinRange(int start, int end, byte data)
        {
            int result = -1;
            // Both ends are inclusive addresses; when start is greater than end the loop does not
            // run and -1 is returned.
            for (int i = start; i <= end; i++)
            {
                if (HexObject.Hex[i-HexObject.Info.StartAddress] == data )
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        # region 滚动事件处理
        private void hex_tb_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only a new args object is forwarded, so the same args instance arriving again
            // straight away is forwarded only once.
            if (ScrollChanged != null && last_scroll_args != e)
            {
                ScrollChanged(sender, e);
            }
            last_scroll_args = e;
        }

        private ScrollChangedEventArgs last_scroll_args;

        private void PART_ContentHost_Initialized(object sender, EventArgs e)
        {
            // The template's content host raises this; its sender becomes ScrollViewer and scroll
            // forwarding is attached here.
            ScrollViewer = sender as ScrollViewer;
            scroll_changed_handler = hex_tb_ScrollChanged;
            AddScrollChangedEvent();
        }

        public void AddScrollChangedEvent()
        {
            // Public so callers can suspend and resume forwarding, as GotoByteIndex does around
            // its own scrolling.
            ScrollViewer.ScrollChanged += scroll_changed_handler;
        }

        public void RemoveScrollChangedEvent()
        {
            ScrollViewer.ScrollChanged -= scroll_changed_handler;
        }
        #endregion
    }
}
