/*
 * Shows and changes a device's network settings over an existing TCP session. The constructor asks
 * the device for its settings, and when the owner passes the reply to ComTaskEventCallBack, the
 * JSON fields fill the form on the UI thread. Confirm validates the addresses and checks that IP
 * and gateway share a subnet. It then sends the settings as JSON, closes the shared TCP server and
 * raises MainWindowEvent to refresh the device list before closing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using Newtonsoft.Json;

namespace DigitalTools.DeviceConfig
{
    /// <summary>
    /// IPConfig.xaml 的交互逻辑
    /// </summary>
    public partial class IPConfig : Window
    {
        /// <summary>
        /// Session used for both the request and the update.
        /// </summary>
        public MySession gTcpClient = null;
        public TcpServer.CustomerConfigDelegate ComEventFeedback;
        /// <summary>
        /// Raised from Confirm with the refresh-device-list value.
        /// </summary>
        public delegate void MainWindowDelegate(byte Type);
        public event MainWindowDelegate MainWindowEvent;

        public IPConfig(MySession TcpClient)
        {
            InitializeComponent();
            gTcpClient = TcpClient;

            // The request carries no data, so a single zero byte is sent.
            byte[] BytesNull = new byte[1];
            gTcpClient.Send((byte)EnumToolsOrder.ToolsGetNetInfo, BytesNull, 1);
        }

        /// <summary>
        /// The device's answers, on the connection's thread.
        /// </summary>
        public void ComTaskEventCallBack(byte Order, byte[] DataBuf)
        {
            // Other orders from the session are ignored.
            if (Order != (byte)EnumToolsOrder.ToolsGetNetInfoFeedback)
                return;
            string Json = Commucation.PayloadText(DataBuf);
            // Expects the keys IP, Netmask, Gateway, DNS and DHCP; a missing key makes the indexer
            // below throw.
            Dictionary<string, string> NetInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(Json);
            // Invoke waits until the form is updated, blocking the connection's thread meanwhile.
            this.Dispatcher.Invoke(new Action(delegate
            {
                IP_TextBox.Text = NetInfo["IP"];
                Netmask_TextBox.Text = NetInfo["Netmask"];
                GateWay_TextBox.Text = NetInfo["Gateway"];
                DNS_TextBox.Text = NetInfo["DNS"];
                // DHCP counts as on only for the exact text true.
                DHCP_CheckBox.IsChecked = NetInfo["DHCP"] == "true";
                // Setting IsChecked from code raises no Click, so the handler is called to apply
                // the matching enabled states.
                DHCP_CheckBox_Click(DHCP_CheckBox, null);
            }));
        }

        /// <summary>
        /// With DHCP on, the manual fields are disabled, but Confirm still validates and sends
        /// their values.
        /// </summary>
        private void DHCP_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                IP_TextBox.IsEnabled = false;
                Netmask_TextBox.IsEnabled = false;
                GateWay_TextBox.IsEnabled = false;
                DNS_TextBox.IsEnabled = false;
            }
            else
            {
                IP_TextBox.IsEnabled = true;
                Netmask_TextBox.IsEnabled = true;
                GateWay_TextBox.IsEnabled = true;
                DNS_TextBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// Requires exactly four dot-separated parts of digits, each at most 255; leading zeros
        /// pass, so a part such as 010 is accepted.
        /// </summary>
        bool IsValidIP(string IP)
        {
            bool res = false;
            if (IP.Contains("."))
            {
                //判断是否为字符串
                string[] ip = new string[4];
                string split = ".";
                // The limit of 4 leaves any extra dots in the last part, so a five-part address
                // fails the digit test.
                ip = IP.Split(split.ToCharArray(), 4); //判断是否是IP地址格式xxx.xxx.xxx.xxx      
                int total = ip.Count();
                if (total.Equals(4))
                {
                    for (int i = 0; i < 4; i++)
                    {
                        Regex regex = new Regex(@"^\d+$");
                        if (regex.IsMatch(ip[i]))
                        {
                            if (int.TryParse(ip[i], out int num) && num <= 255)
                                res = true;
                            else
                            {
                                res = false;
                                break;
                            }
                        }
                        else
                        {
                            res = false;
                            break;
                        }
                    }
                }
                else
                    res = false;
            }
            else
                res = false;
            return res;
        }

        public bool IsValidMask(string mask)
        {
            var nums = mask.Split('.');
            if (nums.Length != 4) return false;
            bool isValid = false;
            for (int i = 0; i < nums.Length; i++)
            {
                if (!int.TryParse(nums[i], out int num)) return false;
                if (num < 0 || num > 255) return false;
                if (isValid)
                {
                    if (num != 0) return false;
                    continue;
                }
                // Walks the bits from the highest; after the first zero, any one bit rejects the
                // mask.
                for (int j = 7; j >= 0; --j)
                {
                    if ((num >> j & 1) == 0)
                    {
                        isValid = true;
                    }
                    else
                    {
                        if (isValid) return false;
                    }
                }
            }
            return true;
        }

        private void Confirm_Button_Click(object sender, RoutedEventArgs e)
        {
            string ErrStr = "";

            // All errors are gathered into one message; DNS may be left empty.
            if (!IsValidIP(IP_TextBox.Text))
                ErrStr += "IP invaild\n";
            if (!IsValidMask(Netmask_TextBox.Text))
                ErrStr += "Netmask invaild\n";
            if (!IsValidIP(GateWay_TextBox.Text))
                ErrStr += "Gateway invaild\n";
            if (DNS_TextBox.Text != "" && !IsValidIP(DNS_TextBox.Text))
                ErrStr += "DNS invaild\n";
            if (ErrStr != "")
            {
                MessageBox.Show(ErrStr);
                return;
            }

            byte[] Ipn = new byte[4];
            byte[] Netmask = new byte[4];
            byte[] Gateway = new byte[4];

            // Conversion cannot fail here since every part was checked to be 0 to 255.
            for (int i = 0; i < 4; i++)
                Ipn[i] = Convert.ToByte(IP_TextBox.Text.Split('.')[i]);
            for (int i = 0; i < 4; i++)
                Netmask[i] = Convert.ToByte(Netmask_TextBox.Text.Split('.')[i]);
            for (int i = 0; i < 4; i++)
                Gateway[i] = Convert.ToByte(GateWay_TextBox.Text.Split('.')[i]);

            byte[] Network = new byte[4];
            byte[] Network1 = new byte[4];

            for (int i = 0; i < 4; i++)
                Network[i] = (byte)(Ipn[i] & Netmask[i]);
            for (int i = 0; i < 4; i++)
                Network1[i] = (byte)(Gateway[i] & Netmask[i]);

            for (int i = 0; i < 4; i++)
            {
                if (Network[i] != Network1[i])
                {
                    MessageBox.Show("IP address and gateway are not in the same network segment");
                    return;
                }
            }

            Dictionary<String, String> PostUpData = new Dictionary<string, string>();
            PostUpData.Add("IP", IP_TextBox.Text);
            PostUpData.Add("Netmask", Netmask_TextBox.Text);
            PostUpData.Add("Gateway", GateWay_TextBox.Text);
            PostUpData.Add("DNS", DNS_TextBox.Text);
            if (DHCP_CheckBox.IsChecked == true)
                PostUpData.Add("DHCP", "true");
            else
                PostUpData.Add("DHCP", "false");

            string SendJson = JsonConvert.SerializeObject(PostUpData);
            // One byte longer than the text, leaving a trailing zero byte; ASCII gives one byte
            // per character, so the sizes agree.
            byte[] SendBytes = new byte[SendJson.Length + 1];
            System.Text.Encoding.ASCII.GetBytes(SendJson).CopyTo(SendBytes, 0);
            gTcpClient.Send((byte)EnumToolsOrder.ToolsSetNetInfo, SendBytes, SendBytes.Length);

            // The shared TCP server is closed after the update and given half a second before the
            // device list refresh is requested.
            MainWindow.gCommucation.gTcpServer.CloseServer();
            Thread.Sleep(500);

            // Throws if nobody subscribed to MainWindowEvent.
            MainWindowEvent((byte)DigitalTools.MainWindowEvent.REFLISH_DEVICE_LIST);
            Close();
        }
    }
}
