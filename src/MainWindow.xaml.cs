using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using CodePlex.JPMikkers.TFTP;
using System.Windows.Threading;

namespace DigitalTools
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public static int LocalIPCnt = 0;


        public static List<UUIDListManage> gUUIDListManage;
        public static List<UUIDListManage> gDeviceListManage;
        public static Commucation gCommucation;
        public static DispatcherTimer AnimationTimer = new DispatcherTimer();
        private static DispatcherTimer BaseTimer;
        private int AnimationIndex = 0;

        public static bool RefreshList = false;
        public static bool StartMIC = false;
        public static bool StopMIC = false;

        private string Path = null;

        private static string FirmwarePath;

        public static string[] LocalIP;
        public static TFTPServer gTFTPServer;
        private bool KeyUpgradeFlag = false;
        public static string ExcelName;
        

        
        private static DeviceManange gDeviceManange;

        public static int DeviceSelectIndex;
        public static int Advance;

        public static System.Threading.ReaderWriterLockSlim WriteLock;

        public static int TypeCnt = 0;

        public static string[] DeviceType;

        public static int TestDeviceSelectIndex;

        private static string DevicePrefix;

        


        public static string LocalSelectIP;
        private void AnimationTimer_Tick(object sender, EventArgs e)
        {

            AnimationIndex++;
            if (AnimationIndex == 4) AnimationIndex = 0;
            Advance++;
            Refresh_Img_Rotate.Angle += 40.0;
            if (Advance == 30)
            {
                AnimationTimer.Stop();
                this.GetDevice_Button.IsEnabled = true;
                Refresh_Img_Rotate.Angle = 0.0;
                DeviceList.ItemsSource = null;
                DeviceList.ItemsSource = gDeviceListManage;
            }
        }

        private void BaseTimer_Tick(object sender, EventArgs e)
        {
            if (RefreshList)
            {
                RefreshList = false;
                DeviceList.ItemsSource = null;
                DeviceList.ItemsSource = gDeviceListManage;
            }
        }

        /// <summary>
        /// 刷新显示设备列表
        /// </summary>
        public void Refresh_DeviceList()
        {
            Advance = 0;
            AnimationTimer.IsEnabled = true;
            this.GetDevice_Button.IsEnabled = false;
            DeviceList.ItemsSource = null;
            TestDeviceSelectIndex = -1;

        }

        public MainWindow()
        {
            InitializeComponent();
            gUUIDListManage = new List<UUIDListManage>();
            gDeviceListManage = new List<UUIDListManage>();
            gCommucation = new Commucation();
            gDeviceManange = new DeviceManange();
            WriteLock = new System.Threading.ReaderWriterLockSlim();
            Browser_Button.Visibility = Visibility.Hidden;
            Config.Visibility = Visibility.Hidden;
            CardManage_Button.Visibility = Visibility.Hidden;
            IPConfig_Button.Visibility = Visibility.Hidden;

            string[] type = new string[64];
            string path = System.IO.Directory.GetCurrentDirectory() + "\\Device.ini";
           
            StreamReader s = File.OpenText(path);
            string text;

            while ((text = s.ReadLine()) != null)
            {
                type[TypeCnt] = text;
                TypeCnt++;
            }
            s.Close();
           DeviceType = new string[TypeCnt];
            for(int i=0;i<TypeCnt;i++) DeviceType[i]=type[i];
            DeviceType_Combox.ItemsSource = DeviceType;
            DeviceType_Combox.SelectedIndex = 0;

            BaseTimer = new DispatcherTimer();
            BaseTimer.Interval = TimeSpan.FromMilliseconds(4000.0);
            BaseTimer.Tick += BaseTimer_Tick;
            BaseTimer.IsEnabled = true;
           
            string host = Dns.GetHostName();
            IPHostEntry addresses = Dns.GetHostByName(host);

            for (int i = 0;
                i < addresses.AddressList.Count(); i++)
            {
                LocalIPCnt++;
            }
            LocalIP = new string[LocalIPCnt + 1];
            for (int i = 0;
                i < addresses.AddressList.Count(); i++)
            {
                IPAddress address = addresses.AddressList[i];
                LocalIP[i] = address.ToString();
                LocalIP_Combox.ItemsSource = LocalIP;
                LocalIP_Combox.SelectedIndex = 0;
            }

            LocalSelectIP = LocalIP_Combox.Text;

            gCommucation.RouteInit();

            gTFTPServer = new TFTPServer();
            AnimationTimer = new DispatcherTimer();
            AnimationTimer.Interval = TimeSpan.FromMilliseconds(60.0);
            AnimationTimer.Tick += AnimationTimer_Tick;
        }

        /// <summary>
        /// 检测函数结果是否正确
        /// </summary>
        /// <param name="DataBuf"></param>
        /// <returns></returns>
        public static int CheckDataIntegrity(byte[] DataBuf)
        {
            int i;
            if (DataBuf == null || DataBuf.Length < 5)
                return -1;
            int Dataleng = DataBuf[3] << 8 | DataBuf[4];
            int CheckSum = 0;
            if (DataBuf.Length < Dataleng + 6)
                return -1;
            if ((DataBuf[0] != 0xfe) && (DataBuf[1] != 0x3c)
     && (DataBuf.Length <= Dataleng + 6 || DataBuf[Dataleng + 6] != 0x03))
                return -1;
            for (i = 0; i < Dataleng + 5; i++)
                CheckSum ^= DataBuf[i];
            if (CheckSum != DataBuf[Dataleng + 5])
                return -1;
            return 0;
        }

        /// <summary>
        /// 组播方式发送 
        /// </summary>
        /// <param name="Order"></param>
        /// <param name="DataBuf"></param>
        /// <param name="Length"></param>
        public static void SendByGroupSocket(byte Order, byte[] DataBuf, int Length)
        {
            byte[] temp = new byte[1024];


            byte[] Head = { 0xFE, 0x3C };
            temp[0] = Head[0];
            temp[1] = Head[1];
            temp[2] = Order;
            temp[3] = (byte)((Length & 0xFF00) >> 8);
            temp[4] = (byte)((Length & 0xFF));
            
            for (int i = 0; i < Length; i++)
                temp[5 + i] = DataBuf[i];

            temp[4 + Length + 1] = XORVerification(temp, 5 + Length);
            temp[4 + Length + 2] = 0x03;

            gCommucation.SendByGroup(LocalSelectIP, temp, Length);
        }

        public static void SendByUDPSocket(byte Order, byte[] DataBuf, int Length, IPEndPoint mIPEndPoint)
        {
            byte[] temp = new byte[1024];


            byte[] Head = { 0xFE, 0x3C };
            temp[0] = Head[0];
            temp[1] = Head[1];
            temp[2] = Order;
            temp[3] = (byte)((Length & 0xFF00) >> 8);
            temp[4] = (byte)((Length & 0xFF));

            for (int i = 0; i < Length; i++)
                temp[5 + i] = DataBuf[i];

            temp[4 + Length + 1] = XORVerification(temp, 5 + Length);
            temp[4 + Length + 2] = 0x03;
            gCommucation.SendByUDP(LocalSelectIP, temp, Length,mIPEndPoint);
        }


        public static byte XORVerification(byte[] buf, int Len)
        {
            byte Result = 0;
            int i = 0;
            for (i = 0; i < Len; i++)
            {
                Result ^= buf[i];
            }
            return Result;
        }



        
        /// <summary>
        /// 打开配置文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenConfig_Button_Click(object sender, RoutedEventArgs e)
        {

            string path = "";
            string filename = "";
            string rootpath = "";
            string fullpath = "";
            byte[] OTA_STR = new byte[12];

            if (gTFTPServer.ActiveTransfers != 0)
            {
                MessageBox.Show("There is a device downloading firmware. Please wait", "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
            }
            else
            {
                OpenFileDialog OFD = new OpenFileDialog();
                if (Path == null) OFD.InitialDirectory = System.IO.Directory.GetCurrentDirectory();
                else OFD.InitialDirectory = Path;
                if (OFD.ShowDialog() == true)
                {
                    Uboot_check.IsChecked = false;
                    Kernel_check.IsChecked = false;
                    rootfs_check.IsChecked = false;
                    app_check.IsChecked = false;
                    key_check.IsChecked = false;
                    KeyUpgradeFlag = false;
                    path = OFD.FileName;
                    Path = path;
                    filename = path.Substring(path.LastIndexOf("\\") + 1);
                    rootpath = path.Substring(0, path.LastIndexOf("\\"));
                    FirmwarePath = rootpath;
                    fullpath = rootpath + "\\" + filename;
                    string[] strlist = filename.Split("_".ToCharArray());
                    if (strlist.Length > 1)
                    {
                        if (strlist.Contains("config.txt"))
                        {
                            DevicePrefix = strlist[0];
                        }
                        else
                            return;
                    }
                    else return;
                    StreamReader s2 = File.OpenText(fullpath);
                    int i = 0;
                    for (i = 0; i < 5; i++)
                    {
                        string text = s2.ReadLine();
                        if (text != null)
                        {
                            if (text.Equals("uboot")) Uboot_check.IsChecked = true;
                            if (text.Equals("kernel")) Kernel_check.IsChecked = true;
                            if (text.Equals("rootfs")) rootfs_check.IsChecked = true;
                            if (text.Equals("app")) app_check.IsChecked = true;
                            if (text.Equals("key"))
                            {
                                KeyUpgradeFlag = true;
                                key_check.IsChecked = true;
                            }
                        }
                        else
                        {
                            break;
                        }

                    }

                    if (DevicePrefix.Length > 3)
                        DeviceType_Combox.Text= DevicePrefix;
                    s2.Close();
                    if (gTFTPServer.Active==false)
                    {
                        if (PortHelper.PortInUse(69) == true)
                        {
                            MessageBox.Show("Port 69 is occupied", "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
                            app_check.IsChecked = false;
                            rootfs_check.IsChecked = false;
                            Kernel_check.IsChecked = false;
                            Uboot_check.IsChecked = false;
                            return;
                        }
                        else
                        {
                            gTFTPServer.RootPath = FirmwarePath;
                            gTFTPServer.AllowRead = true;
                            gTFTPServer.EndPoint = new IPEndPoint(IPAddress.Parse(LocalIP_Combox.Text), 69);
                            gTFTPServer.Start();
                        }
                    }
                    else
                    {
                        gTFTPServer.Stop();
                        Thread.Sleep(500);
                        if (PortHelper.PortInUse(69) == true)
                        {
                            MessageBox.Show("Port 69 is occupied", "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
                            app_check.IsChecked = false;
                            rootfs_check.IsChecked = false;
                            Kernel_check.IsChecked = false;
                            Uboot_check.IsChecked = false;
                            return;
                        }
                        else
                        {
                            gTFTPServer.RootPath = FirmwarePath;
                            gTFTPServer.AllowRead = true;
                            gTFTPServer.EndPoint = new IPEndPoint(IPAddress.Parse(LocalIP_Combox.Text), 69);
                            gTFTPServer.Start();
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// 更新按键
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Update_Button_Click(object sender, RoutedEventArgs e)
        {
            string str = null;

            if (Uboot_check.IsChecked == false && Kernel_check.IsChecked == false && rootfs_check.IsChecked == false && app_check.IsChecked == false && KeyUpgradeFlag==false) str = "config file error";
            if (Uboot_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_Uboot.bin") == false)
                    str += "cannot find"+FirmwarePath + "\\" + DeviceType_Combox.Text + "_Uboot.bin\n";
            }
            if (Kernel_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_Kernel.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_Kernel.bin\n";
            }
            if (rootfs_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_rootfs.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_rootfs.bin\n";
            }
            if (app_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_APP.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_APP.bin\n";
            }
            if (KeyUpgradeFlag == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_Key.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_Key.bin\n";
            }
            if (str == null)
            {
                byte[] Send_Str = new byte[128];
                if (Uboot_check.IsChecked == true) Send_Str[0] = 1; else Send_Str[0] = 0;
                if (Kernel_check.IsChecked == true) Send_Str[1] = 1; else Send_Str[1] = 0;
                if (rootfs_check.IsChecked == true) Send_Str[2] = 1; else Send_Str[2] = 0;
                byte[] byte_ip = System.Text.Encoding.Default.GetBytes(LocalIP_Combox.Text);
                byte_ip.CopyTo(Send_Str, 3);
                if (app_check.IsChecked == true) Send_Str[byte_ip.Length + 4] = 1; else Send_Str[byte_ip.Length + 4] = 0;
                if (KeyUpgradeFlag==true) Send_Str[byte_ip.Length + 5] = 1; else Send_Str[byte_ip.Length + 5] = 0;
                MySession session;
                for (int i = 0; i < gDeviceListManage.Count; i++)
                {
                    gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[i].MyEndPoint, out session);
                    if (session!=null)
                        session.Send((byte)EnumToolsOrder.ToolsBurnFirmware, Send_Str, (LocalIP_Combox.Text.Length + 1 + 5));
                }
                Uboot_check.IsChecked = false;
                Kernel_check.IsChecked = false;
                rootfs_check.IsChecked = false;
                app_check.IsChecked = false;

            }
            else
            {
                MessageBox.Show(str, "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
            }
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GetDevice_Button_Click(object sender, RoutedEventArgs e)
        {

            byte[] tmpbuf = new byte[256];

            byte[] local_ip = System.Text.Encoding.Default.GetBytes(LocalIP_Combox.Text);

            int num = local_ip.Count();

            gCommucation.gTcpServer.ResultString = "";
            GetDevice_Button.IsEnabled = false;
            gCommucation.gTcpServer.CloseServer();
            gDeviceListManage.Clear();

            Refresh_DeviceList();

            local_ip.CopyTo(tmpbuf, 0);
            tmpbuf[num + 1] = 0;
            SendByGroupSocket((byte)EnumToolsOrder.ToolsConnectDevice, tmpbuf, (num + 1));

        }

        /// <summary>
        /// 双击DeviceList响应 响应test
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviceList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            int cnt = DeviceList.SelectedIndex;
            if (DeviceList.SelectedIndex != -1)
            {
                if (gDeviceListManage[cnt].BurnStatus == (byte)TEST_STATUS.ON_TESTING)
                {
                    MySession session;
                    byte[] data_byte = new byte[2];
                    gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[cnt].MyEndPoint, out session);
                    if (session != null)
                        session.Send((byte)EnumToolsOrder.ToolsToggleLed, data_byte, 2);
                }
            }
        }



        private void OnceUpdate_Button_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedIndex == -1)
                return;
            
            string str = null;

            if (Uboot_check.IsChecked == false && Kernel_check.IsChecked == false && rootfs_check.IsChecked == false && app_check.IsChecked == false && KeyUpgradeFlag==false) str = "config file error";
            if (Uboot_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_Uboot.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_Uboot.bin\n";
            }
            if (Kernel_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_Kernel.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_Kernel.bin\n";
            }
            if (rootfs_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_rootfs.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_rootfs.bin\n";
            }
            if (app_check.IsChecked == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_APP.bin") == false)
                    str += "cannot find" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_APP.bin\n";
            }
            if (KeyUpgradeFlag == true)
            {
                if (System.IO.File.Exists(FirmwarePath + "\\" + DeviceType_Combox.Text + "_Key.bin") == false)
                    str += "未发现" + FirmwarePath + "\\" + DeviceType_Combox.Text + "_Key.bin\n";
            }

            if (str == null)
            {
                byte[] Send_Str = new byte[128];
                if (Uboot_check.IsChecked == true) Send_Str[0] = 1; else Send_Str[0] = 0;
                if (Kernel_check.IsChecked == true) Send_Str[1] = 1; else Send_Str[1] = 0;
                if (rootfs_check.IsChecked == true) Send_Str[2] = 1; else Send_Str[2] = 0;
                byte[] byte_ip = System.Text.Encoding.Default.GetBytes(LocalIP_Combox.Text);
                byte_ip.CopyTo(Send_Str, 3);
                if (app_check.IsChecked == true) Send_Str[byte_ip.Length + 4] = 1; else Send_Str[byte_ip.Length + 4] = 0;
                if (KeyUpgradeFlag == true) Send_Str[byte_ip.Length + 5] = 1; else Send_Str[byte_ip.Length + 5] = 0;
                MySession session;
                gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[DeviceList.SelectedIndex].MyEndPoint, out session);
                if (session!=null)
                    session.Send((byte)EnumToolsOrder.ToolsBurnFirmware, Send_Str, (LocalIP_Combox.Text.Length + 1 + 5));
            }
            else
            {
                MessageBox.Show(str, "Warn", MessageBoxButton.OK, MessageBoxImage.Question);
            }
        }

        private void LocalIP_Combox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LocalSelectIP = LocalIP[LocalIP_Combox.SelectedIndex];
            gCommucation.RouteChange();

        }

        private void DeviceListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (DeviceList.SelectedIndex != -1)
            {
                if (gDeviceListManage[DeviceList.SelectedIndex].Skill.DeviceConfigGroup_1 != 0)
                    Config.Visibility = Visibility.Visible;
                else
                    Config.Visibility = Visibility.Hidden;

                if (gDeviceListManage[DeviceList.SelectedIndex].Skill.SDCardBrowser)
                    Browser_Button.Visibility = Visibility.Visible;
                else
                    Browser_Button.Visibility = Visibility.Hidden;

                if (gDeviceListManage[DeviceList.SelectedIndex].Skill.CardManage)
                    CardManage_Button.Visibility = Visibility.Visible;
                else
                    CardManage_Button.Visibility = Visibility.Hidden;

                if (gDeviceListManage[DeviceList.SelectedIndex].Skill.IPConfig)
                    IPConfig_Button.Visibility = Visibility.Visible;
                else
                    IPConfig_Button.Visibility = Visibility.Hidden;
            }
            else
            {
                Config.Visibility = Visibility.Hidden;
                Browser_Button.Visibility = Visibility.Hidden;
                CardManage_Button.Visibility = Visibility.Hidden;
                IPConfig_Button.Visibility = Visibility.Hidden;
            }
                Double Y_pos = 8;
            int y_step = 52;
            if(Config.Visibility==Visibility.Visible)
            {
                Canvas.SetTop(Config, Y_pos);
                Y_pos += y_step;
            }
            if (CardManage_Button.Visibility == Visibility.Visible)
            {
                Canvas.SetTop(CardManage_Button, Y_pos);
                Y_pos += y_step;
            }
            if (Browser_Button.Visibility == Visibility.Visible)
            {
                Canvas.SetTop(Browser_Button, Y_pos);
                Y_pos += y_step;
            }
            if (IPConfig_Button.Visibility == Visibility.Visible)
            {
                Canvas.SetTop(IPConfig_Button, Y_pos);
                Y_pos += y_step;
            }
            
        }

        private void Config_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedIndex != -1)
            {
                int cnt = DeviceList.SelectedIndex;
                MySession session;
                gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[cnt].MyEndPoint, out session);
                if (session != null)
                {
                    CustomerConfig w = new CustomerConfig(session);
                    w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    w.Owner = this;
                    
                    w.DeviceConfigItem = gDeviceListManage[cnt].Skill.DeviceConfigGroup_1;
                    w.DeviceConfigItemGroup2 = gDeviceListManage[cnt].Skill.DeviceConfigGroup_2;
                     w.SetEnableItem();
                    gCommucation.gTcpServer.CustomerConfigEvent = new TcpServer.CustomerConfigDelegate(w.ComTaskEventCallBack);
                    w.MainWindowEvent = new CustomerConfig.MainWindowDelegate(MainWindowEventCallBack);
                    w.ShowDialog();
                }
            }
        }

        public void MainWindowEventCallBack(byte type)
        {
            switch (type)
            {
                case (byte)MainWindowEvent.CLOSE_DEVICE_LIST:
                    DeviceList.ItemsSource = null;
                    break;
                case (byte)MainWindowEvent.REFLISH_DEVICE_LIST:
                    GetDevice_Button_Click(null, null);
                    break;

            }
        }

        private void Browser_Button_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedIndex != -1)
            {
                int cnt = DeviceList.SelectedIndex;
                MySession session;
                gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[cnt].MyEndPoint, out session);
                if (session != null)
                {
                    byte[] DataBuf = new byte[1];
                    session.Send((byte)EnumToolsOrder.ToolsSDBrowserStart, DataBuf, 1);
                    System.Threading.Thread.Sleep(300);
                    SDCardBrowser w = new SDCardBrowser(session, gDeviceListManage[cnt].IP);
                    w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    w.Owner = this;
                    w.ShowDialog();
                    session.Send((byte)EnumToolsOrder.ToolsSDBrowserStop, DataBuf, 1);
                }
            }

        }

        private void Estar_Button_Click(object sender, RoutedEventArgs e)
        {
            DigitalTools.DeviceConfig.Estar w = new DigitalTools.DeviceConfig.Estar();
            w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            w.Owner = this;
            w.ShowDialog();
        }

        private void CardManage_Button_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedIndex != -1)
            {
                int cnt = DeviceList.SelectedIndex;
                MySession session;
                gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[cnt].MyEndPoint, out session);
                if (session != null)
                {
                    DigitalTools.DeviceConfig.CardManage w = new DigitalTools.DeviceConfig.CardManage(session);
                    w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    gCommucation.gTcpServer.CustomerConfigEvent = new TcpServer.CustomerConfigDelegate(w.ComTaskEventCallBack);
                    w.Owner = this;
                    w.ShowDialog();
                }
            }
        }

        private void IPConfig_Button_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedIndex != -1)
            {
                int cnt = DeviceList.SelectedIndex;
                MySession session;
                gCommucation.gTcpServer.dic_ClientSocket.TryGetValue(gDeviceListManage[cnt].MyEndPoint, out session);
                if (session != null)
                {
                    DigitalTools.DeviceConfig.IPConfig w = new DigitalTools.DeviceConfig.IPConfig(session);
                    w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    gCommucation.gTcpServer.CustomerConfigEvent = new TcpServer.CustomerConfigDelegate(w.ComTaskEventCallBack);
                    w.MainWindowEvent += new DigitalTools.DeviceConfig.IPConfig.MainWindowDelegate(MainWindowEventCallBack);
                    w.Owner = this;
                    w.ShowDialog();

                }
            }
        }
    }

  

}
