// Stands in for the access-control device, which is not here: it answers DigitalTools as
// shared/PROTOCOL.md says, keeping its state (settings, network settings, card database, SD card,
// firmware it was sent) in the folder named on its command line.
//
//   Device <state folder>                          a device on the network
//   Device <state folder> --serial <port> <image>  a board on Estar's serial console
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace StandInDevice;

public static class Program
{
    const string GroupIP = "224.224.255.232";
    const int ServerPort = 13667;

    static DeviceState State;
    static readonly SdCardFtp Ftp = new();
    static readonly object ConnectionLock = new();
    static TcpClient Connection;
    static string LastDiscovery;
    static DateTime LastDiscoveryTime;

    public static int Main(string[] args)
    {
        if (args.Length != 1 && !(args.Length == 4 && args[1] == "--serial"))
        {
            Console.Error.WriteLine("usage: Device <state folder> [--serial <port> <image>]");
            return 2;
        }
        State = DeviceState.Load(args[0]);
        if (args.Length == 4)
        {
            SerialBoard.Run(args[2], args[3], State.Folder);
            return 0;
        }
        Listen(13680, false);
        Listen(13666, true);
        Console.WriteLine($"{State.TypeName} {State.Uuid} waiting for discovery on UDP 13680 and 13666 (state: {State.Folder})");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Discovery: the program sends ToolsConnectDevice with its IP by multicast and by broadcast.
    static void Listen(int port, bool multicast)
    {
        UdpClient udp = new();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        if (multicast)
        {
            try
            {
                udp.JoinMulticastGroup(IPAddress.Parse(GroupIP));
            }
            catch (SocketException e)
            {
                Console.WriteLine($"cannot join {GroupIP}: {e.Message}");
            }
        }
        new Thread(() =>
        {
            while (true)
            {
                IPEndPoint from = new(IPAddress.Any, 0);
                byte[] frame = udp.Receive(ref from);
                byte[] payload = Frames.Payload(frame);
                if (payload == null || frame[2] != Orders.ConnectDevice)
                    continue;
                string pcIp = Frames.Text(payload, 0, out _);
                lock (ConnectionLock)
                {
                    // The same discovery also comes by the other route: answer it once.
                    if (pcIp == LastDiscovery && DateTime.Now - LastDiscoveryTime < TimeSpan.FromSeconds(1))
                        continue;
                    LastDiscovery = pcIp;
                    LastDiscoveryTime = DateTime.Now;
                }
                Console.WriteLine($"discovery from {from} (PC {pcIp}) on port {port}");
                Connect(pcIp);
            }
        }) { IsBackground = true }.Start();
    }

    static void Connect(string pcIp)
    {
        TcpClient client = new(AddressFamily.InterNetwork);
        try
        {
            client.Connect(IPAddress.Parse(pcIp), ServerPort);
        }
        catch (Exception e)
        {
            Console.WriteLine($"cannot connect to {pcIp}:{ServerPort}: {e.Message}");
            return;
        }
        lock (ConnectionLock)
        {
            Connection?.Close();
            Connection = client;
        }
        string myIp = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
        Console.WriteLine($"connected to {pcIp}:{ServerPort} as {myIp}");
        Send(client, Orders.ConnectDevice, Frames.Texts(myIp, State.Uuid, State.FwVersion, State.Mac).Append(State.Type).ToArray());
        byte[] items = State.ItemEnableBits();
        Send(client, Orders.Skill, [items[0], 1, 1, 1, items[1]]);
        new Thread(() => Receive(client)) { IsBackground = true }.Start();
    }

    /// <summary>One frame at a time, each written 100 ms after the one before it or the order it answers,
    /// as a dialog starts taking replies only once it is shown.</summary>
    static void Send(TcpClient client, byte order, byte[] payload)
    {
        lock (client)
        {
            Thread.Sleep(100);
            client.GetStream().Write(Frames.Build(order, payload));
        }
    }

    static void Receive(TcpClient client)
    {
        List<byte> buffer = new();
        byte[] chunk = new byte[65536];
        try
        {
            NetworkStream stream = client.GetStream();
            int n;
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.AddRange(chunk.Take(n));
                byte[] frame;
                while ((frame = Frames.Take(buffer)) != null)
                {
                    try
                    {
                        Handle(client, frame[2], Frames.Payload(frame));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"order {frame[2]} failed: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        Console.WriteLine("connection closed; waiting for the next discovery");
    }

    static void Handle(TcpClient client, byte order, byte[] payload)
    {
        IPAddress pc = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
        IPAddress me = ((IPEndPoint)client.Client.LocalEndPoint).Address;
        Console.WriteLine($"order {order} ({Orders.Name(order)}), {payload.Length} bytes");
        switch (order)
        {
            case Orders.BurnFirmware:
                BurnFirmware(client, payload, me.ToString());
                break;
            case Orders.ToggleLed:
                State.Led = !State.Led;
                State.Save();
                Console.WriteLine($"LED {(State.Led ? "on" : "off")}");
                break;
            case Orders.SDBrowserStart:
                Ftp.Start(me, State.SdFolder);
                break;
            case Orders.SDBrowserStop:
                Ftp.Stop();
                break;
            case Orders.GetCustomerConfig:
                Send(client, Orders.GetCustomerConfigFeedback, Frames.Json(State.Items));
                break;
            case Orders.CustomerConfig:
                foreach (var item in JsonSerializer.Deserialize<Dictionary<string, string>>(Frames.Text(payload, 0, out _)))
                    State.Items[item.Key] = item.Value;
                State.Save();
                Send(client, Orders.CustomerConfigFeedback, [0]);
                Console.WriteLine("settings stored; restarting");
                Ftp.Stop();
                client.Close();
                break;
            case Orders.GetCardDataBase:
                Send(client, Orders.GetCardDataBaseFeedback, State.Cards.Bytes());
                break;
            case Orders.RegisterCard:
                var card = JsonSerializer.Deserialize<Dictionary<string, uint>>(Frames.Text(payload, 0, out _));
                card["Result"] = State.Cards.Add(card["RoomNo"], card["CardNo"]) ? 0u : 1u;
                Console.WriteLine($"card {card["CardNo"]} room {card["RoomNo"]}: {(card["Result"] == 0 ? "added" : "already registered")}");
                Send(client, Orders.RegisterCardFeedback, Frames.Json(card));
                break;
            case Orders.DeleteCard:
                byte[] list = ReadFromPc(pc, "DelCardList") ?? [];
                List<byte> deleted = new();
                for (int i = 0; i + 4 <= list.Length; i += 4)
                {
                    uint number = BitConverter.ToUInt32(list, i);
                    if (State.Cards.Delete(number))
                        deleted.AddRange(BitConverter.GetBytes(number));
                }
                Console.WriteLine($"deleted {deleted.Count / 4} of {list.Length / 4} cards");
                Send(client, Orders.DeleteCardFeedback, deleted.ToArray());
                break;
            case Orders.DownloadCard:
                byte[] database = ReadFromPc(pc, "DownloadCard.db");
                byte status = database != null && State.Cards.Replace(database) ? (byte)0 : (byte)1;
                Console.WriteLine(status == 0 ? "card database replaced" : "DownloadCard.db is no card database");
                Send(client, Orders.DownloadCardFeedback, [status]);
                break;
            case Orders.GetNetInfo:
                Send(client, Orders.GetNetInfoFeedback, Frames.Json(State.NetInfo(me)));
                break;
            case Orders.SetNetInfo:
                var net = JsonSerializer.Deserialize<Dictionary<string, string>>(Frames.Text(payload, 0, out _));
                foreach (string key in new[] { "IP", "Netmask", "Gateway", "DNS", "DHCP" })
                    State.Net[key] = net[key];
                State.Save();
                Console.WriteLine($"network settings stored: {string.Join(", ", State.Net)}");
                // The program closes its connections as it sends this order: the reply may find none.
                Send(client, Orders.SetNetInfoFeedback, [0]);
                break;
        }
    }

    // CardManage serves DelCardList and DownloadCard.db by TFTP on port 25569.
    static byte[] ReadFromPc(IPAddress pc, string name)
    {
        try
        {
            return Tftp.Read(pc, 25569, name);
        }
        catch (IOException e)
        {
            Console.WriteLine($"cannot read {name}: {e.Message}");
            return null;
        }
    }

    // [uboot][kernel][rootfs] PC-IP \0 [app][key]: each flagged part is read by TFTP from PC-IP:69.
    static void BurnFirmware(TcpClient client, byte[] payload, string myIp)
    {
        string pcIp = Frames.Text(payload, 3, out int end);
        (string Part, byte Flag)[] parts = [("Uboot", payload[0]), ("Kernel", payload[1]), ("rootfs", payload[2]), ("APP", payload[end + 1]), ("Key", payload[end + 2])];
        Dictionary<string, byte[]> files = new();
        byte status = 0;
        foreach (var (part, flag) in parts.Where(p => p.Flag == 1))
        {
            string name = $"{State.TypeName}_{part}.bin";
            try
            {
                files[name] = Tftp.Read(IPAddress.Parse(pcIp), 69, name);
                Console.WriteLine($"read {name} ({files[name].Length} bytes) from {pcIp}");
            }
            catch (IOException e)
            {
                Console.WriteLine($"cannot read {name}: {e.Message}");
                status = 1;
            }
        }
        string total = files.Values.Sum(f => (long)f.Length).ToString();
        Send(client, Orders.BurnFirmwareStart, Frames.Texts(total, myIp));
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(State.FirmwareFolder, file.Key), file.Value);
        Send(client, Orders.BurnFirmwareEnd, Frames.Texts(total, myIp).Append(status).ToArray());
        Console.WriteLine($"firmware burnt, status {status}");
    }
}
