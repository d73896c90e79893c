using System.Net;
using System.Net.Sockets;
using DigitalTools;
using Xunit;

namespace DigitalTools.Tests
{
    public class PortHelperTests
    {
        [Fact]
        public void PortInUseWhileAUdpSocketHoldsThePort()
        {
            UdpClient Holder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int Port = ((IPEndPoint)Holder.Client.LocalEndPoint).Port;

            Assert.True(PortHelper.PortInUse(Port));
            Holder.Close();
            Assert.False(PortHelper.PortInUse(Port));
        }
    }
}
