/*
 * Main window of a device programming tool: each toolbar or menu click checks for a Controller and
 * forwards the action to it. The constructor builds a ModelDll for the static DeviceType, links it
 * with a Controller and this window, and starts a background thread running the model's connect
 * loop. Other threads reach the UI only through UpdateToUI, UpdateStatus and RefreshToUIButton,
 * which marshal onto the UI thread with Dispatcher.Invoke. Device notifications are posted
 * asynchronously through OnAsyncDeviceNotifyMsg. Which buttons are enabled depends on DeviceType,
 * the chip name, IsLargeChip, Is32Bit, mod.isOtp and ExtraClear, so RefreshButtonToView has to run
 * again after any of these change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Data;
using Microsoft.Win32;
using System.Resources;
using System.Runtime.InteropServices.ComTypes;


namespace ProgramUI
{
    /// <summary>
    /// 交互逻辑
    /// </summary>
    public partial class UserInterface : Window
    {
        /// <summary>
        /// Static and read in the constructor for the model and the title, so it has to be set
        /// before the window is created. "HR10M" keeps the checksum label and triggers
        /// HROnlineProgram on load; "ICD" disables the project, hex-download and serial-number
        /// buttons.
        /// </summary>
        public static String DeviceType="HR10M";
        /// <summary>
        /// Set by OpenFile before the path is passed to the controller.
        /// </summary>
        public String hexFileName = "";

        private ModelDll mod;       
        private Controller controller;
        
        private Waiting waitForm;

        private Int32 instruction_type = 2;
        /// <summary>
        /// RefreshButtonToView checks this name for "187" to choose the encrypt and config-program
        /// buttons.
        /// </summary>
        private String chip = "$defaultchip$";
        private Boolean isConnect;
        private Boolean is32bit;
        private Boolean isLargeChip;
        private Boolean extraClear;
        
        /// <summary>
        /// Text of the newest message, kept so it can be added again in black when the next message
        /// arrives.
        /// </summary>
        private String laststr = "";
        /// <summary>
        /// While true, the next message clears the whole log first instead of recoloring the
        /// previous line.
        /// </summary>
        private Boolean is_first_info = true;
        private ThreadUpdateToUI threadUpdateToUI;
        private ThreadRefreshUIButton threadRefreshButton;
        Thread connect_thread;

        /// <summary>
        /// Copy of the status text, returned by GetStatusContent.
        /// </summary>
        private String status = "";
        /// <summary>
        /// Static, so it is shared by all instances. It maps each button to its original color
        /// image, so graying and restoring always start from the original.
        /// </summary>
        public static Dictionary<Button, ImageSource> img_dic = new Dictionary<Button, ImageSource>();

        private ThreadUpdateStatus threadUpdateStatus;
        private delegate void ThreadRefreshUIButton();
        private delegate void ThreadUpdateToUI(String information);
        private delegate void ThreadUpdateStatus(String status);

        /// <summary>
        /// The model is built first because the Controller takes it. The delegates exist before any
        /// dispatch can use them. The connect thread starts last, after InitializeComponent has
        /// created the named controls.
        /// </summary>
        public UserInterface()
        {
            mod = new ModelDll(DeviceType);
            controller=new Controller(mod,this);
            threadRefreshButton = new ThreadRefreshUIButton(RefreshButtonToView);
            mod.SetController(controller, this);
            threadUpdateToUI = new ThreadUpdateToUI(UpdateInfoToView);
            threadUpdateStatus = new ThreadUpdateStatus(DisplayStatus);
            InitializeComponent();
            this.Title=DeviceType+"编程工具"; 
            if (DeviceType != "HR10M") {
                checkSumInfo.Content = ""; 
            }
            StartConnectThread();
        }
        public String HexFileName {
            get { return hexFileName; }
            set { hexFileName = value; }
        }

        public Boolean IsConnect {
            get { return isConnect; }
        }

        public Waiting WaitForm {
            get { return waitForm; }
            set { waitForm = value; }
        }
        public Boolean IsLargeChip {
            get { return isLargeChip; }
            set { isLargeChip = value; }
        }
        public Boolean Is32Bit {
            get { return is32bit; }
            set { is32bit = value; }
        }
        public String Chip {
            get { return chip; }
            set { chip = value; }
        }
        public Boolean ExtraClear {
            get { return extraClear; }
            set { extraClear = value; }
        }
        public void open_Click(object sender, RoutedEventArgs e)
        {
            OpenFile();
        }

        /// <summary>
        /// dialog_shown stays true while the dialog is open and is reset in finally even if the
        /// dialog or the controller throws. Any exception is shown in a message box instead of
        /// propagating.
        /// </summary>
        public void OpenFile()
        {
            try
            {
                ModelDll.dialog_shown = true;
                OpenFileDialog openfile = new OpenFileDialog();
                openfile.Filter = "Hex files (*.hex)|*.hex";
                if (openfile.ShowDialog() == true)
                {
                    String filename = openfile.FileName;
                    hexFileName = filename;
                    controller.OpenFile(filename);
                }
            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.Message + "\n" + exc.Source);
            }
            finally
            {
                ModelDll.dialog_shown = false;
            }
        }
        private void editHex_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.EditHex();          
        }

        private void config_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.OpenConfigDialog(true);            
        }
        public void OpenConfigDialog(Boolean fromWindow)
        {
            controller.OpenConfigDialog(fromWindow);
        }
        private void selectChip_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.SelectChip();           
        }

        /// <summary>
        /// Unlike the other click handlers, this one catches exceptions from the controller and
        /// shows them.
        /// </summary>
        private void conn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (controller == null)
                {
                    return;
                }
                controller.ConnectDevice();
            }
            catch (Exception ee)
            {
                System.Windows.Forms.MessageBox.Show(ee.Message + "\n" + ee.Source);
            }
        }

        private void readRom_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ProReadRom();
        }
        private void checkSpace_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ProCheckSpace();
        }
        private void downloadHex_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ProDownloadHexData();
        }
        private void earse_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ClearAll();
        }
        private void checkRom_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ProCheckRom();
        }
        private void program_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ProProgram();
        }
        private void encrypt_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.EncryptChip();           
        }
        private void downloadConfig_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ProConfigProgram();
        }
        private void autoProConfig_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.AutoProConfig();
        }
        private void autoProgram_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.AutoProgram();
        }
        private void SetSerialNumber(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.SetSerialNumber();
        }

        /// <summary>
        /// Runs on the UI thread only; other threads go through UpdateToUI. Only the newest line is
        /// red. For messages "A" then "B": after "A" the log ends with red "A"; on "B" the last
        /// block is removed, black "A" is added back from laststr, then red "B" is appended.
        /// </summary>
        public void UpdateInfoToView(String info)
        {
            if (is_first_info)
            {
                mainInformation.Document.Blocks.Clear();
                is_first_info = false;
            }
            else
            {
                if (mainInformation.Document.Blocks.Count != 0)
                {
                    Paragraph pLast = mainInformation.Document.Blocks.LastBlock as Paragraph;
                    mainInformation.Document.Blocks.Remove(pLast);
                    Run run = new Run(laststr);
                    run.Foreground = Brushes.Black;
                    Paragraph p = new Paragraph(run);
                    mainInformation.Document.Blocks.Add(p);
                }
            }
            laststr = info + '\n';
            Run textrun = new Run(laststr);
            textrun.Foreground = Brushes.Red;
            Paragraph paragraph = new Paragraph(textrun);
            mainInformation.Document.Blocks.Add(paragraph);
            mainInformation.ScrollToEnd();
        }

        /// <summary>
        /// Each feature is toggled as a pair of enabled state and icon: gray when disabled,
        /// original image when enabled. For example, with DeviceType "HR10M", chip "X187" and
        /// Is32Bit false, encryption is disabled while config programming is enabled.
        /// </summary>
        public void RefreshButtonToView() {
            if (DeviceType == "ICD")
            {
                button_OpenProject.IsEnabled = false;
                button_ExportProject.IsEnabled = false;
                SetImageGray(button_OpenProject);
                SetImageGray(button_ExportProject);
            }
            else {
                button_OpenProject.IsEnabled = true;
                button_ExportProject.IsEnabled = true;
                SetImageDefault(button_OpenProject);
                SetImageDefault(button_ExportProject);
            }
            if (DeviceType == "ICD" || IsLargeChip||Is32Bit) {
                down_hex.IsEnabled = false;
                download_hex.IsEnabled = false;
                SetImageGray(down_hex);
            }
            else {
                down_hex.IsEnabled = true;
                download_hex.IsEnabled = true;
                SetImageDefault(down_hex);
            }
            if (DeviceType == "ICD")
            {
                Serial_Num.IsEnabled = false;
                Serial_Set.IsEnabled = false;
                SetImageGray(Serial_Num);
            }
            else {
                Serial_Num.IsEnabled = true;
                Serial_Set.IsEnabled = true;
                SetImageDefault(Serial_Num);
            }
            if (chip.Contains("187")) {
                button_encrypt.IsEnabled = false;
                encryptM.IsEnabled = false;
                SetImageGray(button_encrypt);
            }
            else {
                button_encrypt.IsEnabled = true;
                encryptM.IsEnabled = true;
                SetImageDefault(button_encrypt);
            }
            if (chip.Contains("187") || Is32Bit)
            {
                pro_con.IsEnabled = true;
                pro_Config.IsEnabled = true;
                SetImageDefault(pro_con);
            }
            else
            {
                pro_con.IsEnabled = false;
                pro_Config.IsEnabled = false;
                SetImageGray(pro_con);
            }
            // One-time-programmable parts cannot be erased, so both erase controls are turned off.
            if(mod.isOtp){
                btn_clear.IsEnabled = false;
                SetImageGray(btn_clear);
                earse.IsEnabled = false;
            }
            else {
                btn_clear.IsEnabled = true;
                SetImageDefault(btn_clear);
                earse.IsEnabled = true;
            }

            // The two area-erase entries call ClearArea(1) and ClearArea(2), and are offered only
            // when ExtraClear is set.
            if (ExtraClear)
            {
                erase1.IsEnabled = true;
                erase2.IsEnabled = true;
            }
            else
            {
                erase1.IsEnabled = false;
                erase2.IsEnabled = false;
            }
        }
        /// <summary>
        /// Invoke is synchronous, so the calling worker thread waits until the buttons are updated.
        /// </summary>
        public void RefreshToUIButton() {
            this.Dispatcher.Invoke(threadRefreshButton);
        }
        public void UpdateToUI(String messageinfo)
        {
            this.Dispatcher.Invoke(threadUpdateToUI, messageinfo);
        }
        DllCaller.Delegate_OnNotifyMsg mDelegate_OnNotifyMsg; 
        /// <summary>
        /// Called off the UI thread. The delegate is built once and reused, and BeginInvoke queues
        /// the work without blocking the caller.
        /// </summary>
        public void OnAsyncDeviceNotifyMsg(Int32 iMsgID, Int32 iValue, IntPtr param)
        {
            if (mDelegate_OnNotifyMsg == null)
            {
                mDelegate_OnNotifyMsg = new DllCaller.Delegate_OnNotifyMsg(OnDeviceNotifyMsg);
            }
            this.Dispatcher.BeginInvoke(mDelegate_OnNotifyMsg, iMsgID, iValue, param);
        }

        /// <summary>
        /// Every message id is passed to DllCaller.SetWorkState along with 513. Id 12289 also
        /// raises a message box, updates the status text and closes the device. Any open Waiting
        /// form then gets the notification.
        /// </summary>
        private void OnDeviceNotifyMsg(Int32 iMsgID, Int32 iValue, IntPtr param)
        {
            DllCaller.SetWorkState(513, iMsgID);
            if(iMsgID==12289){
                MessageBox.Show("设备断开连接。");
                DisplayStatus("设备断开连接");
                DllCaller.CloseDevice();
            }
            if (waitForm!=null) {
                waitForm.OnNotifyCallback(iMsgID, iValue, param);
            }
                       
        }

        /// <summary>
        /// Sets the initial enabled states once the controls are loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshButtonToView();
            if (DeviceType == "HR10M")
            {
                DllCaller.HROnlineProgram();
            }
        }

        /// <summary>
        /// Resetting is_first_info matters: without it, the next message would remove the last
        /// block and add the stale laststr back into the cleared log.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            TextRange t_range = new TextRange(mainInformation.Document.ContentStart,mainInformation.Document.ContentEnd);
            t_range.Text = "";
            is_first_info = true;
        }
        public void UpdateStatus(String status) {
            this.Dispatcher.Invoke(threadUpdateStatus, status);
        }
        /// <summary>
        /// Touches StatusInfo, so it must run on the UI thread; worker threads use UpdateStatus.
        /// </summary>
        public void DisplayStatus(String status)
        {
            StatusInfo.Content = status;   
            lock (this.status)
            {
                this.status = status;
            }
        }
      
        public void UpdateHexName(String newName) {
            HexLabel.Content = newName;
        }
        public void UpdateHexSum(String hexSum) {
            checkSumInfo.Content = hexSum;
        }
        /// <summary>
        /// Both labels follow the window width; at width 800 the status label is 100 wide and the
        /// checksum label 120.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            StatusInfo.Width = this.Width / 8;
            checkSumInfo.Width = this.Width / 8+20;
        }

        /// <summary>
        /// Stops the background connect thread and closes the device when the window closes.
        /// </summary>
        private void Close_MainWin(object sender, EventArgs e)
        {
            connect_thread.Abort();
            DllCaller.CloseDevice();
        }

        /// <summary>
        /// Looks up the "OverflowGrid" and "MainPanelBorder" parts of the toolbar template to hide
        /// the overflow area and remove the panel margin. Either part may be missing from the
        /// template, hence the null checks.
        /// </summary>
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            FrameworkElement overFlowGrid = toolBar.Template.
                 FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overFlowGrid != null)
            {
                overFlowGrid.Visibility = Visibility.Collapsed;
            }
            FrameworkElement mainPanelBorder = toolBar.Template.
                FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness(0);
            }
        }
       
        /// <summary>
        /// Requires the button content to be an Image with a BitmapSource; the casts throw
        /// otherwise. The original source is cached on the first call, so repeated calls convert
        /// the original and not an image that is already gray. The opacity mask built from the
        /// original keeps its transparent areas transparent after the Gray32Float conversion.
        /// </summary>
        private void SetImageGray(Button btn) {
             Image img=(Image)btn.Content;
             ImageSource imageSource;
             if (img_dic.ContainsKey(btn))
             {
                 imageSource = img_dic[btn];
             }
             else {
                 imageSource = img.Source;
                 img_dic[btn] = imageSource;
             }
             FormatConvertedBitmap fmtGrayBitmap = new FormatConvertedBitmap((BitmapSource)imageSource, PixelFormats.Gray32Float, null, 0);
             img.Source = fmtGrayBitmap;
             img.OpacityMask = new ImageBrush(imageSource);
        }
        /// <summary>
        /// Does nothing for a button that was never grayed, because no original image is cached for
        /// it.
        /// </summary>
        private void SetImageDefault(Button btn)
        {
            Image img = (Image)btn.Content;
            if (img_dic.ContainsKey(btn))
            {
                ImageSource imageSource = img_dic[btn];
                img.Source = imageSource;
                img.OpacityMask = new ImageBrush(imageSource);
            }
        }

        /// <summary>
        /// Raises dialog_shown only while the dialog is open.
        /// </summary>
        public void OpenProjectClick(object sender, RoutedEventArgs e)
        {
            ModelDll.dialog_shown = true;
            OpenFileDialog openfile = new OpenFileDialog();
            openfile.Filter = "Project files (*.xml)|*.xml";
            if (openfile.ShowDialog() == true)
            {
                String filename = openfile.FileName;
                controller.OpenProjectFile(filename);
            }
            ModelDll.dialog_shown = false;
        }
        public void ExportProjectClick(object sender, RoutedEventArgs e)
        {
            ModelDll.dialog_shown = true;
            SaveFileDialog openfile = new SaveFileDialog();
            openfile.Filter = "Project files (*.xml)|*.xml";
            if (openfile.ShowDialog() == true)
            {
                String filename = openfile.FileName;
                controller.ExportProjectFile(filename);
            }
            ModelDll.dialog_shown = false;
        }

        /// <summary>
        /// Runs mod.ConnectThreadFunc on an STA thread and keeps its handle so Close_MainWin can
        /// stop it.
        /// </summary>
        public void StartConnectThread() {          
            ThreadStart threadStart = new ThreadStart(this.mod.ConnectThreadFunc);
            connect_thread = new Thread(threadStart);
            connect_thread.ApartmentState = ApartmentState.STA;
            connect_thread.Start();
        }

        public String GetStatusContent() {
            return status;
        }

        /// <summary>
        /// Erases area 1 through the controller; reachable only while ExtraClear keeps erase1
        /// enabled.
        /// </summary>
        private void erase1_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ClearArea(1);
        }

        private void erase2_Click(object sender, RoutedEventArgs e)
        {
            if (controller == null)
            {
                return;
            }
            controller.ClearArea(2);
        }       
    }
}
