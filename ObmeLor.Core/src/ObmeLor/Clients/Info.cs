/*
 * Describes a database to clients. The info request asks for it, and the response wraps one
 * DatabaseInfo holding the color scheme, PNG logo, version, HTTPS flag, REST and RPC ports and ID.
 * DatabaseInfo writes and reads its fields in one fixed order. Both sides check the settings
 * version on their writer or reader to decide whether the two ports are on the wire, so that
 * version has to agree at both ends.
 */
using System.Text.Json.Serialization;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class InfoRequest : Request, ISerializeBinary
{
    public override RequestMethod GetMethod() => RequestMethod.Info;
}

public class DatabaseInfo : ISerializeBinary
{
    /// <summary>
    /// Database Color Scheme
    /// </summary>
    public string ColorScheme { get; set; }

    /// <summary>
    /// Database Logo as a PNG File
    /// </summary>
    public byte[] Logo { get; set; }

    /// <summary>
    /// Database Version 
    /// </summary>
    public string Version { get; set; }
    
    public bool IsHTTPS { get; set; }
    public int RestPort { get; set; }
    public int RPCPort { get; set; }
    public Guid DatabaseID { get; set; }

    [System.Text.Json.Serialization.JsonConstructor]
    public DatabaseInfo()
    {
        Version = "";
    }

    public DatabaseInfo(string colorScheme, byte[] 
        logo, string version, bool isHTTPS,
        int restPort, int rpcPort, Guid databaseID)
    {
        ColorScheme = colorScheme;
        Logo = logo;
        Version = version;
        IsHTTPS = isHTTPS;
        RestPort = restPort;
        RPCPort = rpcPort;
        DatabaseID = databaseID;
    }
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(ColorScheme ?? string.Empty);
        // A missing logo is written as length 0 with no bytes, so the reader reads zero bytes and
        // gets an empty array rather than null.
        if (Logo == null)
            writer.Write(0);
        else
        {
            writer.Write(Logo.Length);
            writer.Write(Logo);
        }

        writer.Write(Version);
        writer.Write(IsHTTPS);
        // Ordinal string comparison, so the ports are written for a version such as "1.2" but not
        // for "1.1" or "1.0".
        if (string.CompareOrdinal(writer.Settings.Version, "1.1") > 0)
        {
            writer.Write(RestPort);
            writer.Write(RPCPort);
        }
        writer.Write(DatabaseID);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        ColorScheme = reader.ReadString();
        var length = reader.ReadInt32();
        Logo = reader.ReadBytes(length);
        Version = reader.ReadString();
        IsHTTPS = reader.ReadBoolean();
        // Uses the same version test as SerializeBinary. A failed read is logged as a warning
        // instead of thrown, and leaves the ports at their prior values, or sets only RestPort.
        if (string.CompareOrdinal(reader.Settings.Version, "1.1") > 0)
        {
            try {
                RestPort = reader.ReadInt32();
                RPCPort = reader.ReadInt32();
            }
            catch {
                Logger.Send(LogType.Warning, "", "Unable to read RestPort and RPCPort Values");
            }
        }
        DatabaseID = SerializationUtils.ReadGuid(reader);
    }
}

public class InfoResponse : Response, ISerializeBinary
{
    public DatabaseInfo Info { get; set; }
    
    [System.Text.Json.Serialization.JsonConstructor]
    public InfoResponse()
    {
        // Creates an empty DatabaseInfo so DeserializeBinary has an object to fill; the other
        // constructor keeps the caller's instance as given.
        Info = new DatabaseInfo();
    }

    public InfoResponse(DatabaseInfo info)
    {
        Info = info;
    }
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        Info.SerializeBinary(writer);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        Info.DeserializeBinary(reader);
    }
}
