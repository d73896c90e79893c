/*
 * A WPF window that keeps a local copy of a device's card table (room and card number pairs) and
 * sends card changes to the device over the TCP session it is given. Each device answer arrives in
 * ComTaskEventCallBack on the connection's thread and is moved to the UI thread with
 * Dispatcher.Invoke. There it updates the SQLite file Card.db and reloads the bound list from it.
 * Deletions and whole-table downloads are staged as files in the working directory, which the TFTP
 * server started in the constructor serves for reading. The command sent afterwards carries only
 * one zero byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using static DigitalTools.TcpServer;
using System.Net;
using System.Net.Sockets;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace DigitalTools.DeviceConfig
{
    /// <summary>
    /// CardManage.xaml 的交互逻辑
    /// </summary>
    public partial class CardManage : Window
    {
        /// <summary>
        /// Reassigned by every database method and by CheckCardDBFile, so it holds whichever
        /// connection was opened last.
        /// </summary>
        SQLiteConnection m_dbConnection;   

        public MySession gTcpClient;
        /// <summary>
        /// Non-null only while the register dialog is open, so register answers also reach that
        /// dialog.
        /// </summary>
        public TcpServer.CustomerConfigDelegate ComEventFeedback;
        public CodePlex.JPMikkers.TFTP.TFTPServer gTFTPServer = new CodePlex.JPMikkers.TFTP.TFTPServer();
        private string DeviceCardDBString = "Card.db";    //文件名
        private string CardDBTableString = "T_CARD";
        /// <summary>
        /// A BindingList, so Clear and Add on it update CardListView without rebinding.
        /// </summary>
        BindingList<CardInfo> gCardList = new BindingList<CardInfo>();

        public CardManage(MySession TcpClient)
        {
            InitializeComponent();
            gTcpClient = TcpClient;
            // The request goes out before ItemsSource is set. The answer lands on the UI thread
            // through Dispatcher.Invoke, so the list is bound by the time it is filled.
            GetCardInfoDatabase();
            CardListView.ItemsSource = gCardList;

            //TFTP 开启
            gTFTPServer.RootPath = System.IO.Directory.GetCurrentDirectory();
            gTFTPServer.AllowRead = true;
            System.Net.IPAddress IP = System.Net.IPAddress.Parse(MainWindow.LocalSelectIP);
            gTFTPServer.EndPoint = new System.Net.IPEndPoint(IP, 25569);
            // Listens on port 25569 at the address selected in the main window.
            gTFTPServer.Start();
        }
        protected override void OnClosed(EventArgs e)
        {
            gTFTPServer.Stop();
            if (m_dbConnection != null)
            {
                // The collect and finalizer wait follow the dispose so that SQLite connection
                // objects still awaiting finalization let go of Card.db before the deletes below.
                m_dbConnection.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            // File.Delete does not throw for a missing file, but a locked file throws and skips
            // the deletes after it. The catch keeps closing quiet.
            try
            {
                System.IO.File.Delete(DeviceCardDBString);
                System.IO.File.Delete("DelCardList");
                System.IO.File.Delete("DelCardListFeed");
                System.IO.File.Delete("DownloadCard.db");
            }
            catch
            {
            }        
        }    
        private void GetCardInfoDatabase()
        {
            //向设备发送获取数据的请求
            byte[] TmpBuf = new byte[sizeof(byte)];
            // The request body is a single zero byte; the device answers with
            // ToolsGetCardDataBaseFeedback.
            gTcpClient.Send((byte)EnumToolsOrder.ToolsGetCardDataBase, TmpBuf, 1);
        }
        /// <summary>
        /// The device's answers, on the connection's thread.
        /// </summary>
        public void ComTaskEventCallBack(byte Order, byte[] DataBuf)
        {
            // The payload length is big-endian in bytes 3 and 4, and the payload starts at byte 5.
            // For example, 0x01 and 0x20 give 288 bytes at DataBuf[5..292].
            int Length = (DataBuf[3] << 8) | DataBuf[4];
            switch (Order)
            {
                case (byte)EnumToolsOrder.ToolsGetCardDataBaseFeedback:
                    byte[] CardDB = new byte[Length];
                    Array.Copy(DataBuf, 5, CardDB, 0, Length);
                    // Card.db is written and the list rebuilt on the UI thread, because gCardList
                    // is bound to the ListView.
                    this.Dispatcher.Invoke(new Action(delegate
                    {
                        File.WriteAllBytes(DeviceCardDBString, CardDB);
                        HandleGetCardDBFeedback();
                    }));
                    break;
                case (byte)EnumToolsOrder.ToolsRegisterCardFeedback:
                    // The raw answer goes to the register dialog first, so it can show success or
                    // a duplicate whether or not the local table changes.
                    if (ComEventFeedback != null)
                        ComEventFeedback(Order, DataBuf);
                    Dictionary<string, UInt32> Result = JsonConvert.DeserializeObject<Dictionary<string, UInt32>>(Commucation.PayloadText(DataBuf));
                    // Only an accepted registration (Result 0) is mirrored locally. Any other
                    // result leaves Card.db and the list unchanged.
                    if (Result["Result"] == 0)
                        this.Dispatcher.Invoke(new Action(delegate
                        {
                            AddCardToDatabase(Result["RoomNo"], Result["CardNo"]);
                            HandleGetCardDBFeedback();
                        }));
                    break;
                case (byte)EnumToolsOrder.ToolsDeleteCardFeedback:
                    //与DelCardList相同: 每张卡4字节
                    List<uint> DelList = new List<uint>();
                    // The device lists the cards it actually deleted, four bytes each. Only whole
                    // groups are read: a Length of 10 yields cards at offsets 5 and 9, and the
                    // last 2 bytes are ignored.
                    for (int i = 0; i + 4 <= Length; i += 4)
                        DelList.Add(BitConverter.ToUInt32(DataBuf, 5 + i));
                    this.Dispatcher.Invoke(new Action(delegate
                    {
                        DelCardToDatabase(DelList);
                        HandleGetCardDBFeedback();
                    }));
                    break;
                case (byte)EnumToolsOrder.ToolsDownloadCardFeedback:
                    // After a download the whole table is fetched again, so the list shows what
                    // the device now holds rather than the uploaded file.
                    GetCardInfoDatabase();
                    break;
            }
        }
        //获取到了数据库文件
        public void HandleGetCardDBFeedback()
        {
            //数据库转储到界面
            try
            {
                // A full rebuild from Card.db: the list is emptied and every row re-added, so it
                // always matches the file's current contents.
                gCardList.Clear();
                //连接数据库
                m_dbConnection = new SQLiteConnection("Data Source="+DeviceCardDBString+"; Version=3;"); //读取硬盘上的Database库
                m_dbConnection.Open();
                string query = "select * from " + CardDBTableString +" order by room desc";
                SQLiteCommand command = new SQLiteCommand(query, m_dbConnection);
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    CardInfo Item = new CardInfo();

                    // No is the 1-based position in room-descending order, so numbers shift after
                    // any add or delete.
                    Item.No = (gCardList.Count+1).ToString();
                    Item.RoomNo = reader["room"].ToString();
                    Item.CardNo = reader["card"].ToString();
                    gCardList.Add(Item);

                }

                reader.Close();
                m_dbConnection.Close();
            }
            catch (Exception ex)
            {
                // Any failure (file missing, no T_CARD table) leaves whatever rows were read so
                // far in the list and reports the message.
                m_dbConnection.Close();
                MessageBox.Show("Read card database fail: " + ex.Message);
            }
        }
        /// <summary>
        /// 添加记录到数据库
        /// </summary>
        /// <param name="RoomNo">房间号</param>
        /// <param name="CardNo">卡号</param>
        public void AddCardToDatabase(UInt32 RoomNo,UInt32 CardNo)
        {
            m_dbConnection = new SQLiteConnection("Data Source="+DeviceCardDBString+"; Version=3;"); //读取硬盘上的Database库
            m_dbConnection.Open();


            string sql = "insert into "+CardDBTableString+" (room, card) values (@room, @card)";
            SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
            command.Parameters.AddWithValue("@room", RoomNo.ToString());
            command.Parameters.AddWithValue("@card", CardNo);
            command.ExecuteNonQuery();

            m_dbConnection.Close();

        }

        /// <summary>
        /// All deletes run in one transaction, so either every listed card is removed or none is. A
        /// card not in the table deletes zero rows without error.
        /// </summary>
        public void DelCardToDatabase(List<uint> DelList)
        {
            m_dbConnection = new SQLiteConnection("Data Source=" + DeviceCardDBString + "; Version=3;"); //读取硬盘上的Database库
            m_dbConnection.Open();
            DbTransaction trans = m_dbConnection.BeginTransaction();
            try
            {
                for (int i = 0; i < DelList.Count; i++)
                {
                    string sql1 = "delete from " + CardDBTableString + " where card=@card";
                    SQLiteCommand cmd1 = new SQLiteCommand(sql1, m_dbConnection);
                    cmd1.Parameters.AddWithValue("@card", DelList[i]);
                    cmd1.ExecuteNonQuery();
                }
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                MessageBox.Show("Delete cards from the card list fail: " + ex.Message);
            }
            m_dbConnection.Close();
        }

        private void Register_Button_Click(object sender, RoutedEventArgs e)
        {
            // The dialog shares this window's session, and its own Send calls go out on it.
            CardRegister CardReg = new CardRegister(gTcpClient);
            CardReg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            CardReg.Owner = this;
            //回调函数成员赋值
            ComEventFeedback = new CustomerConfigDelegate(CardReg.ComTaskEventCallBack);
            // ShowDialog blocks until the dialog closes. Clearing the delegate afterwards stops
            // later register answers from reaching a closed window.
            CardReg.ShowDialog();
            ComEventFeedback = null;
        }

        private void Delete_Button_Click(object sender, RoutedEventArgs e)
        {
            if (CardListView.SelectedItems.Count == 0) return;

            //question dialog
            MessageBoxResult messageBoxResult = MessageBox.Show("This operation will delete the selected card", "Warn", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.No) return;

            //DeLList
            FileStream DelCardFile;

            // Truncating an existing file drops card numbers left from an earlier delete, so the
            // file holds only this selection.
            if (File.Exists("DelCardList")) DelCardFile = File.Open("DelCardList", FileMode.Truncate);
            else DelCardFile = File.OpenWrite("DelCardList");

            //服务端选中删除卡发送给设备确认删除
            for (int i = 0; i < CardListView.SelectedItems.Count; i++)
            {
                CardInfo item = (CardInfo)CardListView.SelectedItems[i];
                // Each card number is written as four bytes in machine byte order, the same layout
                // the delete answer is read back with.
                DelCardFile.Write(BitConverter.GetBytes(Convert.ToUInt32(item.CardNo)), 0, 4);  //卡号
            }
            DelCardFile.Close();

            byte[] DelTmpBuf = new byte[sizeof(byte)];
            // Card.db and the list are not touched here. They change only when the device's answer
            // names the cards it deleted.
            gTcpClient.Send((byte)EnumToolsOrder.ToolsDeleteCard, DelTmpBuf, 1);

            CardListView.SelectedIndex = -1;

        }

        private void Save_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // str2 is rebuilt from the directory and file name of the chosen path and ends up
                // naming the same file.
                string str = "";
                string str1 = "";
                string str2 = "";
                string str3 = "";

                Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();//new save FileDialog      
                sfd.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);//桌面
                sfd.Filter = "db|*.db";     //设置可以选择的文件类型
                sfd.DefaultExt = "db";           //设置默认值

                if (sfd.ShowDialog() == true)
                {
                    str = sfd.FileName;

                    str1 = str.Substring(str.LastIndexOf("\\") + 1);//save filename  

                    str3 = str.Substring(0, str.LastIndexOf("\\"));//save path

                    str2 = str3 + "\\" + str1;//save path

                    // The existing target is removed first, because File.Copy without overwrite
                    // throws when the destination exists.
                    System.IO.File.Delete(str2);
                    // Copies the last table received from the device, including local changes
                    // applied from later answers.
                    System.IO.File.Copy(DeviceCardDBString, str2);

                    MessageBox.Show("Save Success");
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save fail: " + ex.Message);
                return;
            }
        }
        /// <summary>
        /// A file counts as a card backup only if T_CARD can be read and every card value converts
        /// to UInt32. A missing table, non-numeric text or a value above 4294967295 throws and
        /// gives false.
        /// </summary>
        private bool CheckCardDBFile(string FileName)
        {
            //连接数据库
            SQLiteDataReader reader = null;
            try
            {
                m_dbConnection = new SQLiteConnection("Data Source=" + FileName + "; Version=3;"); //读取硬盘上的Database库
                m_dbConnection.Open();
                string query = "select * from " + CardDBTableString + " order by room desc";
                SQLiteCommand command = new SQLiteCommand(query, m_dbConnection);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    UInt32 TmpCard = Convert.ToUInt32(reader["card"].ToString());//这里要尝试是否是合法的
                }
                reader.Close();
                m_dbConnection.Close();
            }
            catch (Exception)
            {
                //不合法时也要关闭, 否则所选文件一直被占用
                if (reader != null)
                    reader.Close();
                m_dbConnection.Close();
                return false;
            }
            return true;
        }
        private void Download_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string str = "";
                string str1 = "";
                string str2 = "";
                string str3 = "";

                Microsoft.Win32.OpenFileDialog sfd = new Microsoft.Win32.OpenFileDialog();//new open FileDialog      
                sfd.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                sfd.Filter = "db|*.db";     //设置可以选择的文件类型
                sfd.DefaultExt = "db";           //设置默认值

                if (sfd.ShowDialog() == true)
                {
                    str = sfd.FileName;

                    str1 = str.Substring(str.LastIndexOf("\\") + 1);//save filename  

                    str3 = str.Substring(0, str.LastIndexOf("\\"));//save path

                    str2 = str3 + "\\" + str1;//save path

                    // The current connection is released before the chosen file is opened for
                    // checking.
                    if (m_dbConnection != null)
                    {
                        m_dbConnection.Dispose();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    //question dialog
                    MessageBoxResult messageBoxResult = MessageBox.Show("This operation will overwrite the card of the device", "Warn", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (messageBoxResult == MessageBoxResult.No) return;

                    bool IsDb = CheckCardDBFile(str2);
                    if (IsDb)
                    {
                        // The checked file is staged under a fixed name in the TFTP root. The
                        // command that follows carries only one zero byte.
                        File.Delete("DownloadCard.db");
                        File.Copy(str2, "DownloadCard.db");
                        byte[] DownTmpBuf = new byte[sizeof(byte)];
                        gTcpClient.Send((byte)EnumToolsOrder.ToolsDownloadCard, DownTmpBuf, 1);
                    }
                    else
                    {
                        MessageBox.Show("Is not card backup file");
                    }
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download fail: " + ex.Message);
                return;
            }
        }
    }
}
