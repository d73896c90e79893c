using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace StandInDevice;

/// <summary>
/// What the device keeps in its folder: state.json, card.db (its card database), sd/ (its SD
/// card), firmware/ (the parts it was sent).
/// </summary>
class DeviceState
{
    // The program's EnumDeviceType, in order: a type's value is its index.
    static readonly string[] TypeNames = ["DeviceVer", "EA005", "ER009W", "ED004B_C", "CB002A_B", "EA005A", "EA005B", "EA005AR", "EA005BR", "EA005AGR", "EA005BGR"];

    [JsonIgnore] public string Folder { get; private set; }
    [JsonIgnore] public string SdFolder => Path.Combine(Folder, "sd");
    [JsonIgnore] public string FirmwareFolder => Path.Combine(Folder, "firmware");
    [JsonIgnore] public CardDatabase Cards { get; private set; }
    [JsonIgnore] public string TypeName => TypeNames[Type];

    public byte Type { get; set; } = 1;
    public string Uuid { get; set; } = Guid.NewGuid().ToString("N")[..16];
    public string FwVersion { get; set; } = "V1.0.0";
    public string Mac { get; set; } = "02:" + string.Join(":", Guid.NewGuid().ToByteArray()[..5].Select(b => b.ToString("X2")));
    public bool Led { get; set; }
    /// <summary>Bit k: item k can be changed from the program.</summary>
    public ushort EnabledItems { get; set; } = 0x017F;
    public Dictionary<string, string> Items { get; set; } = new()
    {
        ["DeviceName"] = "Door 1", ["Volume"] = "5", ["RingTime"] = "30", ["TalkTime"] = "120", ["UnlockTime"] = "5",
        ["Brightness"] = "7", ["Language"] = "en", ["SerialNo"] = "SN0001", ["RoomNo"] = "101", ["HardwareVer"] = "H1"
    };
    public Dictionary<string, string> Net { get; set; } = new();

    public static DeviceState Load(string folder)
    {
        string file = Path.Combine(folder, "state.json");
        DeviceState state = File.Exists(file) ? JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(file)) : new DeviceState();
        state.Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(state.FirmwareFolder);
        if (!Directory.Exists(state.SdFolder))
        {
            Directory.CreateDirectory(Path.Combine(state.SdFolder, "DCIM"));
            File.WriteAllText(Path.Combine(state.SdFolder, "DCIM", "readme.txt"), "SD card of the stand-in device\n");
        }
        state.Cards = new CardDatabase(Path.Combine(state.Folder, "card.db"));
        state.Save();
        return state;
    }

    public void Save()
    {
        File.WriteAllText(Path.Combine(Folder, "state.json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The skill bytes: items 0-7, then items 8-15.</summary>
    public byte[] ItemEnableBits()
    {
        return [(byte)EnabledItems, (byte)(EnabledItems >> 8)];
    }

    /// <summary>The network settings; until the program sets them, the address it reaches the device at.</summary>
    public Dictionary<string, string> NetInfo(IPAddress me)
    {
        if (Net.Count == 0)
        {
            byte[] a = me.GetAddressBytes();
            string gateway = $"{a[0]}.{a[1]}.{a[2]}.1";
            Net = new() { ["IP"] = me.ToString(), ["Netmask"] = "255.255.255.0", ["Gateway"] = gateway, ["DHCP"] = "false" };
            Save();
        }
        Dictionary<string, string> info = new(Net);
        info.TryAdd("DNS", Net["Gateway"]);
        return info;
    }
}

/// <summary>The card database: SQLite, table T_CARD(room TEXT, card INTEGER).</summary>
class CardDatabase(string path)
{
    readonly string DbFile = Create(path);

    static string Create(string path)
    {
        using SqliteConnection db = Open(path);
        Execute(db, "CREATE TABLE IF NOT EXISTS T_CARD(room TEXT, card INTEGER)");
        return path;
    }

    // Not pooled, so that the file is free to be read or replaced between orders.
    static SqliteConnection Open(string path)
    {
        SqliteConnection db = new($"Data Source={path};Pooling=False");
        db.Open();
        return db;
    }

    static int Execute(SqliteConnection db, string sql, params (string Name, object Value)[] values)
    {
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values)
            command.Parameters.AddWithValue(name, value);
        return command.ExecuteNonQuery();
    }

    public byte[] Bytes()
    {
        return File.ReadAllBytes(DbFile);
    }

    /// <summary>Adds the card unless its number is there already.</summary>
    public bool Add(uint room, uint card)
    {
        using SqliteConnection db = Open(DbFile);
        using SqliteCommand count = db.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM T_CARD WHERE card = $card";
        count.Parameters.AddWithValue("$card", card);
        if ((long)count.ExecuteScalar() > 0)
            return false;
        Execute(db, "INSERT INTO T_CARD (room, card) VALUES ($room, $card)", ("$room", room.ToString()), ("$card", card));
        return true;
    }

    public bool Delete(uint card)
    {
        using SqliteConnection db = Open(DbFile);
        return Execute(db, "DELETE FROM T_CARD WHERE card = $card", ("$card", card)) > 0;
    }

    /// <summary>Makes the bytes its card database, if they are one.</summary>
    public bool Replace(byte[] bytes)
    {
        string candidate = DbFile + ".new";
        File.WriteAllBytes(candidate, bytes);
        try
        {
            using SqliteConnection db = Open(candidate);
            using SqliteCommand check = db.CreateCommand();
            check.CommandText = "SELECT room, card FROM T_CARD";
            check.ExecuteReader().Dispose();
        }
        catch (SqliteException)
        {
            File.Delete(candidate);
            return false;
        }
        File.Move(candidate, DbFile, true);
        return true;
    }
}
