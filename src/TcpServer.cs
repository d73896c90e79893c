/*
 * Accepts TCP connections from devices and keeps one session and one receive thread per
 * connection, both keyed by the remote "address:port" text. Each connection is also mirrored as a
 * row in MainWindow.gDeviceListManage. Each receive thread buffers incoming bytes, cuts them into
 * frames using a two-byte header and a length field, and passes every complete frame to
 * HandleTCPMsg, which updates device rows or forwards feedback frames to CustomerConfigEvent. When
 * a connection drops, its session, thread entry and device row are removed, and
 * MainWindow.RefreshList is set so the UI reloads. Wherever both dictionary locks are held
 * together, dic_ClientSocket is taken first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DigitalTools
{
    public class TcpServer
    {
        Socket ServerSocket = null;
        /// <summary>
        /// Open sessions keyed by RemoteEndPoint.ToString(). dic_ClientThread uses the same key,
        /// and both are changed under lock(dic_ClientSocket).
        /// </summary>
        public Dictionary<string, MySession> dic_ClientSocket = new Dictionary<string, MySession>();
        Dictionary<string, Thread> dic_ClientThread = new Dictionary<string, Thread>();
        /// <summary>
        /// Loop condition of the accept thread; OpenServer sets it before starting that thread.
        /// </summary>
        private bool Flag_Listen = true;

        public string ResultString;

        public delegate void VideoTestDelegate(string IP);
        public TcpServer.VideoTestDelegate OpenVideo;
        public delegate void AudioTestDelegate();
        public TcpServer.AudioTestDelegate StartAudioPlay;
        /// <summary>
        /// Receives the command byte and the whole frame, header included, for each feedback
        /// command listed in HandleTCPMsg. It runs on that connection's receive thread.
        /// </summary>
        public delegate void CustomerConfigDelegate(byte Order, Byte[] DataBuf);
        public TcpServer.CustomerConfigDelegate CustomerConfigEvent;
        /// <summary>
        /// Binds to every local IPv4 address on port and accepts connections on a background
        /// thread, so the listener does not keep the process alive. If the bind fails, for example
        /// because the port is taken, it closes the socket and returns false; any other setup error
        /// also returns false.
        /// </summary>
        public bool OpenServer(int port)
        {
            try
            {
                Flag_Listen = true;
                ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPAddress LocalHostIP;    // 本机 IP 地址
                LocalHostIP = IPAddress.Parse("192.168.0.131".Split(':')[0]); // 本机 IP 地址
                IPEndPoint ServerEndPoint = new IPEndPoint(IPAddress.Any, port);
                Thread ServerThread;
                try
                {
                    ServerSocket.Bind(ServerEndPoint);  // 绑定IP地址：端口
                }
                catch (Exception ex)
                {
                    ServerSocket.Close();
                    return false;
                }

                // 设定最多 100 个排队连接请求
                ServerSocket.Listen(100);

                // 创建监听连接的线程
                ServerThread = new Thread(ListenConnecting);
                ServerThread.IsBackground = true;
                ServerThread.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears each session's receive flag and closes the session, then aborts each receive
        /// thread. An exception inside either loop skips the rest of that loop, but both
        /// dictionaries are cleared anyway. Device rows are left as they are.
        /// </summary>
        public void CloseServer()
        {
            lock (dic_ClientSocket)
            {
                try
                {
                    foreach (KeyValuePair<string, MySession> kvp in dic_ClientSocket)
                    {
                        kvp.Value.Flag_Receive = false;
                        kvp.Value.Close();
                    }
                }
                catch (Exception ex)
                {
                }
                dic_ClientSocket.Clear();
            }

            lock (dic_ClientThread)
            {
                try
                {
                    foreach (KeyValuePair<string, Thread> kvp in dic_ClientThread)
                    {
                        kvp.Value.Abort();
                    }
                }
                catch (Exception ex)
                {
                }
                dic_ClientThread.Clear();
            }
        }

        /// <summary>
        /// Runs on the background thread started by OpenServer, taking one connection per pass.
        /// </summary>
        private void ListenConnecting()
        {
            // 持续不断监听客户端的连接请求
            while (Flag_Listen)
            {
                // 开始监听客户端连接请求，Accept方法会阻断当前的线程
                try
                {
                    Socket sokConnection = ServerSocket.Accept(); // 一旦监听到一个客户端的请求，就返回一个与该客户端通信的 套接字

                    // 想列表控件中添加一个客户端连接IP

                    string IP = sokConnection.RemoteEndPoint.ToString();

                    MySession MyClient = new MySession();
                    MyClient.TcpSocket = sokConnection;
                    MyClient.Flag_Receive = true;
                    UUIDListManage MyDevice = new UUIDListManage();

                    // The row stores the bare address in IP, used to match incoming messages, and
                    // the address:port text in MyEndPoint, used to find the row again when this
                    // connection closes.
                    MyDevice.IP = ((IPEndPoint)sokConnection.RemoteEndPoint).Address.ToString();
                    MyDevice.MyEndPoint = sokConnection.RemoteEndPoint.ToString();
                    MyDevice.BurnStatus = (byte)TEST_STATUS.ON_TESTING;
                    // The device list is changed under the same lock that ReceiveData holds when
                    // it removes rows.
                    lock (dic_ClientSocket)
                        MainWindow.gDeviceListManage.Add(MyDevice);


                    // 创建一个通信线程
                    Thread receiveThread = new Thread(ReceiveData);
                    // A background thread, so open connections do not keep the process alive.
                    receiveThread.IsBackground = true;

                    // 先登记再启动线程，连接立即断开时线程的清理才能找到这两项
                    lock (dic_ClientSocket)
                    {
                        // 将新建的线程 添加 到线程的集合中去。
                        lock (dic_ClientThread)
                            dic_ClientThread.Add(IP, receiveThread);
                        // 将新建的 Socket 添加到 socket的集合中去
                        dic_ClientSocket.Add(IP, MyClient);
                    }
                    // The session is passed as the thread argument, and ReceiveData casts it back.
                    receiveThread.Start(MyClient);
                }
                catch
                {
                }
                // Any accept or registration error is swallowed, and the loop tries again after 20
                // ms.
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Handles one complete frame: byte 2 is the command, bytes 3 and 4 give the payload length
        /// high byte first, and the payload starts at byte 5. Frames that CheckDataIntegrity
        /// rejects with a nonzero result are dropped. Text fields are NUL-terminated ASCII copied
        /// into the 32-byte Str, so each may hold at most 31 characters. A longer field throws
        /// IndexOutOfRangeException, which ReceiveData's catch swallows along with the frame.
        /// </summary>
        private void HandleTCPMsg(byte[] buf, MySession tcpClient)
        {
            byte[] Str = new byte[32];
            int i = 0, PreI = 0, CmdLength = 0;
            if (MainWindow.gCommucation.CheckDataIntegrity(buf) != 0)
                return;
            switch (buf[2])
            {
                case (byte)EnumToolsOrder.ToolsBurnFirmwareStart:
                    // The payload is two NUL-terminated strings. After this loop, i is the first
                    // string's length, e.g. 2 for a two-character value.
                    CmdLength = (buf[3] << 8) | buf[4];
                    for (int k = 5; k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 5] = 0;
                            i = k - 5;
                            break;
                        }
                        else
                            Str[k - 5] = buf[k];
                    }
                    string DiskTotal = Encoding.ASCII.GetString(Str, 0, i);
                    // The second string starts at 5 + i + 1, just past the first NUL (byte 8 when
                    // i is 2). It is copied to the start of Str, and i becomes its length.
                    for (int k = i + 6; k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 6 - i] = 0;
                            i = k - 6 - i;
                            break;
                        }
                        else
                            Str[k - 6 - i] = buf[k];
                    }
                    string IP = Encoding.ASCII.GetString(Str, 0, i);
                    // Every row with that address is marked, not only the first.
                    for (i = 0; i < MainWindow.gDeviceListManage.Count(); i++)
                    {
                        if (MainWindow.gDeviceListManage[i].IP.Equals(IP))
                        {
                            MainWindow.gDeviceListManage[i].BurnStatus = 3;
                        }
                    }
                    MainWindow.RefreshList = true;
                    break;
                case (byte)EnumToolsOrder.ToolsBurnFirmwareEnd:
                    CmdLength = (buf[3] << 8) | buf[4];
                    for (int k = 5; k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 5] = 0;
                            i = k - 5;
                            break;
                        }
                        else
                            Str[k - 5] = buf[k];
                    }
                    DiskTotal = Encoding.ASCII.GetString(Str, 0, i);
                    for (int k = i + 6; k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 6 - i] = 0;
                            i = k - 6 - i;
                            break;
                        }
                        else
                            Str[k - 6 - i] = buf[k];
                    }
                    IP = Encoding.ASCII.GetString(Str, 0, i);
                    for (i = 0; i < MainWindow.gDeviceListManage.Count(); i++)
                    {
                        if (MainWindow.gDeviceListManage[i].IP.Equals(IP))
                        {
                            MainWindow.gDeviceListManage[i].IsUse = true;
                            // The status is the last payload byte: with CmdLength 10 the payload
                            // spans bytes 5 to 14, so the status is byte 14.
                            MainWindow.gDeviceListManage[i].BurnStatus = buf[CmdLength + 4];
                            MainWindow.RefreshList = true;
                        }
                    }
                    break;
                case (byte)EnumToolsOrder.ToolsConnectDevice:
                    // The payload is four NUL-terminated strings (IP, UUID, firmware version, MAC)
                    // followed by a type byte. Here i is each string's length plus its NUL, and
                    // PreI is the running offset from the payload start, so each loop begins where
                    // the previous string ended.
                    CmdLength = (buf[3] << 8) | buf[4];
                    for (int k = 5; k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 5] = 0;
                            i = k - 5 + 1;
                            PreI += i;
                            break;
                        }
                        else
                            Str[k - 5] = buf[k];
                    }
                    IP = Encoding.ASCII.GetString(Str, 0, (i - 1));
                    for (int k = (PreI + 5); k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 5 - PreI] = 0;
                            i = k - 5 - PreI + 1;
                            PreI += i;
                            break;
                        }
                        else
                            Str[k - 5 - PreI] = buf[k];
                    }
                    string Uuid = Encoding.ASCII.GetString(Str, 0, (i - 1));

                    for (int k = (PreI + 5); k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 5 - PreI] = 0;
                            i = k - 5 - PreI + 1;
                            PreI += i;
                            break;
                        }
                        else
                            Str[k - 5 - PreI] = buf[k];
                    }
                    string FWVer = Encoding.ASCII.GetString(Str, 0, (i - 1));
                    for (int k = (PreI + 5); k < CmdLength + 5; k++)
                    {
                        if (buf[k] == 0)
                        {
                            Str[k - 5 - PreI] = 0;
                            i = k - 5 - PreI + 1;
                            PreI += i;
                            break;
                        }
                        else
                            Str[k - 5 - PreI] = buf[k];
                    }
                    string Mac = Encoding.ASCII.GetString(Str, 0, (i - 1));
                    // Type sits right after the fourth NUL. With string lengths 8, 4, 3 and 5,
                    // PreI is 9 + 5 + 4 + 6 = 24 and Type is buf[29].
                    byte Type = buf[PreI + 1 + 4];
                    for (int j = 0; j < MainWindow.gDeviceListManage.Count; j++)
                    {
                        // The row is found by the IP carried in the payload, not by the socket's
                        // address.
                        if (IP.Equals(MainWindow.gDeviceListManage[j].IP))
                        {
                            MainWindow.gDeviceListManage[j].uuid = Uuid;
                            MainWindow.gDeviceListManage[j].FwVersion = FWVer;
                            MainWindow.gDeviceListManage[j].Mac = Mac;
                            MainWindow.gDeviceListManage[j].DeviceType = Type;
                            // ProductNo comes from the first UUID list entry with the same UUID;
                            // with no match, the row keeps its previous ProductNo.
                            for (int k = 0; k < MainWindow.gUUIDListManage.Count; k++)
                            {
                                if (MainWindow.gUUIDListManage[k].uuid.Equals(Uuid))
                                {
                                    MainWindow.gDeviceListManage[j].ProductNo = MainWindow.gUUIDListManage[k].ProductNo;
                                    break;
                                }
                            }
                        }

                    }
                    break;
                case (byte)EnumToolsOrder.ToolsSkill:
                    // Unlike the other commands, this one matches rows by the sending socket's
                    // address.
                    string IP1 = tcpClient.GetIp();
                    Console.WriteLine(IP1);
                    for (i = 0; i < MainWindow.gDeviceListManage.Count; i++)
                    {
                        if (MainWindow.gDeviceListManage[i].IP == IP1)
                        {
                            MainWindow.gDeviceListManage[i].Skill.DeviceConfigGroup_1 = buf[5];
                            // Bytes 6 to 8 are flags that become true only when exactly 1; bytes 5
                            // and 9 are stored as they are.
                            if (buf[6] == 1)
                                MainWindow.gDeviceListManage[i].Skill.SDCardBrowser = true;
                            else
                                MainWindow.gDeviceListManage[i].Skill.SDCardBrowser = false;

                            if (buf[7] == 1)
                                MainWindow.gDeviceListManage[i].Skill.CardManage = true;
                            else
                                MainWindow.gDeviceListManage[i].Skill.CardManage = false;

                            if (buf[8] == 1)
                                MainWindow.gDeviceListManage[i].Skill.IPConfig = true;
                            else
                                MainWindow.gDeviceListManage[i].Skill.IPConfig = false;

                            MainWindow.gDeviceListManage[i].Skill.DeviceConfigGroup_2 = buf[9];
                        }

                    }
                    break;
                case (byte)EnumToolsOrder.ToolsCustomerConfigFeedback:
                case (byte)EnumToolsOrder.ToolsGetCustomerConfigFeedback:
                case (byte)EnumToolsOrder.ToolsGetCardDataBaseFeedback:
                case (byte)EnumToolsOrder.ToolsRegisterCardFeedback:
                case (byte)EnumToolsOrder.ToolsDeleteCardFeedback:
                case (byte)EnumToolsOrder.ToolsDownloadCardFeedback:
                case (byte)EnumToolsOrder.ToolsGetNetInfoFeedback:
                case (byte)EnumToolsOrder.ToolsSetNetInfoFeedback:
                    // The whole frame is forwarded on this receive thread. With no handler
                    // assigned the call throws, and the frame is lost in ReceiveData's catch.
                    CustomerConfigEvent(buf[2], buf);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Runs for one connection until Flag_Receive is cleared or the connection ends, carrying
        /// unframed bytes over from one receive to the next.
        /// </summary>
        private void ReceiveData(object session)
        {
            MySession socketWrapper = session as MySession;
            Socket sokClient = socketWrapper.TcpSocket;
            // 一次接收可能只有半帧或含多帧，尚未成帧的字节留待下次接收
            List<byte> Pending = new List<byte>();
            socketWrapper.Flag_Receive = true;
            while (socketWrapper.Flag_Receive)
            {
                // 定义一个字节数组， 用来存储 数据
                try
                {
                    // A 2 MB buffer is allocated on every pass, and only the first length bytes
                    // are used.
                    byte[] arrMsgRec = new byte[1024 * 1024 * 2];
                    int length = -1;
                    // 将接受到的数据 存入到 输入  arrMsgRec中
                    try
                    {
                        length = sokClient.Receive(arrMsgRec); // 接收数据，并返回数据的长度
                        // 对方正常关闭连接时返回 0，与连接出错一样清理
                        if (length == 0)
                            throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    catch (Exception e)
                    {
                        socketWrapper.Flag_Receive = false;

                        // The endpoint text is read before Close because RemoteEndPoint throws
                        // ObjectDisposedException on a closed socket. The text is the key for both
                        // dictionaries and for the device row.
                        String remoteIp = sokClient.RemoteEndPoint.ToString();
                        sokClient.Close();
                        Thread remoteThread;
                        lock (dic_ClientSocket)
                        {
                            MySession value = dic_ClientSocket[remoteIp];
                            value.Flag_Receive = false;
                            dic_ClientSocket.Remove(remoteIp);

                            lock (dic_ClientThread)
                            {
                                // The thread stored under this key is the one running this loop,
                                // so the Abort below ends this thread.
                                remoteThread = dic_ClientThread[remoteIp];
                                dic_ClientThread.Remove(remoteIp);
                            }

                            // Rows are matched by MyEndPoint, so other connections from the same
                            // address keep their rows.
                            for (int i = 0; i < MainWindow.gDeviceListManage.Count; i++)
                            {
                                if (remoteIp.Equals(MainWindow.gDeviceListManage[i].MyEndPoint))
                                {
                                    MainWindow.gDeviceListManage.RemoveAt(i);
                                }
                            }
                        }
                        socketWrapper = null;
                        sokClient = null;
                        // Tells the main window to reload its device list.
                        MainWindow.RefreshList = true;
                        remoteThread.Abort();
                        return;
                    }

                    if (length > 0)
                    {
                        byte[] arrMsgReceive = new byte[length]; // 创建一个新的字节数组，长度和length一致，用于存储接收到的准确数据
                        Array.Copy(arrMsgRec, arrMsgReceive, length); // 将接受到的数据 copy 到 arrMsgReceive 字节数组中
                        Pending.AddRange(arrMsgReceive);

                        // 按帧头中的长度逐一取出完整的帧处理，帧头之前的杂字节丢弃
                        while (Pending.Count >= 5)
                        {
                            // Bytes before the two header bytes are dropped one at a time until a
                            // header lines up at the front.
                            if (Pending[0] != 0xFE || Pending[1] != 0x3C)
                            {
                                Pending.RemoveAt(0);
                                continue;
                            }
                            // The whole frame is the length field plus 7 bytes; for example, a
                            // length field of 0x0003 gives a 10-byte frame. If fewer bytes are
                            // buffered, the loop waits for the next receive.
                            int FrameLength = ((Pending[3] << 8) | Pending[4]) + 7;
                            if (Pending.Count < FrameLength)
                                break;
                            arrMsgReceive = Pending.GetRange(0, FrameLength).ToArray();
                            // The frame is removed before it is handled, so a frame whose handling
                            // throws is not retried. Any frames still buffered behind it wait
                            // until the next receive.
                            Pending.RemoveRange(0, FrameLength);
                            HandleTCPMsg(arrMsgReceive, socketWrapper);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
