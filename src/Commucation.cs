using System;
using System.Collections.Generic;

namespace DigitalTools
{
    /// <summary>
    /// Holds the UDP endpoints and TCP server used to reach devices. It sends frames by UDP
    /// unicast, multicast and broadcast, checks incoming frames, and adds or changes routes for
    /// private address ranges through the selected local address.
    /// </summary>
    public class Commucation
    {
        public TcpServer gTcpServer;    // 定義TCP通信
        // 透過路由進行群發
        public System.Net.IPEndPoint multicastIP;   // 定義組播

        public System.Net.IPEndPoint ReceiveIP; // 定義接收

        public System.Net.IPEndPoint BroadcastIP;   // 定義廣播

        private string GroupIP = "224.224.255.232";

        private int GroupPort = 13666;

        public List<string> gRouteList = new List<string>();
        
        /// <summary>
        /// Building an instance opens the TCP server on port 13667 straight away, together with the
        /// three endpoints.
        /// </summary>
        public Commucation()
        {
            // 多播地址/端口
            multicastIP = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(GroupIP), GroupPort);
            // 接收地址/端口
            ReceiveIP = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 13668);
            // 廣播地址/端口
            BroadcastIP = new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 13680);
            // 開啟TCP服務器
            gTcpServer = new TcpServer();
            gTcpServer.OpenServer(13667);
        }

        /// <summary>
        /// Sends Length+7 bytes, because a frame is 5 header bytes, Length payload bytes, one
        /// checksum byte and one end byte (see CheckDataIntegrity), so SendBuf must hold at least
        /// that many.
        /// </summary>
        public void SendByUDP(string Address,byte[] SendBuf,int Length,System.Net.IPEndPoint mIPEndPoint)
        {
            // Address may carry a ":port" suffix; only the part before the first colon is parsed,
            // and a string that is not an IP makes Parse throw.
            System.Net.IPAddress LocalAddress = System.Net.IPAddress.Parse(Address.Split(':')[0]);

            // The datagram leaves from local port 13668, the same port number ReceiveIP uses.
            System.Net.IPEndPoint SendGroup = new System.Net.IPEndPoint(LocalAddress, 13668);
            System.Net.Sockets.UdpClient udpSend = new System.Net.Sockets.UdpClient(SendGroup);

            udpSend.Send(SendBuf, Length+7, mIPEndPoint);
            // A new socket is opened and closed on every call.
            udpSend.Close();
        }

        /// <summary>
        /// Sends the same frame twice from the given local address: once to the multicast group and
        /// once to the limited broadcast address.
        /// </summary>
        public void SendByGroup(string Address, byte[] SendBuf, int Length)
        {
            System.Net.Sockets.UdpClient udpSend;

            System.Net.Sockets.UdpClient udpSend2;
            System.Net.IPAddress LocalAddress = System.Net.IPAddress.Parse(Address.Split(':')[0]);

            System.Net.IPEndPoint SendGroup = new System.Net.IPEndPoint(LocalAddress, 13666);

            System.Net.IPEndPoint SendGroup2 = new System.Net.IPEndPoint(LocalAddress, 13680);
            udpSend = new System.Net.Sockets.UdpClient(SendGroup);
            udpSend2 = new System.Net.Sockets.UdpClient(SendGroup2);

            // The socket bound to port 13680 sends to the multicast group, and the one bound to
            // 13666 sends to broadcast, so each datagram goes out from the other endpoint's port
            // number.
            udpSend2.Send(SendBuf, Length+7, multicastIP);
            udpSend.Send(SendBuf, Length+7, BroadcastIP);
            udpSend.Close();
            udpSend2.Close();
        }
        /// <summary>
        /// Returns 0 for a well-formed frame, -1 otherwise. Layout: FE 3C, one more byte, a
        /// big-endian payload length L in bytes 3-4, the payload from byte 5, an XOR checksum at
        /// 5+L and 0x03 at 6+L.
        /// </summary>
        public int CheckDataIntegrity(byte[] DataBuf)
        {
            if (DataBuf == null || DataBuf.Length < 7)
                return -1;
            int LengthDB = (DataBuf[3] << 8) | DataBuf[4];
            byte SumByte = 0;
            // Rejects a frame whose end byte would lie past the buffer; e.g. length bytes 00 04
            // give L=4, checksum at index 9 and end marker at 10, so at least 11 bytes are needed.
            if (LengthDB + 6 >= DataBuf.Length)
                return -1;
            if (DataBuf[0] != 0xFE || DataBuf[1] != 0x3C || DataBuf[LengthDB + 6] != 0x03)
                return -1;
            // The checksum covers every byte from index 0 through 4+L, header included.
            for (int i = 0; i < LengthDB + 5; ++i)
            {
                SumByte ^= DataBuf[i];
            }
            if (SumByte != DataBuf[LengthDB + 5])
                return -1;
            return 0;
        }
        /// <summary>
        /// The payload of a checked frame as ASCII text without its closing 0 byte, as the dialogs get their JSON.
        /// </summary>
        public static string PayloadText(byte[] DataBuf)
        {
            // There is no bounds check here, so call it only after CheckDataIntegrity returned 0;
            // TrimEnd drops every trailing zero byte, not just one.
            return System.Text.Encoding.ASCII.GetString(DataBuf, 5, (DataBuf[3] << 8) | DataBuf[4]).TrimEnd('\0');
        }
        // 路由添加
        public void RouteInit()
        {
            System.Net.IPAddress gatewayIP;
            // If the selected local address is not a valid IP, no routes are touched.
            if (!System.Net.IPAddress.TryParse(System.Convert.ToString(MainWindow.LocalSelectIP), out gatewayIP))
                return;
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("cmd.exe");
            info.UseShellExecute = false;
            p.StartInfo = info;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.StandardInput.WriteLine("route add 10.0.0.0 mask 255.0.0.0 " + gatewayIP.ToString());
            p.StandardInput.WriteLine("route add 172.16.0.0 mask 255.240.0.0 " + gatewayIP.ToString());
            p.StandardInput.WriteLine("route add 192.168.0.0 mask 255.255.0.0 " + gatewayIP.ToString());
            p.StandardInput.WriteLine("exit");
            // Output is read to the end before WaitForExit so a full output pipe cannot stall the
            // shell while this thread waits.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            System.Console.WriteLine(output);
        }
        /// <summary>
        /// Same steps as RouteInit but with "route change", which alters routes that already exist
        /// instead of adding them.
        /// </summary>
        public void RouteChange()
        {
            System.Net.IPAddress gatewayIP;
            if (!System.Net.IPAddress.TryParse(System.Convert.ToString(MainWindow.LocalSelectIP), out gatewayIP))
                return;
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("cmd.exe");
            info.UseShellExecute = false;
            p.StartInfo = info;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.StandardInput.WriteLine("route change 10.0.0.0 mask 255.0.0.0 " + gatewayIP.ToString());
            p.StandardInput.WriteLine("route change 172.16.0.0 mask 255.240.0.0 " + gatewayIP.ToString());
            p.StandardInput.WriteLine("route change 192.168.0.0 mask 255.255.0.0 " + gatewayIP.ToString());
            p.StandardInput.WriteLine("exit");
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            System.Console.WriteLine(output);
        }
    }
    // 設備信息
    public class DeviceInfomation
    {
        public int Index;
        public string DeviceName;
        public string PID;
    }
    // 設備管理
    public class DeviceManange
    {
        List<DeviceInfomation> gDeviceInfomation;
        string[] DeviceNameArray = { "EA005" };
        string[] DevicePIDArray = { "YOUR_PRODUCT_ID" };
        /// <summary>
        /// Pairs each name with the PID at the same position and stores that position as Index;
        /// DevicePIDArray must be at least as long as DeviceNameArray or the lookup throws.
        /// </summary>
        public DeviceManange()
        {
            gDeviceInfomation = new List<DeviceInfomation>();
            int index=0;
            foreach (string item in DeviceNameArray)
            {
                DeviceInfomation pDevice = new DeviceInfomation();
                pDevice.DeviceName = item;
                pDevice.PID = DevicePIDArray[index];
                pDevice.Index = index++;
                gDeviceInfomation.Add(pDevice);
            }
        }
    }
}
