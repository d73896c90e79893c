using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DigitalTools;
using Xunit;

namespace DigitalTools.Tests
{
    public class FrameTests
    {
        static readonly Commucation gCommucation = new Commucation();

        [Fact]
        public void SessionSendsOneFrameThatCheckDataIntegrityAcceptsAndKnowsThePeersAddress()
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            using (TcpClient Device = new TcpClient())
            {
                Device.Connect(IPAddress.Loopback, ((IPEndPoint)Listener.LocalEndpoint).Port);
                MySession Session = new MySession();
                Session.TcpSocket = Listener.AcceptSocket();
                Listener.Stop();
                Assert.Equal("127.0.0.1", Session.GetIp());
                // [uboot][kernel][rootfs] PC-IP \0 [app][key]
                byte[] Payload = new byte[] { 1, 0, 1 }.Concat(Encoding.ASCII.GetBytes("127.0.0.1\0")).Concat(new byte[] { 1, 1 }).ToArray();

                Session.Send((byte)EnumToolsOrder.ToolsBurnFirmware, Payload, Payload.Length);
                Session.Close();

                byte[] Frame = new byte[Payload.Length + 7];
                NetworkStream Stream = Device.GetStream();
                int Read = 0;
                while (Read < Frame.Length)
                {
                    int n = Stream.Read(Frame, Read, Frame.Length - Read);
                    Assert.NotEqual(0, n);
                    Read += n;
                }
                Assert.Equal(0, Stream.Read(new byte[1], 0, 1));
                Assert.Equal(0, gCommucation.CheckDataIntegrity(Frame));
                Assert.Equal(8, Frame[2]);
                Assert.Equal(Payload, Frame.Skip(5).Take(Payload.Length).ToArray());
            }
        }

        static byte[] Frame(byte Order, params byte[] Payload)
        {
            byte[] Buf = new byte[Payload.Length + 7];
            Buf[0] = 0xFE;
            Buf[1] = 0x3C;
            Buf[2] = Order;
            Buf[4] = (byte)Payload.Length;
            Payload.CopyTo(Buf, 5);
            for (int i = 0; i < Payload.Length + 5; i++)
                Buf[Payload.Length + 5] ^= Buf[i];
            Buf[Payload.Length + 6] = 0x03;
            return Buf;
        }

        [Fact]
        public void CheckDataIntegrityRefusesBrokenFrames()
        {
            byte[] Good = Frame(64, 0);
            Assert.Equal(0, gCommucation.CheckDataIntegrity(Good));

            byte[] WrongHead = Frame(64, 0);
            WrongHead[0] = 0xFF;
            byte[] WrongSecondHead = Frame(64, 0);
            WrongSecondHead[1] = 0x3D;
            byte[] WrongEnd = Frame(64, 0);
            WrongEnd[7] = 0x04;
            byte[] WrongSum = Frame(64, 0);
            WrongSum[6] ^= 0x01;
            byte[] CutShort = Good.Take(Good.Length - 1).ToArray();
            byte[] LengthPastEnd = Frame(64, 0);
            LengthPastEnd[4] = 200;

            Assert.Equal(-1, gCommucation.CheckDataIntegrity(WrongHead));
            Assert.Equal(-1, gCommucation.CheckDataIntegrity(WrongSecondHead));
            Assert.Equal(-1, gCommucation.CheckDataIntegrity(WrongEnd));
            Assert.Equal(-1, gCommucation.CheckDataIntegrity(WrongSum));
            Assert.Equal(-1, gCommucation.CheckDataIntegrity(CutShort));
            Assert.Equal(-1, gCommucation.CheckDataIntegrity(LengthPastEnd));
            Assert.Equal(-1, gCommucation.CheckDataIntegrity(new byte[] { 0xFE, 0x3C, 64 }));
        }
    }
}
