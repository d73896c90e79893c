using System.Text;
using System.Text.Json;

namespace StandInDevice;

/// <summary>FE 3C order lenHi lenLo payload xor 03, the xor over every byte before it.</summary>
static class Frames
{
    public static byte[] Build(byte order, byte[] payload)
    {
        byte[] frame = new byte[payload.Length + 7];
        frame[0] = 0xFE;
        frame[1] = 0x3C;
        frame[2] = order;
        frame[3] = (byte)(payload.Length >> 8);
        frame[4] = (byte)payload.Length;
        payload.CopyTo(frame, 5);
        for (int i = 0; i < payload.Length + 5; i++)
            frame[payload.Length + 5] ^= frame[i];
        frame[payload.Length + 6] = 0x03;
        return frame;
    }

    /// <summary>The payload of a whole, valid frame; null for anything else.</summary>
    public static byte[] Payload(byte[] frame)
    {
        if (frame.Length < 7 || frame[0] != 0xFE || frame[1] != 0x3C)
            return null;
        int length = (frame[3] << 8) | frame[4];
        if (frame.Length < length + 7 || frame[length + 6] != 0x03)
            return null;
        byte sum = 0;
        for (int i = 0; i < length + 5; i++)
            sum ^= frame[i];
        return sum == frame[length + 5] ? frame[5..(5 + length)] : null;
    }

    /// <summary>Takes the first valid frame off the buffer once it is whole, dropping bytes that start none.</summary>
    public static byte[] Take(List<byte> buffer)
    {
        while (buffer.Count >= 5)
        {
            if (buffer[0] != 0xFE || buffer[1] != 0x3C)
            {
                buffer.RemoveAt(0);
                continue;
            }
            int size = ((buffer[3] << 8) | buffer[4]) + 7;
            if (buffer.Count < size)
                return null;
            byte[] frame = buffer.GetRange(0, size).ToArray();
            if (Payload(frame) == null)
            {
                buffer.RemoveAt(0);
                continue;
            }
            buffer.RemoveRange(0, size);
            return frame;
        }
        return null;
    }

    /// <summary>The ASCII text from start up to its 0 byte (or the end); end is the 0 byte's index.</summary>
    public static string Text(byte[] payload, int start, out int end)
    {
        end = Array.IndexOf(payload, (byte)0, start);
        if (end < 0)
            end = payload.Length;
        return Encoding.ASCII.GetString(payload, start, end - start);
    }

    /// <summary>Each text in ASCII, followed by a 0 byte.</summary>
    public static byte[] Texts(params string[] texts)
    {
        return texts.SelectMany(t => Encoding.ASCII.GetBytes(t).Append((byte)0)).ToArray();
    }

    /// <summary>One JSON object, ASCII, followed by a 0 byte.</summary>
    public static byte[] Json(object value)
    {
        return Texts(JsonSerializer.Serialize(value));
    }
}

/// <summary>The orders of the program's EnumToolsOrder that the device takes or sends.</summary>
static class Orders
{
    public const byte BurnFirmware = 8, BurnFirmwareStart = 9, BurnFirmwareEnd = 10, ConnectDevice = 11, ToggleLed = 12;
    public const byte CustomerConfig = 33, CustomerConfigFeedback = 34, GetCustomerConfig = 35, GetCustomerConfigFeedback = 36;
    public const byte SDBrowserStart = 39, SDBrowserStop = 40, Skill = 41;
    public const byte GetCardDataBase = 53, GetCardDataBaseFeedback = 54, RegisterCard = 55, RegisterCardFeedback = 56;
    public const byte DeleteCard = 57, DeleteCardFeedback = 58, DownloadCard = 59, DownloadCardFeedback = 60;
    public const byte GetNetInfo = 61, GetNetInfoFeedback = 62, SetNetInfo = 63, SetNetInfoFeedback = 64;

    public static string Name(byte order)
    {
        return typeof(Orders).GetFields().FirstOrDefault(f => f.IsLiteral && (byte)f.GetValue(null) == order)?.Name ?? "unknown";
    }
}
