using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace DigitalTools
{
    /// <summary>
    /// CustomerConfig.xaml 的交互逻辑
    /// </summary>
    public partial class CustomerConfig : Window
    {
        public MySession gTcpClient = null;
        /// <summary>
        /// Bit k enables item k (items 0-7); DeviceConfigItemGroup2 does the same for items 8-15.
        /// </summary>
        public byte DeviceConfigItem = 0;
        public byte DeviceConfigItemGroup2 = 0;
        public delegate void MainWindowDelegate(byte Type);
        public MainWindowDelegate MainWindowEvent;

        // The items in the order the device sent them.
        List<Label> ItemNames = new List<Label>();
        List<TextBox> ItemValues = new List<TextBox>();

        public CustomerConfig(MySession TcpClient)
        {
            InitializeComponent();
            gTcpClient = TcpClient;
        }

        /// <summary>
        /// MainWindow points CustomerConfigEvent at this window only after SetEnableItem, so the
        /// settings are asked for once the window shows.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            byte[] BytesNull = new byte[1];
            gTcpClient.Send((byte)EnumToolsOrder.ToolsGetCustomerConfig, BytesNull, 1);
        }

        public void SetEnableItem()
        {
            for (int k = 0; k < ItemValues.Count; k++)
            {
                if (k < 8)
                    ItemValues[k].IsEnabled = ((DeviceConfigItem >> k) & 1) == 1;
                else
                    ItemValues[k].IsEnabled = k < 16 && ((DeviceConfigItemGroup2 >> (k - 8)) & 1) == 1;
            }
        }

        /// <summary>
        /// The device's answers, on the connection's thread.
        /// </summary>
        public void ComTaskEventCallBack(byte Order, byte[] DataBuf)
        {
            switch (Order)
            {
                case (byte)EnumToolsOrder.ToolsGetCustomerConfigFeedback:
                    string Json = Commucation.PayloadText(DataBuf);
                    Dictionary<string, string> Items = JsonConvert.DeserializeObject<Dictionary<string, string>>(Json);
                    this.Dispatcher.Invoke(new Action(delegate
                    {
                        ConfigItem_Panel.Children.Clear();
                        ItemNames.Clear();
                        ItemValues.Clear();
                        foreach (KeyValuePair<string, string> Item in Items)
                        {
                            StackPanel Row = new StackPanel();
                            Row.Orientation = Orientation.Horizontal;
                            Label Name = new Label();
                            Name.Content = Item.Key;
                            Name.Width = 160;
                            TextBox Value = new TextBox();
                            Value.Text = Item.Value;
                            Value.Width = 180;
                            Value.Margin = new Thickness(2);
                            Row.Children.Add(Name);
                            Row.Children.Add(Value);
                            ConfigItem_Panel.Children.Add(Row);
                            ItemNames.Add(Name);
                            ItemValues.Add(Value);
                        }
                        SetEnableItem();
                    }));
                    break;
                case (byte)EnumToolsOrder.ToolsCustomerConfigFeedback:
                    this.Dispatcher.Invoke(new Action(delegate
                    {
                        if (DataBuf[5] == 0)
                        {
                            // The device restarts to apply the settings; Get Device finds it again.
                            MessageBox.Show("Config success, the device restarts");
                            MainWindowEvent((byte)DigitalTools.MainWindowEvent.CLOSE_DEVICE_LIST);
                            Close();
                        }
                        else
                        {
                            MessageBox.Show("The device refused the config");
                        }
                    }));
                    break;
            }
        }

        private void Confirm_Button_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> PostUpData = new Dictionary<string, string>();
            for (int i = 0; i < ItemNames.Count; i++)
                PostUpData.Add(ItemNames[i].Content.ToString(), ItemValues[i].Text);

            string SendJson = JsonConvert.SerializeObject(PostUpData);
            // NUL-terminated, as IPConfig sends its JSON.
            byte[] SendBytes = new byte[SendJson.Length + 1];
            Encoding.ASCII.GetBytes(SendJson).CopyTo(SendBytes, 0);
            gTcpClient.Send((byte)EnumToolsOrder.ToolsCustomerConfig, SendBytes, SendBytes.Length);
        }
    }
}
