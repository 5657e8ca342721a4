/*
 * Shows and edits a chip image as hex words in a WPF window. There is a ROM grid and, when the
 * buffer reports an EEPROM, a second EEPROM grid. The constructor first fills a flat byte image
 * (dataFillArray), either by copying a buffer or by scattering 4-byte address/value records into
 * it. ProcessHexData then turns that image into hexSourceData and one hex string per word, and
 * SeparateRom/SeparateEEPRom plus the Bind methods cut those strings into rows with an ASCII
 * column. Cell edits and range fills update both the word strings (hexChangedData) and
 * hexSourceData. Saving either copies hexSourceData back into dataFillArray or sends runs of
 * non-default words to DllCaller to write a hex file, and merging loads another hex file into
 * dataFillArray and rebuilds the display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Media;

namespace ProgramUI
{

    public partial class Grid : Window
    {
        /// <summary>
        /// RomData 数据源
        /// </summary>
        private List<RowData> list_RomData;
        /// <summary>
        /// EEPRomData数据源
        /// </summary>
        private List<RowData> list_EEPRomData;
        /// <summary>
        /// 用户编辑的所有数据块
        /// </summary>
        private Dictionary<int, byte[]> dic_UserEditData;
        /// <summary>
        /// Hex helper used for address labels, for the ConverseArray byte-order transform, for
        /// turning hex strings into bytes and for checking typed input.
        /// </summary>
        private DataFormat dataFormat;
        
        /// <summary>
        /// ASCII cell (column index 9) of the row being edited. EndEdit looks it up and writes the
        /// rebuilt ASCII text straight into it.
        /// </summary>
        DataGridCell Cell;
        /// <summary>
        /// 每行地址数量 (不包含AscII字符)
        /// </summary>
        int row_AddrCount = 16 / 2;
        /// <summary>  
        /// 指令字长
        /// </summary>
        int instruc_type = 2;
        
        /// <summary>
        /// Set by cell edits, fills and merges, and cleared only after a buffer or file save.
        /// Edit_Closed asks whether to save only while it is true.
        /// </summary>
        bool IsChanged = false;
        /// <summary>
        /// 关闭窗口时  是否显示保存消息
        /// </summary>
        bool IsShowSave = false;
        /// <summary>
        /// 是否从ROM中提取
        /// </summary>
        bool fromRom;
        /// <summary>
        /// 是否从缓冲区得到数据
        /// </summary>
        bool fromBuffer;
        /// <summary>
        /// 页面是否已全部填充
        /// </summary>
        bool isFill = false;

        /// <summary>
        /// Supplies the chip geometry (ROM word count, row counts, EEPROM presence and byte start),
        /// the default fill settings and the initial byte image. Only the data constructor sets it.
        /// </summary>
        BufferData bufferData;
        /// <summary>
        /// Kept as a field so its BegAddr, EndAddr and FillString can be read after the modal
        /// dialog closes.
        /// </summary>
        FillWindow fillWin;

        /// <summary>
        /// Main window set through SetUser. OpenGridFile calls its OpenFile and the close prompt is
        /// owned by it, so SetUser must run before either happens.
        /// </summary>
        UserInterface user;

        /// <summary>
        /// Path shown in the title and used by Save and by the close prompt. SaveAsFile replaces it
        /// with the chosen file.
        /// </summary>
        string hexFile_Download = "";

        /// <summary>
        /// 导入hex的原始数据
        /// </summary>
        byte[] hexArray;
        /// <summary>
        /// 导入Hex的原始长度 (length/2为实际指令长度)
        /// </summary>
        int hexLength = 0;

        /// <summary>
        /// 用于存储百分之96的空间是OA的，但存储ROM的原始数据时仍然要存储OA
        /// </summary>
        byte[] hexSourceData;
        /// <summary>
        /// 显示时用的字符串数组
        /// </summary>
        string[] hexStringArray;
        /// <summary>
        /// 经过用户修改后的Hex数据   将修改的数据  转换为字符串格式  用于保存为Hex文件  
        /// </summary>
        string[] hexChangedData;
        /// <summary>
        /// 填充Hex文件时所使用的字节数组   
        /// 得到文件中具体的数据值  百分之96空间的Hex：结果包含OA   百分之百空间的Hex：结果不包括OA
        /// </summary>
        byte[] dataFillArray;

        /// <summary>
        /// 保存文件时使用的校验和
        /// </summary>
        long hexCheckSum;

        /// <summary>
        /// ROM大小；即行数 RomAllData.Length =  romMaxline * row_AddrCount
        /// </summary>
        int romMaxLine;
        /// <summary>
        /// 地址值字符串数组
        /// </summary>
        string[] romLineNum;        //地址
        /// <summary>
        /// 均分Rom File后的数据
        /// </summary>
        string[] RomAllData;       //数据部分

        /// <summary>
        /// EEPRom大小，即行数 EEPRomAllData.Length = EEPRomMaxline * row_AddrCount
        /// </summary>
        int EEPRomMaxline;
        /// <summary>
        /// 地址
        /// </summary>
        string[] EEPlineNum;
        /// <summary>
        /// 均分EEpRom File 后的数据
        /// </summary>
        string[] EEPRomAllData;    //数据部分    

        /// <summary>
        /// Rom Data对应的AsciCode  数据格式为：x
        /// </summary>
        string[] asci_Rom;
        /// <summary>
        /// EEPRom Data对应的AsciCode 数据格式为：x
        /// </summary>
        string[] asci_EEPRom;     //Ascli值部分

        /// <summary>
        /// 用户编辑单个数据后  者记录之前的值  用于与文本框内的文本相比较  若相同则不做操作  不相同则向补全左边的值；实际字宽为8的话 数据格式为：xx
        /// </summary>
        string preValue1 = "";
        /// <summary>
        /// 将16进制数据转换成string类型   用作文本框的默认值
        /// </summary>
        string defValue_fillHex = "";

        /// <summary>
        /// 用shortArray数组赋值 dataFillArray[]数组时  将用此值来赋值
        /// </summary>
        int defValue_setHex;
        /// <summary>
        /// 保存到数组时将用此值来赋值
        /// </summary>
        int defValue_saveHex;

        /// <summary>
        /// Creates the hex helper and builds the XAML controls. The data constructor chains here,
        /// so dataGrid1, dataGrid2 and the tabs exist before any data work starts.
        /// </summary>
        public Grid()
        {
            this.dataFormat = new DataFormat();
            this.InitializeComponent();
        }

        /// <summary>
        /// The steps after the field setup must keep their order. DrawDataGrid needs row_AddrCount,
        /// Init fills dataFillArray, ProcessHexData reads that array to build the word strings, and
        /// SetHexData splits and binds those strings.
        /// </summary>
        public Grid(BufferData bufferData, byte[] hexArray, int hexLength, bool fromRom, string currentHexFile, bool isFromBuffer)
            : this()
        {
            this.bufferData = bufferData;
            this.hexArray = hexArray;
            this.hexLength = hexLength;
            this.fromRom = fromRom;
            this.fromBuffer = isFromBuffer;
            this.hexFile_Download = currentHexFile;

            // Only the title depends on the source. The flags chosen here later decide whether
            // Save writes to the buffer or to hexFile_Download.
            if (this.fromRom)   //若是从ROM来 则与用户无关
            {
                this.Title = this.Title + " -- " + "ROM";
            }
            else if (this.fromBuffer)
            {
                this.Title = this.Title + " -- " + "缓冲区";
            }
            else
            {
                this.Title = this.Title + " -- " + hexFile_Download;
            }

            // The image starts as a copy of the buffer's initial array. The hex-file paths in Init
            // overwrite only the addresses their records name, so every other byte keeps the
            // buffer's value.
            dataFillArray = new byte[bufferData.GetTotalInitArray.Length];
            bufferData.GetTotalInitArray.CopyTo(dataFillArray, 0);//Hex文件导入的文件

            // Row counts come from the buffer; each row shows 16 bytes, so the line-label and
            // ASCII arrays get one slot per row.
            romMaxLine = bufferData.MaxLine;
            romLineNum = new string[romMaxLine];
            EEPRomMaxline = bufferData.GetEEPMaxline;
            EEPlineNum = new string[EEPRomMaxline];

            // Words per row is 16 bytes divided by the word size: 8 for 2-byte words and 4 for
            // 4-byte words. It must be set here, before DrawDataGrid uses it for the column count.
            row_AddrCount = 16 / instruc_type;                            //每行地址数量 (不包括最后一栏的AscII字符)
            // RomAllData and EEPRomAllData hold one hex string per word; the ASCII arrays hold one
            // string per row.
            RomAllData = new string[bufferData.ChipRomSize];
            EEPRomAllData = new string[bufferData.GetEEPRomSize];
            asci_Rom = new string[romMaxLine];
            asci_EEPRom = new string[EEPRomMaxline];

            // Sets defValue_fillHex, which later decides which words count as empty when saving
            // and which merged bytes are ignored.
            GetDefaultFillValue();
            DrawDataGrid();
            Init();                                           //设置各类值
            ProcessHexData();                                 //处理显示的数据格式
            SetHexData();                                     //设置各类值 并绑定数据源
        }

        public void SetUser(UserInterface user)
        {
            this.user = user;
        }

        #region Properties
        public string GetHexFilePath
        {
            get { return hexFile_Download; }
        }

        public string[] GethexChangedData()
        {
            return this.hexChangedData;
        }

        public byte[] GethexSourceData
        {
            get { return this.hexSourceData; }
        }

        public byte[] GetDataFillArray
        {
            get { return this.dataFillArray; }
            set { this.dataFillArray = value; }
        }

        public long GetHexCheckSum
        {
            get { return hexCheckSum; }
            set { hexCheckSum = value; }
        }
        #endregion

        /// <summary>
        /// 绘制DataGrid数据列
        /// </summary>
        public void DrawDataGrid()
        {

            // Splits the grid width left after a 230-unit reserve into eight equal shares; for
            // example, a width of 870 gives 80 per data column.
            double dataWidth = (dataGrid1.Width - 230) / 8;
            // Each column binds to OffsetN on RowData, which has only Offset1 to Offset8, so
            // row_AddrCount cannot go above 8.
            for (int i = 1; i <= row_AddrCount; i++)
            {
                DataGridTextColumn col = new DataGridTextColumn()
                {
                    Header = "offset" + i.ToString(),
                    Width = dataWidth,
                    Binding = new System.Windows.Data.Binding("Offset" + i.ToString())
                };
                this.dataGrid1.Columns.Add(col);
            }

            DataGridTextColumn Col_AsciCode = new DataGridTextColumn()
            {
                Header = "asciCode",
                Width = 125,
                Binding = new System.Windows.Data.Binding("AsciCode")
            };
            this.dataGrid1.Columns.Add(Col_AsciCode);
            // The offset columns are appended after the grid's existing columns. Index 0 (the
            // address column) and index row_AddrCount+1 (the ASCII column when one column precedes
            // the offsets) are locked, and EndEdit relies on this layout.
            dataGrid1.Columns[0].IsReadOnly = true;
            dataGrid1.Columns[row_AddrCount + 1].IsReadOnly = true;

            // The EEPROM grid gets the same column layout, but only when the buffer reports an
            // EEPROM.
            if (bufferData.EEPRomExist)
            {
                double eepDataWidth = (dataGrid2.Width - 230) / 8;
                for (int i = 1; i <= row_AddrCount; i++)
                {
                    DataGridTextColumn col = new DataGridTextColumn()
                    {
                        Header = "offset" + i.ToString(),
                        Width = dataWidth,
                        Binding = new System.Windows.Data.Binding("Offset" + i.ToString())
                    };
                    this.dataGrid2.Columns.Add(col);
                }

                DataGridTextColumn eep_Col_AsciCode = new DataGridTextColumn()
                {
                    Header = "asciCode",
                    Width = 125,
                    Binding = new System.Windows.Data.Binding("AsciCode")
                };
                this.dataGrid2.Columns.Add(eep_Col_AsciCode);
                dataGrid2.Columns[0].IsReadOnly = true;
                dataGrid2.Columns[row_AddrCount + 1].IsReadOnly = true;
            }
            else
            {
                // Without an EEPROM the EEPROM tab is disabled, so EEPROM_Edit can never be
                // selected in the handlers that branch on it.
                this.EEPRom_Edit.IsEnabled = false;
            }
        }

        /// <summary>
        /// 初始化一堆东西
        /// </summary>
        public void Init()
        {
            // Any exception, such as a record address past the end of dataFillArray, is shown in a
            // message box and stops the remaining records from being applied.
            try
            {
                #region //左侧地址模块
                // Each label is the word index of the row's first word, padded to 8 characters;
                // with 8 words per row, row 3 is labelled from the value 24.
                for (int rowindex = 0; rowindex < romMaxLine; rowindex++)
                {
                    romLineNum[rowindex] = dataFormat.ConvertIntToStr(row_AddrCount * rowindex);
                    romLineNum[rowindex] = romLineNum[rowindex].PadLeft(8, '0');
                }

                if (bufferData.EEPRomExist)
                {
                    for (int rowindex = 0; rowindex < EEPRomMaxline; rowindex++)
                    {
                        EEPlineNum[rowindex] = dataFormat.ConvertIntToStr(row_AddrCount * rowindex);
                        EEPlineNum[rowindex] = EEPlineNum[rowindex].PadLeft(8, '0');
                    }
                }
                #endregion

                #region //初始化dataFillArray[]数组
                //将 dataFillArray[] 填充满   
                //即可按地址直接引用到其元素
                if (fromBuffer)
                {
                    // A buffer image replaces the whole array, but only when both lengths match.
                    // Otherwise the method returns and the buffer's initial copy stays in place.
                    if (dataFillArray.Length != hexArray.Length)
                        return;
                    else
                    {
                        this.hexArray.CopyTo(dataFillArray, 0);
                    }
                }
                else if (fromRom)
                {

                    // Each 4-byte record holds a 3-byte big-endian address and then a value byte.
                    // For example, record 00 01 02 5A gives address 0x000102 = 258, so
                    // dataFillArray[258] becomes 0x5A. This path walks only the first hexLength
                    // bytes.
                    for (int i = 0; i < hexLength; i += 4)
                    {
                        int secondByteAddr = i + 3;//第二个字节的原始地址值
                        //数据之间是 97对换  所以折算成实际的地址值
                        int convertAddrInt = hexArray[i + 2] + hexArray[i + 1] * 256 + hexArray[i] * 256 * 256;
                        //第一个字节为OA 不予理会  提取Hex文件的第二个字节到实际的dataArray[]中
                        dataFillArray[convertAddrInt] = hexArray[secondByteAddr];
                    }
                }
                else
                {

                    // For a hex file every record in hexArray is applied, using the same 3-byte
                    // address plus value layout as the ROM path.
                    for (int i = 0; i < hexArray.Length; i += 4)
                    {
                        int secondByteAddr = i + 3;//第二个字节的原始地址值
                        //数据之间是 97对换  所以折算成实际的地址值
                        int convertAddrInt = hexArray[i + 2] + hexArray[i + 1] * 256 + hexArray[i] * 256 * 256;
                        //第一个字节为OA 不予理会  提取Hex文件的第二个字节到实际的dataArray[]中
                        dataFillArray[convertAddrInt] = hexArray[secondByteAddr];
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + ex.Source);
            }
        }

        /// <summary>
        /// 计算ROM数据  得到的校验和
        /// </summary>
        public void CalulateHexDataSum()
        {
            // The checksum is a plain sum of byte values into a long. It is reset first, so
            // repeated calls do not accumulate.
            this.hexCheckSum = 0;
            // Sums the first ChipRomSize*2 bytes, which covers the ROM when each word is 2 bytes;
            // for example, 0x1000 words gives bytes 0 to 0x1FFF.
            for (int i = 0; i < (bufferData.ChipRomSize * 2); i++)
            {
                hexCheckSum = hexCheckSum + dataFillArray[i];
            }

            if (bufferData.EEPRomExist)
            {
                // The EEPROM part is summed from its real byte start to the end of the image.
                for (int i = bufferData.GetEEPRomRealAddr; i < dataFillArray.Length; i++)
                {
                    hexCheckSum = hexCheckSum + dataFillArray[i];
                }
            }
        }

        /// <summary>
        /// 根据操作步长来得到hexStringArray[]
        /// </summary>
        public void ProcessHexData()
        {
            // Works on a copy so dataFillArray keeps the raw image. hexSourceData is then replaced
            // by the ConverseArray result, and all display and edit code uses that result.
            this.hexSourceData = new byte[dataFillArray.Length];
            this.dataFillArray.CopyTo(this.hexSourceData, 0);
            byte[] hexSourceDataArray = this.dataFormat.ConverseArray(this.hexSourceData, this.instruc_type);
            this.hexSourceData = hexSourceDataArray;

            // Allocates one string per 2 bytes, rounded up; for example, 0x2100 bytes gives 0x1080
            // strings.
            this.hexStringArray = new string[(this.hexSourceData.Length + 1) / 2];

            if (this.instruc_type == 2)     //两个字节存储一个汇编码
            {
                // Each pair of bytes becomes four uppercase hex digits, with the first byte as the
                // high digits; for example, bytes 0x12 and 0xAB give "12AB".
                for (int i = 0, j = 0; i < this.hexSourceData.Length && j < hexStringArray.Length; j++, i += 2)
                {
                    string curString = "";
                    string hexConstant = "0123456789ABCDEF";
                    byte b0 = hexSourceData[i];
                    byte b1 = hexSourceData[i + 1];
                    curString += hexConstant[(b0 >> 4) & 0xF];
                    curString += hexConstant[b0 & 0xF];
                    curString += hexConstant[(b1 >> 4) & 0xF];
                    curString += hexConstant[b1 & 0xF];

                    hexStringArray[j] = curString;
                }
            }
            else if (this.instruc_type == 4)  //四个字节存储一个汇编码
            {
                // For 4-byte words only ChipRomSize strings are produced, each from four
                // consecutive bytes, so the remaining entries of the array stay null.
                for (int i = 0, j = 0; i < this.hexSourceData.Length && j < this.bufferData.ChipRomSize; j++, i += 4)
                {
                    string curString = "";
                    string hexConstant = "0123456789ABCDEF";
                    byte b0 = hexSourceData[i];
                    byte b1 = hexSourceData[i + 1];
                    byte b2 = hexSourceData[i + 2];
                    byte b3 = hexSourceData[i + 3];
                    curString += hexConstant[(b0 >> 4) & 0xF];
                    curString += hexConstant[b0 & 0xF];
                    curString += hexConstant[(b1 >> 4) & 0xF];
                    curString += hexConstant[b1 & 0xF];
                    curString += hexConstant[(b2 >> 4) & 0xF];
                    curString += hexConstant[b2 & 0xF];
                    curString += hexConstant[(b3 >> 4) & 0xF];
                    curString += hexConstant[b3 & 0xF];

                    hexStringArray[j] = curString;
                }
            }

            this.hexChangedData = new string[this.hexStringArray.Length];
            // hexChangedData is pointed at the same array as hexStringArray, so later edits
            // through hexChangedData also show in hexStringArray, and the array allocated on the
            // line above is discarded.
            this.hexChangedData = this.hexStringArray;          //后面将使用这个   这个数组key值为地址  Value 为数据值
        }

        /// <summary>
        /// 把Hex文件ROM部分  均分为hexStringArray.Length / row_AddrCount 行* row_AddrCount列的二维的字符串数组 
        /// 每行实际有row_AddrCount个数据
        /// </summary>
        public void SeparateRom()
        {
            // Copies the first ChipRomSize word strings, which makes RomAllData hold the ROM
            // region that BindRomData slices into rows.
            for (int i = 0, j = 0; i < bufferData.ChipRomSize; i++, j++)
            {
                RomAllData[j] = hexChangedData[i];
            }

            // Each ASCII string covers the 16 bytes of its row, starting at byte i*16 of
            // hexSourceData.
            for (int i = 0; i < romMaxLine; i++)
            {
                string tempStr = "";
                for (int j = 0; j < 16; j++)
                {
                    byte curByte = hexSourceData[i * 16 + j];
                    char tempChar;
                    // Only bytes 33 to 125 ('!' to '}') are shown as characters. Space, '~',
                    // control bytes and bytes above 125 all become '.'.
                    if (curByte >= 33 && curByte <= 125)
                    {
                        tempChar = (char)curByte;
                    }
                    else
                    {
                        tempChar = '.';
                    }

                    tempStr += tempChar;
                }

                asci_Rom[i] = tempStr;
            }
        }

        /// <summary>
        /// 把Hex文件EEPROM部分  均分为hexStringArray.Length / row_AddrCount 行* row_AddrCount列的二维的字符串数组 
        /// 每行实际有row_AddrCount个数据
        /// </summary>
        public void SeparateEEPRom()
        {
            #region //EEP的实际值
            if (bufferData.EEPRomExist)
            {
                // The EEPROM byte start is turned into a word index; for example, byte 0x2000 with
                // 2-byte words is word 0x1000. GetEEPRomSize words are then copied from there.
                int addr = bufferData.GetEEPRomRealAddr / instruc_type;
                for (int i = 0; i < bufferData.GetEEPRomSize; i++)
                {
                    EEPRomAllData[i] = hexChangedData[addr];
                    addr = addr + 1;
                }
            }
            #endregion
            #region //EEP的ASCII值
            // This ASCII loop runs whether or not an EEPROM exists; with EEPRomMaxline 0 it does
            // nothing.
            for (int i = 0; i < EEPRomMaxline; i++)
            {
                string tempStr = "";
                int initAddr = bufferData.GetEEPRomRealAddr;
                for (int j = 0; j < 16; j++)
                {
                    // Bytes are read from the EEPROM's real byte start plus 16 per row, matching
                    // the word copy above.
                    byte curByte = hexSourceData[i * 16 + j + initAddr];
                    char tempChar;
                    if (curByte >= 33 && curByte <= 125)
                    {
                        tempChar = (char)curByte;
                    }
                    else
                    {
                        tempChar = '.';
                    }


                    tempStr += tempChar;
                }

                asci_EEPRom[i] = tempStr;
            }
            #endregion
        }

        /// <summary>
        /// 绑定Rom   填值到DataGrid中 在桌面显示
        /// </summary>
        public void BindRomData()
        {
            // A new list is built on every call, and assigning it as ItemsSource refreshes the
            // whole grid. RowData raises no change notifications, so replacing the list is how new
            // values reach the screen.
            list_RomData = new List<RowData>();

            RowData r;
            int index = 0;
            for (int i = 0; i < romMaxLine; i++)
            {
                // Each row takes eight consecutive word strings; for example, row 2 uses
                // RomAllData[16] to RomAllData[23].
                r = new RowData(
                            romLineNum[i],
                            RomAllData[index],
                            RomAllData[index + 1],
                            RomAllData[index + 2],
                            RomAllData[index + 3],
                            RomAllData[index + 4],
                            RomAllData[index + 5],
                            RomAllData[index + 6],
                            RomAllData[index + 7],
                            asci_Rom[i]
                );
                list_RomData.Add(r);
                index += 8;
            }

            this.dataGrid1.ItemsSource = list_RomData;
        }

        public void BindEEPRomData()
        {
            // When there is no EEPROM, dataGrid2 keeps whatever source it had and list_EEPRomData
            // is not touched.
            if (bufferData.EEPRomExist)
            {
                list_EEPRomData = new List<RowData>();
                RowData r;
                int index = 0;
                for (int i = 0; i < EEPRomMaxline; i++)
                {
                    r = new RowData(
                                EEPlineNum[i],
                                EEPRomAllData[index],
                                EEPRomAllData[index + 1],
                                EEPRomAllData[index + 2],
                                EEPRomAllData[index + 3],
                                EEPRomAllData[index + 4],
                                EEPRomAllData[index + 5],
                                EEPRomAllData[index + 6],
                                EEPRomAllData[index + 7],
                                asci_EEPRom[i]
                    );
                    list_EEPRomData.Add(r);
                    index += 8;
                }
                this.dataGrid2.ItemsSource = list_EEPRomData;
            }

        }

        /// <summary>
        /// 用来单独绑定数据到页面  放在了这个方法中
        /// </summary>
        public void SetHexData()
        {
            try
            {
                // With 2-byte words the split and bind steps run. With 4-byte words only the row
                // lists are rebuilt from the existing RomAllData and EEPRomAllData.
                if (this.instruc_type == 2)   //2个字节组称一条汇编码
                {
                    // After FillData, only the tab that was filled is split and rebound; isFill is
                    // cleared first, so the next call rebuilds both tabs again.
                    if (isFill)
                    {
                        isFill = false;
                        if (this.Rom_Edit.IsSelected)
                        {
                            SeparateRom();
                            BindRomData();
                        }
                        else if (this.EEPRom_Edit.IsSelected)
                        {
                            SeparateEEPRom();
                            BindEEPRomData();
                        }
                    }
                    else
                    {
                        // The full rebuild splits both regions before binding, because each Bind
                        // reads the arrays its Separate call fills.
                        SeparateRom();
                        SeparateEEPRom();
                        BindRomData();
                        BindEEPRomData();
                    }
                }
                else if (this.instruc_type == 4)  //4个字节组成一条汇编码
                {
                    #region //初始化ROM页面数据
                    // Builds rows of four words plus ASCII through the six-argument RowData
                    // constructor, so Offset5 to Offset8 stay null.
                    list_RomData = new List<RowData>();
                    RowData r;
                    int index = 0;
                    for (int i = 0; i < romMaxLine; i++)
                    {
                        r = new RowData(
                                    romLineNum[i],
                                    RomAllData[index],
                                    RomAllData[index + 1],
                                    RomAllData[index + 2],
                                    RomAllData[index + 3],
                                    asci_Rom[i]
                        );
                        list_RomData.Add(r);
                        index += 4;
                    }
                    #endregion

                    #region //初始化EEPROM页面数据
                    if (bufferData.EEPRomExist)
                    {
                        list_EEPRomData = new List<RowData>();
                        RowData e;
                        int eep_index = 0;
                        for (int i = 0; i < EEPRomMaxline; i++)
                        {
                            e = new RowData(
                                        EEPlineNum[i],
                                        EEPRomAllData[eep_index],
                                        EEPRomAllData[eep_index + 1],
                                        EEPRomAllData[eep_index + 2],
                                        EEPRomAllData[eep_index + 3],
                                        asci_EEPRom[i]
                            );
                            list_EEPRomData.Add(e);
                            eep_index += 4;
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + ex.Source);
            }
        }

        /// <summary>
        /// 按下Enter鍵，定位到该行该列地址，并进入编辑状态
        /// </summary>
        private void GoToAddr(object sender, KeyEventArgs e)
        {

            // Reacts only to Enter. The text is read as a hexadecimal word address relative to the
            // selected region.
            if (e.Key == Key.Enter)
            {
                string text = this.tb_RomAddr.Text.Trim();
                int addr = 0;

                try
                {
                     // Any parse failure, including empty text, shows an error and leaves the grid
                     // as it is.
                     addr = Convert.ToInt32(text, 16);
                }
                catch (Exception)
                {
                    MessageBox.Show("输入格式不正确。", "错误");
                    return;
                }
                //计算行号与列号
                int addr_row = addr / row_AddrCount;
                // Turns a word address into a row and a column. With 8 words per row, 0x1A (26) is
                // row 3 and column 2, and the cell index is 3 because column 0 holds the address.
                int addr_column = addr % row_AddrCount;
                //判断是Rom还是EEPRom编辑模式

                if (this.Rom_Edit.IsSelected)   //ROM
                {
                    // ROM addresses are bounded by the ROM word count. EEPROM addresses are
                    // checked against the EEPROM word count, because they count from the EEPROM
                    // start.
                    if (addr >= bufferData.ChipRomSize)
                    {
                        MessageBox.Show("地址范围越界。", "错误");
                        return;
                    }
                    // The lookup may scroll the grid to create the row and cell. A null result
                    // means the cell still could not be created, and nothing happens.
                    DataGridCell cell = GetDataGridRomCell(addr_row, addr_column + 1);
                    if (cell == null)
                    {
                        return;
                    }
                    else
                    {
                        // A text cell that is not being edited shows a TextBlock. Its current text
                        // is stored in preValue1 so EndEdit can tell whether the value changed.
                        TextBlock textboxNow = (TextBlock)cell.Content;
                        preValue1 = textboxNow.Text;
                        cell.IsSelected = true;
                        cell.IsEditing = true;
                        cell.Focus();
                    }
                }
                else if (this.EEPRom_Edit.IsSelected)   //EEPROM
                {
                    // Same flow as the ROM branch, but on dataGrid2 and bounded by the EEPROM word
                    // count.
                    if (addr >= bufferData.GetEEPRomSize)
                    {
                        MessageBox.Show("地址范围越界。", "错误");
                        return;
                    }
                    DataGridCell cell = GetDataGridEECell(addr_row, addr_column + 1);

                    if (cell == null)
                    {
                        return;
                    }
                    else
                    {
                        TextBlock textboxNow = (TextBlock)cell.Content;
                        preValue1 = textboxNow.Text;
                        cell.IsSelected = true;
                        cell.IsEditing = true;
                        cell.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// 使用GetDataGridRomCell 方法获取具体Cell时一定要在DataGrid加载完数据后 再使用这个方法
        /// 并且只能是第二页之后的  第一页的方法无效 会返回null
        /// </summary>
        private DataGridCell GetDataGridRomCell(int rowIndex, int cellIndex)
        {
            // Row containers exist only for rows the grid has created. A missing row is scrolled
            // into view and the layout is forced, so the container can be read on the second
            // attempt.
            DataGridRow row = (DataGridRow)dataGrid1.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row == null)
            {
                // Items[rowIndex] throws when the row index is outside the items, so callers must
                // range-check addresses first, as GoToAddr does.
                dataGrid1.ScrollIntoView(dataGrid1.Items[rowIndex]);
                dataGrid1.UpdateLayout();
                row = (DataGridRow)dataGrid1.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            }
            if (row != null)
            {
                // The cells of a row live in a DataGridCellsPresenter inside the row's visual
                // tree, found here by a depth-first search.
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);
                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(cellIndex);
                if (cell == null)
                {
                    // A cell container can still be missing for a column that has not been
                    // created, so the grid is scrolled to that column and the lookup is retried
                    // once.
                    dataGrid1.ScrollIntoView(row, dataGrid1.Columns[cellIndex]);
                    dataGrid1.UpdateLayout();
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(cellIndex);
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetDataGridRomCell, on the EEPROM grid.
        /// </summary>
        private DataGridCell GetDataGridEECell(int rowIndex, int cellIndex)
        {
            DataGridRow row = (DataGridRow)dataGrid2.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row == null)
            {
                dataGrid2.ScrollIntoView(dataGrid2.Items[rowIndex]);
                dataGrid2.UpdateLayout();
                row = (DataGridRow)dataGrid2.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            }
            if (row != null)
            {
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(row);
                DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(cellIndex);
                if (cell == null)
                {
                    dataGrid2.ScrollIntoView(row, dataGrid2.Columns[cellIndex]);
                    dataGrid2.UpdateLayout();
                    cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(cellIndex);
                }
                return cell;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T. It checks each child
        /// before that child's own subtree, and returns null when none is found.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent)
       where T : Visual
        {
            T child = default(T);
            int iNumVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int iCounter = 0; iCounter < iNumVisuals; iCounter++)
            {
                Visual oVisual = (Visual)VisualTreeHelper.GetChild(parent, iCounter);
                child = oVisual as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(oVisual);
                }
                if (child != null)
                    break;
            }
            return child;
        }

        #region //控件点击事件
        /// <summary>
        /// 打开Hex文件按键
        /// </summary>
        private void OpenGridFile(Object sender, RoutedEventArgs e)
        {
            // Opening a file is handed to the main window, which must have been set through
            // SetUser.
            this.user.OpenFile();
        }

        /// <summary>
        /// 保存hex文件
        /// </summary>
        private void SaveGridFile(object sender, RoutedEventArgs e)
        {
            // Resetting IsShowSave to false means the message inside the buffer branch below is
            // not shown for this save.
            this.IsShowSave = false;      //这次操作时需要显示结果

            string filename = "";
            // Data that came from the ROM or a buffer goes back only into dataFillArray. Writing
            // it to disk needs Save As, which also clears both flags.
            if (fromRom || fromBuffer)       //从ROM或者Buffer窗口中打开的 则只更新数据即可    若需要保存到文件 则进行另存为操作
            {
                SaveBufferData();
                save.IsEnabled = false;
                IsChanged = false;
                if (IsShowSave)
                {
                    MessageBox.Show("Hex已保存。", "完成");
                }
                return;
            }
            else
            {
                filename = hexFile_Download;
            }
            // Saving a file passes false, so no confirmation message is shown when the save
            // succeeds.
            SaveFile(filename, false);
        }

        /// <summary>
        /// 保存Hex数据至缓冲区   同时更新hexArray
        /// </summary>
        public void SaveBufferData()
        {
            // Works on a copy of hexSourceData, applies the same ConverseArray transform that
            // ProcessHexData used, and writes the result over dataFillArray from index 0. The
            // array allocated for converseBytes is discarded in favour of the returned one.
            byte[] hexSourceDataArray = new byte[hexSourceData.Length];
            hexSourceData.CopyTo(hexSourceDataArray, 0); //hexSourceData 此数组中存储的还是 百分之96的时0A OA
            byte[] converseBytes = new byte[hexSourceData.Length];

            converseBytes = this.dataFormat.ConverseArray(hexSourceDataArray, this.instruc_type); //hexSourceDataArray 中被处理后为真正实际值
            converseBytes.CopyTo(dataFillArray, 0);                                                     //dataFillArray 为真正实际值
        }

        /// <summary>
        /// 保存文件
        /// </summary>
        public void SaveFile(String filename, bool isShowInfo)
        {
            // Rebuilds dic_UserEditData from the current word strings, so fills and edits made
            // since the last save are included.
            GetSendDataBlocks();
            int fileNameLength = filename.Length;
            // The library's data is cleared before adding blocks, so only this call's blocks go
            // into the saved file.
            DllCaller.HEXClear();
            if (dic_UserEditData.Count > 0)
            {
                int dicCount = dic_UserEditData.Count;
                Dictionary<int, byte[]>.KeyCollection keyColl = dic_UserEditData.Keys;

                foreach (int key in keyColl)
                {
                    // Each block is added at its byte address, which is its key, along with its
                    // length.
                    DllCaller.HEXAddData(key, this.dic_UserEditData[key], this.dic_UserEditData[key].Length);
                }
            }
            // Passes the buffer's default mark and default value to the library when writing the
            // file.
            int defMark = bufferData.DefaultMarkInt;
            int defVaue = bufferData.DefaultValueInt;

            // On DGC_INVALIDHEXFILE the method returns without any message. Only 0 counts as success, which
            // syncs the buffer and clears the changed state.
            int result = DllCaller.HEXSaveFile(filename, defVaue, defMark);
            if (result == DllCaller.Devie_Define.DGC_INVALIDHEXFILE)
                return;
            if (result == 0)
            {
                SaveBufferData(); //更新数据至缓冲区

                IsChanged = false;

                save.IsEnabled = false;
                if (isShowInfo)
                {
                    MessageBox.Show("Hex已保存。", "完成");
                }
            }
        }

        /// <summary>
        /// 将默认值转变为string
        /// </summary>
        public void GetDefaultFillValue()
        {

            // "0xFF" and "0x00" map to fixed values. Any other string keeps the 0xFF byte settings
            // and uses its own digits as the text of an empty word.
            if (this.bufferData.DefaultValue == "0xFF")
            {
                this.defValue_setHex = 0xFF;
                this.defValue_saveHex = 0xFFFF;
                this.defValue_fillHex = "FFFF";
            }
            else if (this.bufferData.DefaultValue == "0x00")
            {
                this.defValue_setHex = 0x00;
                this.defValue_saveHex = 0x00;
                this.defValue_fillHex = "0000";
            }
            else
            {
                this.defValue_setHex = 0xFF;
                this.defValue_saveHex = 0xFFFF;
                // Removes a 0x or 0X prefix, so "0x1234" gives "1234". A value shorter than two
                // characters makes Substring throw here.
                if (this.bufferData.DefaultValue.Substring(0, 2).ToUpper() == "0X")
                {
                    this.defValue_fillHex = this.bufferData.DefaultValue.Substring(2, this.bufferData.DefaultValue.Length - 2);
                }
                else
                {
                    this.defValue_fillHex = this.bufferData.DefaultValue;
                }
            }
        }

        /// <summary>
        /// 将修改的数据装入字典中
        /// </summary>
        public void GetSendDataBlocks()
        {
            try
            {
                #region //将Rom部分的相邻连续数据放到块中
                // The dictionary is rebuilt on each call. An exception from a conversion or a
                // duplicate key is shown in a message box and leaves the blocks built so far.
                this.dic_UserEditData = new Dictionary<int, byte[]>();

                string defValueString = defValue_fillHex;

                int countLength = 0;
                // Groups consecutive ROM words that differ from the default text into blocks. For
                // example, with default "FFFF" and words FFFF, 1234, 5678, FFFF, one block of
                // words 1 and 2 is stored under byte address 2.
                for (int i = 0; i < RomAllData.Length; )
                {
                    if (hexChangedData[i] != defValueString)  //不相同则计数
                    {
                        countLength = countLength + 1;
                        i = i + 1;
                        if (i < RomAllData.Length)
                            continue;
                    }

                    // When a default word or the end of the array stops a run, i is one past the
                    // run, so i minus countLength is the first word of the run.
                    int addr = i - countLength;
                    List<byte> blockData = new List<byte>();
                    if (countLength > 0)
                    {
                        for (int j = addr; j < countLength + addr; j++)
                        {
                            byte[] converseBytesTemp = this.dataFormat.GetByteArray(hexChangedData[j]);
                            byte[] realBytes = this.dataFormat.ConverseArray(converseBytesTemp, this.instruc_type);

                            foreach (byte b in realBytes)
                            {
                                blockData.Add(b);
                            }
                        }
                        // Each word string is turned into bytes, put through ConverseArray and
                        // appended. The block key is the first word index times the word size,
                        // which is a byte address.
                        dic_UserEditData.Add(addr * instruc_type, blockData.ToArray());
                    }
                    i = i + 1;
                    countLength = 0;    //遇到默认值（数据块中的分界线）或者是HEXChangedData数组结束时将计数器重置
                }
                #endregion

                #region //将EEPRom部分相连续的数据放到块中
                // The EEPROM is added as one block covering all of its words, whether or not they
                // hold the default value.
                if (bufferData.EEPRomExist)
                {
                    List<byte> eep_blockData = new List<byte>();
                    int eep_addr = bufferData.GetEEPRomRealAddr / instruc_type;   //EEP的起始地址
                    for (int i = 0, j = eep_addr; i < EEPRomAllData.Length; i++)
                    {
                        byte[] converseBytesTemp = this.dataFormat.GetByteArray(hexChangedData[j]);
                        byte[] bytes = new byte[converseBytesTemp.Length];
                        converseBytesTemp.CopyTo(bytes, 0);
                        byte[] realBytes = this.dataFormat.ConverseArray(bytes, this.instruc_type);

                        foreach (byte b in realBytes)
                        {
                            eep_blockData.Add(b);
                        }
                        j = j + 1;
                    }

                    // The EEPROM block is keyed by its word start times the word size, which gives
                    // its real byte start.
                    dic_UserEditData.Add(eep_addr * instruc_type, eep_blockData.ToArray());
                }
                #endregion
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + ex.Source);
            }
        }

        /// <summary>
        /// 调用另存为方法
        /// </summary>
        private void SaveAsGridFile(object sender, RoutedEventArgs e)
        {
            this.SaveAsFile();
        }

        /// <summary>
        /// 另存文件   保留原始Hex文件不变
        /// </summary>
        public void SaveAsFile()
        {
            // Setting IsShowSave marks this as an operation whose result should be shown.
            this.IsShowSave = true;      //这次操作需要显示结果
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.OverwritePrompt = true;
            dlg.CreatePrompt = true;
            dlg.AddExtension = true;            //自动追加扩展名
            dlg.Filter = "Hex files (*.hex)|*.hex|All files (*.*)|*.*";

            // Cancelling the dialog leaves the path, the title and the source flags unchanged.
            if (dlg.ShowDialog() == true)       //选定了保存文件路径
            {
                this.hexFile_Download = dlg.FileName;
            }
            else //取消了路径保存 直接返回
            {
                return;
            }

            // Saving with true shows the confirmation message when the library reports success.
            SaveFile(hexFile_Download, true);
            this.Title = "Hex编辑器" + " -- " + hexFile_Download;
            // Clearing both flags makes later Save clicks and the close prompt write to the new
            // file instead of only the buffer.
            fromRom = false;
            fromBuffer = false;
        }

        /// <summary>
        /// 用户在Rom部分指定地址的填充功能
        /// </summary>
        private void FillData(object sender, RoutedEventArgs e)
        {
            // The dialog gets the word count of the selected region, so the fill range is in
            // region-relative word addresses.
            if (this.Rom_Edit.IsSelected)
            {
                fillWin = new FillWindow(bufferData.ChipRomSize, instruc_type);
            }
            else if (this.EEPRom_Edit.IsSelected)
            {
                fillWin = new FillWindow(bufferData.GetEEPRomSize, instruc_type);
            }
            fillWin.ShowInTaskbar = false;
            fillWin.Owner = this;
            fillWin.ShowDialog();

            // Cancelling leaves the data and the changed state untouched.
            if (fillWin.DialogResult == false) //取消
            {
                return;
            }

            this.IsChanged = true;
            this.save.IsEnabled = true;
            // The range is inclusive at both ends, and the fill text is uppercased to match the
            // stored word strings and the default-text comparison used when saving.
            int begAddr = fillWin.BegAddr;
            int endAddr = fillWin.EndAddr;
            string fillString = fillWin.FillString;
            fillString = fillString.ToUpper();      //转变为大写

            #region ROM中的填充
            if (Rom_Edit.IsSelected)
            {
                // Each ROM word in the range gets the fill text, and its bytes are written into
                // hexSourceData starting at the word index times the word size.
                for (int i = begAddr; i <= endAddr; i++)
                {
                    this.hexChangedData[i] = fillString;
                    byte[] tempBytes = this.dataFormat.GetByteArray(hexChangedData[i]);
                    // Writes as many bytes as GetByteArray returns, starting at the word's first
                    // byte.
                    for (int j = 0, k = i * instruc_type; j < tempBytes.Length; j++)
                    {
                        hexSourceData[k] = tempBytes[j];
                        k++;
                    }
                }
            }
            else if (EEPRom_Edit.IsSelected)
            {
                // Shifts the EEPROM-relative range by the EEPROM word start. With a byte start of
                // 0x2000 and 2-byte words, range 0 to 3 covers words 0x1000 to 0x1003, which are
                // bytes 0x2000 to 0x2007.
                int eep_realAddr = bufferData.GetEEPRomRealAddr;
                int eep_addr_beg = begAddr + eep_realAddr / instruc_type;
                int eep_addr_end = endAddr + eep_realAddr / instruc_type;
                for (int i = eep_addr_beg; i <= eep_addr_end; i++)
                {
                    this.hexChangedData[i] = fillString;
                    byte[] tempBytes = this.dataFormat.GetByteArray(hexChangedData[i]);
                    for (int j = 0, k = i * instruc_type; j < tempBytes.Length; j++)
                    {
                        hexSourceData[k] = tempBytes[j];
                        k++;
                    }
                }
            }

            #endregion

            // Tells SetHexData to rebuild only the selected tab, which re-reads hexChangedData and
            // hexSourceData so the filled words and ASCII text appear.
            this.isFill = true;

            SetHexData();
        }

        /// <summary>
        /// Stores the cell's displayed text before editing starts. EndEdit compares the edited text
        /// with it, and skips processing when it is empty.
        /// </summary>
        private void BeginEdit(object sender, DataGridBeginningEditEventArgs e)  //BeginningEdit
        {
            TextBlock textboxBefore = (TextBlock)e.Column.GetCellContent(e.Row);
            string s = textboxBefore.Text;
            preValue1 = s;
        }

        /// <summary>
        /// 编辑模式下，数据编辑完毕后
        /// </summary>
        private void EndEdit(object sender, DataGridCellEditEndingEventArgs e)    //CellEditEnding
        {
            // A cancelled edit leaves both the data and the displayed text unchanged.
            if (e.EditAction == DataGridEditAction.Cancel) //取消了编辑行为并执行则返回 未编辑数据
                return;

            TextBox textBoxNow = (TextBox)e.EditingElement;
            string s = textBoxNow.Text;
            s = s.ToUpper();

            // Processing happens only when the text changed and a previous value was recorded;
            // invalid hex puts the old text back.
            if (preValue1 != s && preValue1 != "")
            {
                if (!this.dataFormat.IsValidCharHex(s))
                {
                    ((TextBox)e.EditingElement).Text = preValue1;
                    MessageBox.Show(this, "非法字符输入。", "错误");
                    return;
                }
                else
                {
                    this.IsChanged = true;
                    this.save.IsEnabled = true;

                    // Makes the text exactly two digits per byte. With 2-byte words, "A" becomes
                    // "000A" and "12345" becomes "1234".
                    if (s.Length > instruc_type * 2)
                        s = s.Substring(0, instruc_type * 2);
                    else if (s.Length < instruc_type * 2)
                        s = s.PadLeft(instruc_type * 2, '0');

                    textBoxNow.Text = s;

                    //要修改的数据在Hex文件中的源码数组列值
                    int rowIndex = e.Row.GetIndex();
                    // Column 0 holds the address, so DisplayIndex minus 1 is the word's position
                    // in its row.
                    int colIndex = e.Column.DisplayIndex;
                    int addr = 0;
                    int addr_source = 0;
                    int addr_asc = 0;

                    string name = ((DataGrid)sender).Name;
                    if (name == "dataGrid1")
                    {
                        // For the ROM, the word index is row*8 + column-1, its byte offset is
                        // row*16 + (column-1)*word size, and the ASCII text starts at row*16. For
                        // example, row 2 and DisplayIndex 3 give word 18, byte 36 and ASCII start
                        // 32.
                        addr = rowIndex * 8 + (colIndex - 1);
                        addr_source = rowIndex * 16 + (colIndex - 1) * instruc_type;
                        addr_asc = rowIndex * 16;
                        RomAllData[rowIndex * 8 + (colIndex - 1)] = s;
                        Cell = GetDataGridRomCell(rowIndex, 9);
                    }
                    else if (name == "dataGrid2")
                    {
                        // The EEPROM byte start turned into a word index; it shifts the word, byte
                        // and ASCII addresses below from region-relative to image positions.
                        int eepStartVal = this.bufferData.GetEEPRomRealAddr / instruc_type; //EEPROM段数据起始地址

                        // With a byte start of 0x2000 and 2-byte words, row 0 and DisplayIndex 1
                        // give word 0x1000 and byte 0x2000.
                        addr = eepStartVal + rowIndex * 8 + (colIndex - 1);
                        addr_source = eepStartVal * instruc_type + rowIndex * 16 + (colIndex - 1) * instruc_type;
                        addr_asc = eepStartVal * instruc_type + rowIndex * 16;
                        EEPRomAllData[rowIndex * 8 + (colIndex - 1)] = s;
                        Cell = GetDataGridEECell(rowIndex, 9);
                    }

                    // If the ASCII cell cannot be found, the method returns after RomAllData or
                    // EEPRomAllData has been updated, but before hexChangedData and hexSourceData
                    // are changed.
                    if (Cell == null) return;   //此种情况 没有

                    // Updates the word string that saving reads, then copies the word's bytes into
                    // hexSourceData at its byte offset.
                    hexChangedData[addr] = s;   //将对表的修改映射到实际上的Hex的源数据
                    byte[] sepAddr = dataFormat.GetByteArray(s);

                    int k = addr_source;

                    // Copies exactly instruc_type bytes, so GetByteArray must return at least that
                    // many for the padded text.
                    for (int i = 0; i < instruc_type; i++)
                    {
                        this.hexSourceData[k] = sepAddr[i];
                        k = k + 1;
                    }

                    // Rebuilds the row's 16-byte ASCII text with the same 33 to 125 rule used by
                    // SeparateRom.
                    string tempStr = "";
                    for (int i = 0; i < 16; i++)
                    {
                        byte curByte = hexSourceData[addr_asc];
                        char tempChar;
                        if (curByte >= 33 && curByte <= 125)
                        {
                            tempChar = (char)curByte;
                        }
                        else
                        {
                            tempChar = '.';
                        }
                        tempStr += tempChar;
                        addr_asc = addr_asc + 1;
                    }
                    // RowData has no change notification, so the cell content is set directly in
                    // addition to the stored strings below.
                    Cell.Content = tempStr;  //此句格外重要  确保点击到相邻单元格时不会刷新数据
                    //更新AsciCode
                    if (name == "dataGrid1")
                    {
                        asci_Rom[rowIndex] = tempStr;
                        (dataGrid1.ItemsSource as List<RowData>)[rowIndex].AsciCode = tempStr;
                    }
                    else if (name == "dataGrid2")
                    {
                        asci_EEPRom[rowIndex] = tempStr;
                        (dataGrid2.ItemsSource as List<RowData>)[rowIndex].AsciCode = tempStr;
                    }
                }
            }
        }

        /// <summary>
        /// 发生关闭窗口动作时  决定是否保存到文件
        /// </summary>
        private void Edit_Closed(object sender, EventArgs e)
        {
            // Runs after the window has closed. The prompt appears only when there are unsaved
            // changes.
            if (IsChanged)
            {
                CloseHex closeWin = new CloseHex();
                closeWin.ShowInTaskbar = false;
                closeWin.Owner = user;
                closeWin.ShowDialog();

                if (closeWin.DialogResult == true)
                {
                    // On confirmation, ROM or buffer data goes back into dataFillArray, and file
                    // data is written to hexFile_Download with a message.
                    if (fromRom || fromBuffer)
                    {
                        this.SaveBufferData();
                        MessageBox.Show("Hex已保存。", "完成");
                    }
                    else
                    {
                        this.SaveFile(hexFile_Download, true);
                    }
                }
            }
        }

        /// <summary>
        /// 点击合并按键 得到选择的文件
        /// </summary>
        private void MergeHexFile(Object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Hex files (*.hex)|*.hex";
            if (dlg.ShowDialog() == true)
            {
                string filename = dlg.FileName;
                // Edits are first copied from hexSourceData into dataFillArray, because the merge
                // writes into dataFillArray and the display is then rebuilt from it.
                SaveBufferData();
                LoadFileByName(filename);
            }
            else //取消了
            {
                return;
            }
            // Runs even when LoadFileByName returned early; the display is then rebuilt from
            // dataFillArray as it stands.
            ProcessMergedData();
            this.IsChanged = true;
            this.save.IsEnabled = true;
        }

        /// <summary>
        /// 通过选择的文件合并
        /// 比较方式：若与默认值相同，则不进行操作
        /// </summary>
        public void LoadFileByName(String fileName)
        {
            // Passes the default fill byte and then the total chip size to the library through
            // HEXSetHexSate before loading the file.
            int defValue = this.defValue_setHex;
            DllCaller.HEXSetHexSate(1026, defValue);
            int chipRomTotalSize = 0;

            // With an EEPROM, ChipRomTotalSize is passed as the size; without one, ChipRomSize is
            // passed.
            if (bufferData.EEPRomExist)
            {
                chipRomTotalSize = bufferData.ChipRomTotalSize;     //原CDIP（ROM）大小
            }
            else
            {
                chipRomTotalSize = bufferData.ChipRomSize;     //原CDIP（ROM）大小
            }
            DllCaller.HEXSetHexSate(1028, chipRomTotalSize);
            int length = fileName.Length;
            if (length < 0)
            {

            }
            else
            {
                // Any nonzero load result shows the same failure message and leaves dataFillArray
                // unchanged.
                int result = DllCaller.HEXLoadFile(fileName);

                if (result == DllCaller.Devie_Define.DGC_INVALIDHEXFILE)
                {
                    MessageBox.Show("加载Hex失败");
                    return;
                }
                else if (result != 0)
                {
                    MessageBox.Show("加载Hex失败");
                    return;
                }

                int firstAddr = 0;
                int secondAddr = 0;
                int thirdAddr = 0;
                int fourthAddr = 0;

                int size = 0;

                // Reads four values from the library. The third gives the record count used to
                // size the buffer below.
                DllCaller.HEXGetInfo(ref firstAddr, ref secondAddr, ref thirdAddr, ref fourthAddr);

                // When the first value is greater than the second, the merge is skipped and
                // nothing is written.
                if (firstAddr > secondAddr)
                {
                    return;
                }

                // Allocates four bytes per record, with the same 3-byte big-endian address plus
                // value layout that Init reads.
                byte[] bytesArray = new byte[thirdAddr * 4];
                DllCaller.HEXGetAllData(bytesArray, thirdAddr * 4, ref size);

                byte[] defBytesArray = this.bufferData.GetByteArray(defValue_fillHex);   //默认值存储的数组

                // Reads records in pairs, advancing 8 bytes per step, so a last unpaired record is
                // ignored.
                for (int i = 0; i < bytesArray.Length; )
                {
                    int secondByteAddr = i + 3;//第二个字节的原始地址值
                    //数据之间是 97对换  所以折算成实际的地址值
                    int convertAddrInt = bytesArray[i + 2] + bytesArray[i + 1] * 256 + bytesArray[i] * 256 * 256;
                    // A first-record address outside the image stops the merge with a message.
                    // Pairs written before that stay in dataFillArray.
                    if (convertAddrInt >= dataFillArray.Length)
                    {
                        MessageBox.Show("合并文件地址越界");
                        return;
                    }

                    // i starts at 0 and grows only by 8, so this branch runs on every pass.
                    if (i % 8 == 0)
                    {
                        int differAddrFlow = i + 4;
                        // Stops when the second record of the pair would run past the buffer.
                        if (differAddrFlow + 3 >= bytesArray.Length)
                            break;
                        int differAddrInt = bytesArray[differAddrFlow + 2] + bytesArray[differAddrFlow + 1] * 256 + bytesArray[differAddrFlow] * 256 * 256;
                        // A pair whose second address lies outside the image is skipped without a
                        // message.
                        if (differAddrInt >= dataFillArray.Length)
                        {
                            i += 8;
                            continue;
                        }

                        int fourByteAddr = differAddrFlow + 3;
                        // A pair is written only if either value differs from the matching byte of
                        // the default pattern. For example, values 0x12 and 0x34 against an
                        // all-0xFF pattern are written, while a pair equal to the pattern keeps
                        // the existing bytes.
                        if (bytesArray[secondByteAddr] != defBytesArray[0] || bytesArray[fourByteAddr] != defBytesArray[1])
                        {
                            dataFillArray[convertAddrInt] = bytesArray[secondByteAddr];          //第二个字节
                            dataFillArray[differAddrInt] = bytesArray[fourByteAddr];             //第四个字节
                        }
                        secondByteAddr = fourByteAddr;
                        i += 8;
                    }
                }
            }
        }

        /// <summary>
        /// 合并后重新显示数据  
        /// （没有更改hexSourceData[]数组  通过调用ProcessHexData()方法来实现 基本与Grid数据加载相似）
        /// </summary>
        public void ProcessMergedData()
        {
            // ProcessHexData rebuilds hexSourceData and the word strings from the merged
            // dataFillArray, and SetHexData then rebinds both tabs.
            ProcessHexData();
            SetHexData();
        }
        #endregion
        #region//内部实体类
        /// <summary>
        /// 自定义的一行数据实体类
        /// </summary>
        public class RowData
        {
            /// <summary>
            /// 第一列 地址栏
            /// </summary>
            private string addr;
            /// <summary>
            /// One field per word column. The grid binds columns to Offset1 to Offset8, so unused
            /// offsets stay null and show empty cells.
            /// </summary>
            private string offset1;
            private string offset2;
            private string offset3;
            private string offset4;
            private string offset5;
            private string offset6;
            private string offset7;
            private string offset8;
            /// <summary>
            /// 最后一列 翻译成AsciCode的数据显示
            /// </summary>
            private string asciCode;

            /// <summary>
            /// 完整的构造函数
            /// </summary>
            public RowData(string addr, string offset1, string offset2, string offset3, string offset4, string offset5,
                                            string offset6, string offset7, string offset8, string asciCode)
            {
                // Used for 2-byte words, where each row holds eight words.
                this.addr = addr;
                this.offset1 = offset1;
                this.offset2 = offset2;
                this.offset3 = offset3;
                this.offset4 = offset4;
                this.offset5 = offset5;
                this.offset6 = offset6;
                this.offset7 = offset7;
                this.offset8 = offset8;
                this.asciCode = asciCode;
            }

            /// <summary>
            /// 只为asciCode初始化
            /// </summary>
            public RowData(string asciCode)
            {
                // Only the ASCII text is set; the address and all offsets stay null.
                this.asciCode = asciCode;
            }

            /// <summary>
            /// 指令字长为四个字节的数据集
            /// </summary>
            public RowData(string addr, string offset1, string offset2, string offset3, string offset4, string asciCode)
            {
                // Used for 4-byte words, where each row holds four words and Offset5 to Offset8
                // stay null.
                this.addr = addr;
                this.offset1 = offset1;
                this.offset2 = offset2;
                this.offset3 = offset3;
                this.offset4 = offset4;
                this.asciCode = asciCode;
            }

            /// <summary>
            /// Plain properties with no change notification. Setting them after binding updates the
            /// object but does not refresh the grid by itself.
            /// </summary>
            public string Addr
            {
                get { return this.addr; }
                set { this.addr = value; }
            }
            public string Offset1
            {
                get { return offset1; }
                set { this.offset1 = value; }
            }
            public string Offset2
            {
                get { return offset2; }
                set { this.offset2 = value; }
            }
            public string Offset3
            {
                get { return offset3; }
                set { this.offset3 = value; }
            }
            public string Offset4
            {
                get { return offset4; }
                set { this.offset4 = value; }
            }
            public string Offset5
            {
                get { return offset5; }
                set { this.offset5 = value; }
            }
            public string Offset6
            {
                get { return offset6; }
                set { this.offset6 = value; }
            }
            public string Offset7
            {
                get { return offset7; }
                set { this.offset7 = value; }
            }
            public string Offset8
            {
                get { return offset8; }
                set { this.offset8 = value; }
            }
            public string AsciCode
            {
                get { return this.asciCode; }
                set { this.asciCode = value; }
            }
        }
        #endregion
    }
}
