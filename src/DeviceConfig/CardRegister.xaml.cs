/*
 * A dialog that sends card registrations over the session it shares with the card manager. The
 * room and card text boxes accept only digits whose value fits a UInt32. The pair is sent as ASCII
 * JSON, and the device's answer, forwarded by the card manager on the connection's thread, is
 * shown in Result_Label through the dispatcher. Enter in the card box or the button submits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace DigitalTools.DeviceConfig
{
    /// <summary>
    /// CardRegister.xaml 的交互逻辑
    /// </summary>
    public partial class CardRegister : Window
    {
        public MySession gTcpClient;
        public CardRegister(MySession TcpClient)
        {
            InitializeComponent();
            gTcpClient = TcpClient;
        }

        private void RegisterCard()
        {
            if (RoomNo_TextBox.Text.Length == 0 || CardNo_TextBox.Text.Length == 0) return;

            //每次处理时都要清空提示
            Result_Label.Content = "";

            //粘贴或中间插入的内容可能不是 0..4294967295 的数字
            UInt32 RoomNo, CardNo;
            // TryParse rejects empty, non-digit or overflowing text, and nothing is sent.
            if (!UInt32.TryParse(RoomNo_TextBox.Text, out RoomNo) || !UInt32.TryParse(CardNo_TextBox.Text, out CardNo))
            {
                Result_Label.Content = "Room and card numbers must be numbers from 0 to 4294967295";
                return;
            }

            Dictionary<string, UInt32> ParamDictionary = new Dictionary<string, UInt32>();
            //add
            ParamDictionary.Add("RoomNo", RoomNo);
            ParamDictionary.Add("CardNo", CardNo);

            string service = JsonConvert.SerializeObject(ParamDictionary);
            Console.WriteLine(service);
            //json -> byte
            byte[] DownTmpBuf = new byte[service.Length + 1];
            Encoding.ASCII.GetBytes(service).CopyTo(DownTmpBuf, 0);
            gTcpClient.Send((byte)EnumToolsOrder.ToolsRegisterCard, DownTmpBuf, DownTmpBuf.Length);

            // Only the card box is cleared, so several cards can be registered to the same room in
            // a row.
            CardNo_TextBox.Text = "";
            CardNo_TextBox.Focus();
        }
        /// <summary>
        /// ToolsRegisterCardFeedback, handed on by CardManage on the connection's thread.
        /// </summary>
        public void ComTaskEventCallBack(byte Order, byte[] DataBuf)
        {
            string Json = Commucation.PayloadText(DataBuf);
            Dictionary<string, UInt32> Result = JsonConvert.DeserializeObject<Dictionary<string, UInt32>>(Json);
            this.Dispatcher.Invoke(new Action(delegate
            {
                // Any nonzero Result is reported as an already registered card.
                if (Result["Result"] == 0)
                    Result_Label.Content = "Card " + Result["CardNo"] + " registered to room " + Result["RoomNo"];
                else
                    Result_Label.Content = "Card " + Result["CardNo"] + " is already registered";
            }));
        }
        private void txtCount_TextChanged(object sender, TextCompositionEventArgs e)
        {
            // Non-digit input is rejected, and then the would-be text is test-converted. For
            // example, "429496729" plus "6" overflows UInt32 and the keystroke is dropped.
            e.Handled = new System.Text.RegularExpressions.Regex("[^0-9]+").IsMatch(e.Text);
            //转换成数字  
            if (!e.Handled)
            {
                TextBox txt = sender as TextBox;
                try
                {
                    Convert.ToUInt32(txt.Text + e.Text);
                }
                catch
                {
                    e.Handled = true;
                }
            }
            // Enter ("\r") is not a digit, so it is always marked handled above, but it still
            // submits when the card box is active.
            if (CardNo_TextBox.IsSelectionActive)
            {
                if (e.Text.Equals("\r"))
                    RegisterCard();
            }
        }
        private void CardNoInput(object sender, TextCompositionEventArgs e)
        {
            if (CardNo_TextBox.IsSelectionActive==false) return;
            if (e.Text.Equals("\r"))
            {
                RegisterCard();
            } 
        }        

        private void Register_Button_Click(object sender, RoutedEventArgs e)
        {
            RegisterCard();
        }
    }
}
