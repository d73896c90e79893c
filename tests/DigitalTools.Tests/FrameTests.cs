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

        [Fact]
        public void CheckDataIntegrityRefusesBrokenFrames()
        {
            // ToolsSetNetInfoFeedback with the one byte 0: FE^3C^40^00^01^00 = 83
            byte[] Good = { 0xFE, 0x3C, 64, 0, 1, 0, 0x83, 0x03 };
            Assert.Equal(0, gCommucation.CheckDataIntegrity(Good));

            byte[] WrongHead = (byte[])Good.Clone();
            WrongHead[0] = 0xFF;
            byte[] WrongSecondHead = (byte[])Good.Clone();
            WrongSecondHead[1] = 0x3D;
            byte[] WrongEnd = (byte[])Good.Clone();
            WrongEnd[7] = 0x04;
            byte[] WrongSum = (byte[])Good.Clone();
            WrongSum[6] ^= 0x01;
            byte[] CutShort = Good.Take(Good.Length - 1).ToArray();
            byte[] LengthPastEnd = (byte[])Good.Clone();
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
