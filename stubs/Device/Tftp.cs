using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandInDevice;

/// <summary>A TFTP client for read requests (RFC 1350): octet mode, 512-byte blocks, each acknowledged.</summary>
static class Tftp
{
    public static byte[] Read(IPAddress server, int port, string name)
    {
        using UdpClient udp = new(new IPEndPoint(IPAddress.Any, 0));
        udp.Client.ReceiveTimeout = 2000;
        byte[] request = [0, 1, .. Encoding.ASCII.GetBytes(name), 0, .. Encoding.ASCII.GetBytes("octet"), 0];
        byte[] last = request;
        IPEndPoint lastTo = new(server, port);
        IPEndPoint peer = null;
        MemoryStream data = new();
        ushort expected = 1;
        int tries = 0;
        udp.Send(request, lastTo);
        while (true)
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            byte[] packet;
            try
            {
                packet = udp.Receive(ref from);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                if (++tries > 5)
                    throw new IOException($"no answer from {server}:{port}");
                udp.Send(last, lastTo);
                continue;
            }
            catch (SocketException e)
            {
                throw new IOException(e.Message);
            }
            peer ??= from;
            if (!from.Equals(peer) || packet.Length < 4)
                continue;
            if (packet[1] == 5)
                throw new IOException($"{name}: {Encoding.ASCII.GetString(packet, 4, packet.Length - 4).TrimEnd('\0')}");
            if (packet[1] != 3)
                continue;
            last = [0, 4, packet[2], packet[3]];
            lastTo = from;
            udp.Send(last, from);
            if (((packet[2] << 8) | packet[3]) != expected)
                continue;
            data.Write(packet, 4, packet.Length - 4);
            expected++;
            tries = 0;
            if (packet.Length < 4 + 512)
                return data.ToArray();
        }
    }
}
