using System;
using System.Net;
using System.Net.Sockets;

namespace DigitalTools
{
    /// <summary>
    /// One device connection accepted by TcpServer.
    /// </summary>
    public class MySession
    {
        public Socket TcpSocket = null;
        public bool Flag_Receive = false;

        public MySession()
        {
        }

        /// <summary>
        /// The device's address without the port, as the device list holds it.
        /// </summary>
        public string GetIp()
        {
            return ((IPEndPoint)TcpSocket.RemoteEndPoint).Address.ToString();
        }

        /// <summary>
        /// Frames the payload as FE 3C Order LenHi LenLo payload XOR 03 and writes it to the device.
        /// </summary>
        public void Send(byte Order, byte[] DataBuf, int Length)
        {
            byte[] temp = new byte[Length + 7];
            temp[0] = 0xFE;
            temp[1] = 0x3C;
            temp[2] = Order;
            temp[3] = (byte)((Length & 0xFF00) >> 8);
            temp[4] = (byte)((Length & 0xFF));
            Array.Copy(DataBuf, 0, temp, 5, Length);
            for (int i = 0; i < Length + 5; i++)
                temp[Length + 5] ^= temp[i];
            temp[Length + 6] = 0x03;
            TcpSocket.Send(temp);
        }

        public void Close()
        {
            TcpSocket.Close();
        }
    }
}
