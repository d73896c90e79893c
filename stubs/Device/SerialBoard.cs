using System.IO.Ports;
using System.Net;
using System.Text.RegularExpressions;

namespace StandInDevice;

/// <summary>
/// A board on Estar's serial console: prints its boot log, waits for
/// "setenv serverip ...;setenv ipaddr ...;estar;", reads the image by TFTP from serverip:69 and
/// prints its progress as percentages redrawn with backspaces.
/// </summary>
static class SerialBoard
{
    public static void Run(string portName, string image, string folder)
    {
        using SerialPort port = new(portName, 115200, Parity.None, 8, StopBits.One);
        port.NewLine = "\n";
        port.Open();
        Console.WriteLine($"board on {portName}, 115200 8N1: booting");
        foreach (string line in new[] { "", "U-Boot 2015.01 (stand-in board)", "DRAM:  64 MiB", "IPL_CUST loaded", "Hit any key to stop autoboot:  3" })
        {
            port.Write(line + "\r\n");
            Thread.Sleep(100);
        }
        Match command;
        do
        {
            string line = port.ReadLine();
            command = Regex.Match(line, @"setenv serverip ([0-9.]+);.*estar;");
        } while (!command.Success);
        string serverIp = command.Groups[1].Value;
        Console.WriteLine($"estar: reading {image} from {serverIp}:69");
        port.Write($"Using ethernet, TFTP from server {serverIp}; our file name is '{image}'\r\n");
        byte[] data;
        try
        {
            data = Tftp.Read(IPAddress.Parse(serverIp), 69, image);
        }
        catch (IOException e)
        {
            port.Write($"TFTP error: {e.Message}\r\n");
            Console.WriteLine($"estar failed: {e.Message}");
            return;
        }
        port.Write($"Bytes transferred = {data.Length}\r\n");
        port.Write("Writing:   0%");
        for (int percent = 10; percent <= 100; percent += 10)
        {
            Thread.Sleep(300);
            port.Write($"\b\b\b\b{percent,3}%");
        }
        File.WriteAllBytes(Path.Combine(folder, image), data);
        port.Write("\r\nestar upgrade done\r\n");
        Console.WriteLine($"estar: {data.Length} bytes written to {Path.Combine(folder, image)}");
    }
}
