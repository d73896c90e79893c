// Stands in for the CodePlex.JPMikkers.TFTP library, which no package registry serves: a small
// TFTP server (RFC 1350) that serves read requests for the files under RootPath, with only the
// members that DigitalTools calls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CodePlex.JPMikkers.TFTP
{
    public class TFTPServer
    {
        const int BlockSize = 512;
        const int AckTimeout = 1000;
        const int Retries = 5;

        UdpClient Listener = null;
        int Transfers = 0;

        public string RootPath;
        public bool AllowRead;
        public IPEndPoint EndPoint;

        public bool Active
        {
            get { return Listener != null; }
        }

        /// <summary>
        /// The read transfers in progress.
        /// </summary>
        public int ActiveTransfers
        {
            get { return Transfers; }
        }

        public void Start()
        {
            Listener = new UdpClient(EndPoint);
            Thread ListenThread = new Thread(Listen);
            ListenThread.IsBackground = true;
            ListenThread.Start(Listener);
        }

        public void Stop()
        {
            UdpClient Socket = Listener;
            Listener = null;
            if (Socket != null)
                Socket.Close();
        }

        private void Listen(object State)
        {
            UdpClient Socket = (UdpClient)State;
            while (Listener == Socket)
            {
                try
                {
                    IPEndPoint Client = new IPEndPoint(IPAddress.Any, 0);
                    byte[] Request = Socket.Receive(ref Client);
                    Thread TransferThread = new Thread(() => Transfer(Client, Request));
                    TransferThread.IsBackground = true;
                    TransferThread.Start();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Answers one request from a port of its own, as RFC 1350 has it.
        /// </summary>
        private void Transfer(IPEndPoint Client, byte[] Request)
        {
            using (UdpClient Socket = new UdpClient(new IPEndPoint(EndPoint.Address, 0)))
            {
                if (Request.Length < 4 || Request[0] != 0 || (Request[1] != 1 && Request[1] != 2))
                {
                    SendError(Socket, Client, 4, "Illegal TFTP operation");
                    return;
                }
                if (Request[1] == 2 || !AllowRead)
                {
                    SendError(Socket, Client, 2, Request[1] == 2 ? "Write not allowed" : "Read not allowed");
                    return;
                }
                string FileName = Encoding.ASCII.GetString(Request, 2, Request.Length - 2).Split('\0')[0];
                char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                string Root = Path.GetFullPath(RootPath).TrimEnd(Separators) + Path.DirectorySeparatorChar;
                string FullName = Path.GetFullPath(Path.Combine(Root, FileName));
                if (!FullName.StartsWith(Root, StringComparison.OrdinalIgnoreCase) || !File.Exists(FullName))
                {
                    SendError(Socket, Client, 1, "File not found");
                    return;
                }
                Interlocked.Increment(ref Transfers);
                try
                {
                    using (FileStream Content = new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        SendFile(Socket, Client, Content);
                }
                finally
                {
                    Interlocked.Decrement(ref Transfers);
                }
            }
        }

        /// <summary>
        /// Sends 512-byte DATA blocks, each after the last is acknowledged; a block shorter than
        /// 512 bytes ends the file. A block not acknowledged in time is sent again.
        /// </summary>
        private void SendFile(UdpClient Socket, IPEndPoint Client, Stream Content)
        {
            Socket.Client.ReceiveTimeout = AckTimeout;
            ushort Block = 0;
            int Size;
            do
            {
                Block++;
                byte[] Packet = new byte[4 + BlockSize];
                Size = Content.Read(Packet, 4, BlockSize);
                while (Size < BlockSize)
                {
                    int More = Content.Read(Packet, 4 + Size, BlockSize - Size);
                    if (More == 0)
                        break;
                    Size += More;
                }
                Packet[1] = 3;
                Packet[2] = (byte)(Block >> 8);
                Packet[3] = (byte)Block;
                if (!SendAndWaitAck(Socket, Client, Packet, 4 + Size, Block))
                    return;
            } while (Size == BlockSize);
        }

        private bool SendAndWaitAck(UdpClient Socket, IPEndPoint Client, byte[] Packet, int Length, ushort Block)
        {
            for (int Try = 0; Try <= Retries; Try++)
            {
                Socket.Send(Packet, Length, Client);
                DateTime Deadline = DateTime.Now.AddMilliseconds(AckTimeout);
                while (DateTime.Now < Deadline)
                {
                    IPEndPoint From = new IPEndPoint(IPAddress.Any, 0);
                    byte[] Reply;
                    try
                    {
                        Reply = Socket.Receive(ref From);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    if (!From.Equals(Client) || Reply.Length < 4)
                        continue;
                    if (Reply[1] == 5)
                        return false;
                    if (Reply[1] == 4 && ((Reply[2] << 8) | Reply[3]) == Block)
                        return true;
                }
            }
            return false;
        }

        private static void SendError(UdpClient Socket, IPEndPoint Client, byte Code, string Message)
        {
            byte[] Text = Encoding.ASCII.GetBytes(Message);
            byte[] Packet = new byte[5 + Text.Length];
            Packet[1] = 5;
            Packet[3] = Code;
            Text.CopyTo(Packet, 4);
            Socket.Send(Packet, Packet.Length, Client);
        }
    }
}
