/*
 * Drives firmware flashing of a device through its serial console and the shared TFTP server.
 * Opening a port starts ReadPort on its own thread, which writes console lines into the static
 * list that EstarViewModel exposes to the window. The folder button picks the folder to serve and
 * remembers it in the current user's registry. Burn restarts the TFTP server on port 69 over that
 * folder and sets BurnStart. When the reader then sees a line containing IPL_CUST, it sends the
 * network setup and estar command, sets UpgradeCmdSend and switches to raw block reads, folding
 * percentage updates into one log row; both flags are read and written by the UI thread and the
 * reader thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Data;
using System.Linq;

namespace DigitalTools.DeviceConfig
{
    /// <summary>
    /// Estar.xaml 的交互逻辑
    /// </summary>
    public partial class Estar : Window
    {
        /// <summary>
        /// Null while no port is open; the open/close button chooses its action from this.
        /// </summary>
        SerialPort Serial = null;
        Thread SerialReadThread = null;
        /// <summary>
        /// Folder chosen in the dialog, which Burn serves as the TFTP root; it stays null until a
        /// folder is confirmed with OK.
        /// </summary>
        string DownloadFilePath = null;
        /// <summary>
        /// Last folder read back from the registry, used only as the dialog's starting folder.
        /// </summary>
        string DefaultPath = null;
        /// <summary>
        /// Set by Burn and cleared by the reader once the upgrade command is written, so the
        /// IPL_CUST marker triggers the command only once per Burn.
        /// </summary>
        bool BurnStart = false;
        /// <summary>
        /// False keeps the reader in line mode; true switches it to raw block reads. The reader
        /// sets it when sending the command and Burn clears it.
        /// </summary>
        bool UpgradeCmdSend = false;
        public Estar()
        {
            InitializeComponent();
            // Port names are taken once here; ports attached after the window opens do not appear
            // in the list.
            ComList_ComboBox.ItemsSource = SerialPort.GetPortNames();
            if (ComList_ComboBox.Items.Count > 0)
                ComList_ComboBox.SelectedIndex = 0;

            DataContext = new EstarViewModel();
            // The list is static and outlives the window, so it is emptied for each new window.
            EstarViewModel.gMessageList.Clear();
        }
        /// <summary>
        /// Closing the port ends the reader thread, whose loop stops when the port is no longer
        /// open or a read fails; errors here are swallowed so the window still closes.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                if (Serial != null)
                {
                    if (Serial.IsOpen)
                        Serial.Close();
                }
            }
            catch
            {
            }
        }

        private void OpenCom_Button_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to open when no port is listed or selected.
            if (ComList_ComboBox.SelectedIndex == -1)
                return;
            if (Serial == null)
            {
                try
                {
                    // 115200 baud, no parity, 8 data bits, 1 stop bit.
                    Serial = new SerialPort(ComList_ComboBox.SelectedItem.ToString(), 115200, Parity.None, 8, StopBits.One);
                    Serial.Open();
                    // Started after Open because ReadPort takes its own copy of Serial on entry
                    // and loops only while that port is open.
                    SerialReadThread = new Thread(ReadPort);
                    SerialReadThread.Start();
                    OpenCom_Button.Content = "Close com port";
                }
                catch (Exception ex)
                {
                    // 没打开的端口不保留，下次点击重新打开
                    Serial = null;
                    System.Windows.MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Question);
                }
            }
            else
            {
                try
                {
                    Serial.Close();
                    // Dropping the reference lets the next click open a fresh port; the old reader
                    // thread keeps its own reference to the closed port and exits when its read fails.
                    Serial = null;
                    OpenCom_Button.Content = "Open com port";
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Question);
                }
            }
        }

        /// <summary>
        /// Can be called from the reader thread: the entry is built here and only the list change
        /// is sent to the dispatcher.
        /// </summary>
        void AddLogMessage(string msg)
        {
            var Log = new EstarLogClass();
            Log.Log = msg;
            Console.Write(msg);
            // Collection changes must happen on the UI dispatcher, so the add is posted there; the
            // dispatcher runs posts in the order they were made.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                EstarViewModel.gMessageList.Add(Log);
            }));
        }

        /// <summary>
        /// Replaces the newest entry instead of appending, which is how a progress row is redrawn.
        /// With an empty list, as right after Clear, the update is dropped. Because posts run in
        /// order, an earlier AddLogMessage has already appended the row this replaces.
        /// </summary>
        void ModifyLogMessage(string msg)
        {
            var Log = new EstarLogClass();
            Log.Log = msg;
            Console.Write(msg);
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (EstarViewModel.gMessageList.Count > 0)
                    EstarViewModel.gMessageList[EstarViewModel.gMessageList.Count - 1] = Log;
            }));
        }

        private void ReadPort()
        {
            // Percent tokens shown so far in the current progress row; empty means the next
            // percentage starts a new row.
            string ProgressRow = "";
            // Last percent token shown, so the same value repeated by the device is not logged
            // again.
            string ProgressToken = "";
            // 用打开时的端口，关闭后再打开的新端口由新的线程读取
            SerialPort Port = Serial;
            // 块模式下一次读到的最后一段还没有换行，留到下次读取时接上
            string PartLine = "";
            try
            {
                while (Port.IsOpen)
                {
                    // In block mode this stays a single space, so the IPL_CUST check below can
                    // only match lines read in line mode.
                    string ReadData = " ";
                    byte[] SerialData = new byte[1024];
                    int size = 0;
                    if (!UpgradeCmdSend)
                    {
                        // ReadLine blocks until a newline arrives; the carriage return is still in
                        // the text, hence the removals below.
                        ReadData = Port.ReadLine();
                        ReadData = ReadData.Replace("\r", "");
                        ReadData = ReadData.Replace("\n", "");
                        // Drops empty and one-character lines.
                        if (ReadData.Length > 1)
                        {
                            AddLogMessage(ReadData);
                        }
                    }
                    else
                    {
                        // Returns whatever has arrived, up to 1024 bytes, not necessarily ending
                        // on a line break.
                        size = Port.Read(SerialData, 0, 1024);

                        //SerialData转长字符
                        if (size > 0)
                        {
                            string SerialIn = PartLine + System.Text.Encoding.Default.GetString(SerialData, 0, size);

                            // The last piece is the text after the final newline, empty when the
                            // block ends with one.
                            var Lines = SerialIn.Split('\n');
                            PartLine = "";
                            for (int i = 0; i < Lines.Length; i++)
                            {
                                if (Lines[i].Contains("%"))
                                {
                                    // Backspace characters are removed so tokens compare as plain
                                    // text.
                                    Lines[i] = Lines[i].Replace("\b", "");
                                    var progress_data = Lines[i].Split(' ');
                                    for (int j = 0; j < progress_data.Count(); j++)
                                    {
                                        progress_data[j] = progress_data[j].Replace(" ", "");
                                        // A token is shown only when it differs from the last one,
                                        // contains % and is longer than a lone % sign; input
                                        // pieces " 5%" and " 10%" give the tokens 5% and 10%.
                                        if (ProgressToken != progress_data[j] && progress_data[j].Contains("%") && progress_data[j].Length > 1)
                                        {
                                            ProgressToken = progress_data[j];
                                            ProgressToken = ProgressToken.Replace("\r", "");
                                            ProgressToken = ProgressToken.Replace("\n", "");
                                            // The first percentage after a normal line starts a new
                                            // row; the later ones redraw it.
                                            if (ProgressRow == "")
                                                AddLogMessage(ProgressToken);
                                            else
                                                ModifyLogMessage(ProgressRow + ProgressToken);
                                            // The row text grows by concatenation: tokens 5% then
                                            // 10% first add a row reading 5%, then replace it with
                                            // 5%10%.
                                            ProgressRow += ProgressToken;
                                        }
                                    }
                                }
                                else if (i == Lines.Length - 1)
                                    PartLine = Lines[i];
                                else
                                {
                                    // A complete line outside a progress update; only the
                                    // unterminated last piece goes to PartLine, to be joined with
                                    // the next block.
                                    Lines[i] = Lines[i].Replace("\r", "");
                                    Lines[i] = Lines[i].Replace("\n", "");
                                    if (Lines[i].Length > 1)
                                    {
                                        AddLogMessage(Lines[i]);
                                        // A normal line ends the current progress row, so the next
                                        // percentage opens a new one.
                                        ProgressRow = "";
                                    }
                                }
                            }
                        }
                    }
                    if (BurnStart)
                    {
                        // The burn sequence begins when a console line containing this marker
                        // arrives while Burn has armed BurnStart.
                        if (ReadData.Contains("IPL_CUST"))
                        {
                            for (int i = 0; i < 25; i++)
                            {
                                Port.Write("\r\n");
                                Thread.Sleep(10);
                            }
                            ProgressRow = "";

                            // Waits 4 seconds after the blank lines before writing the command.
                            Thread.Sleep(4000);
                            // The device address keeps the first three parts of the host's
                            // selected IP and replaces the last with 235, so a.b.c.d becomes
                            // a.b.c.235.
                            var IpSplit = MainWindow.LocalSelectIP.Split('.');
                            string TftpClientIP = "";
                            for (int i = 0; i < (IpSplit.Count() - 1); i++)
                            {
                                TftpClientIP = TftpClientIP + IpSplit[i] + ".";
                            }
                            TftpClientIP = TftpClientIP + "235";
                            // Set before the write so the very next loop iteration already reads
                            // raw blocks of the transfer output.
                            UpgradeCmdSend = true;
                            // One console line that sets the device's server address to this host
                            // and its own address to the derived one, then runs estar.
                            Port.Write("setenv serverip " + MainWindow.LocalSelectIP + ";setenv ipaddr " + TftpClientIP + ";estar;\r\n\r\n");
                            BurnStart = false;
                        }
                    }
                    // Polls every 10 ms in line mode and every 200 ms in block mode, so each block
                    // read collects more output.
                    if (!UpgradeCmdSend)
                        Thread.Sleep(10);
                    else
                        Thread.Sleep(200);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets the user pick the folder to serve and stores it under the current user's
        /// SOFTWARE\FolderPath key, value OpenFolderDir, so the next dialog starts there.
        /// </summary>
        private void OpenFile_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing key or value throws inside the try, leaving DefaultPath as it was.
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE", true))
                using (RegistryKey FolderPath = reg.OpenSubKey("FolderPath", true))
                    DefaultPath = FolderPath.GetValue("OpenFolderDir").ToString();
            }
            catch (Exception)
            { }


            var Folder= new System.Windows.Forms.FolderBrowserDialog();

            // Without a saved folder the dialog starts in the current working directory.
            if(DefaultPath == null)
                Folder.SelectedPath = Directory.GetCurrentDirectory();
            else
                Folder.SelectedPath = DefaultPath;
            DialogResult Result = Folder.ShowDialog();
            if (Result == System.Windows.Forms.DialogResult.OK)
            {
                // Cancelling leaves the previously chosen folder in place.
                DownloadFilePath = Folder.SelectedPath;

                try
                {
                    //写入注册表
                    RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
                    RegistryKey FolderPath = reg.OpenSubKey("FolderPath", true);
                    // The FolderPath key is created on first use; otherwise the existing value is
                    // overwritten.
                    if (FolderPath == null)
                    {
                        FolderPath = reg.CreateSubKey("FolderPath");
                        FolderPath.SetValue("OpenFolderDir", DownloadFilePath);///表项赋值
                        FolderPath.Close();
                        Registry.CurrentUser.Close();
                    }
                    else
                    {
                        FolderPath.SetValue("OpenFolderDir", DownloadFilePath);//表项赋值
                        FolderPath.Close();
                        Registry.CurrentUser.Close();
                    }
                    reg.Close();
                }
                catch (Exception)
                { }
            }

        }

        /// <summary>
        /// Arms the flash sequence; the device's later boot output, seen by the reader thread, does
        /// the rest.
        /// </summary>
        private void Burn_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The reader thread on the open port performs the handshake, so a port must be
                // open.
                if (Serial == null || !Serial.IsOpen)
                {
                    System.Windows.MessageBox.Show("Please open the serial port", "提示", MessageBoxButton.OK, MessageBoxImage.Question);
                    return;
                }


                // The shared server is stopped first and given half a second before port 69, the
                // standard TFTP port, is checked, so only a program other than this server holding
                // it is reported.
                MainWindow.gTFTPServer.Stop();
                Thread.Sleep(500);

                //检查是否端口被占用
                if (PortHelper.PortInUse(69))
                {
                    System.Windows.MessageBox.Show("Port 69 occupied", "提示", MessageBoxButton.OK, MessageBoxImage.Question);
                    return;
                }

                // Serves the chosen folder on the host's selected IP; a malformed IP makes Parse
                // throw, which the catch below reports.
                MainWindow.gTFTPServer.RootPath = DownloadFilePath;
                MainWindow.gTFTPServer.AllowRead = true;
                MainWindow.gTFTPServer.EndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(MainWindow.LocalSelectIP), 69);
                MainWindow.gTFTPServer.Start();
                // Armed before the message box, so a device that boots while the box is still open
                // is already handled.
                BurnStart = true;
                // Returns the reader to line mode so it can see the marker again.
                UpgradeCmdSend = false;

                System.Windows.MessageBox.Show("Ready, please power up the equipment", "", MessageBoxButton.OK, MessageBoxImage.Question);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Question);
            }
        }

        private void Clear_Button_Click(object sender, RoutedEventArgs e)
        {
            // Posted like the log adds, so entries already queued are added before the clear and
            // later ones appear after it.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                EstarViewModel.gMessageList.Clear();
            }));
        }
    }

    public class EstarLogClass
    {
        /// <summary>
        /// Text of one console line or progress row.
        /// </summary>
        public string Log
        {
            get;
            set;
        }

        public EstarLogClass()
        {
        }
    }

    public class EstarViewModel
    {
        /// <summary>
        /// Static, so every Estar window shares one list; it is changed only through the UI
        /// dispatcher.
        /// </summary>
        public static ObservableCollection<EstarLogClass> gMessageList = new ObservableCollection<EstarLogClass>();

        private ICollectionView LogMessageCollectionView;
        public ICollectionView logMessageCollectionView
        {
            get
            {
                // The default view is fetched once and reused.
                if (LogMessageCollectionView == null)
                {
                    LogMessageCollectionView = CollectionViewSource.GetDefaultView(gMessageList);
                }
                return LogMessageCollectionView;
            }
        }
        public EstarViewModel()
        {
        }
    }
}
