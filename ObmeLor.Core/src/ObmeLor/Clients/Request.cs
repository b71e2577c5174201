using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// A call to the server: the caller's credentials and the method that handles it. In the binary
/// form the credentials come first, then the fields each subclass adds.
/// </summary>
public abstract class Request
{
    /// <summary>
    /// Run on every request just before it is sent, after its credentials are filled in.
    /// </summary>
    public static Action<Request>? BeforeRequest { get; set; }

    public Credentials Credentials { get; set; } = new();

    public abstract RequestMethod GetMethod();

    public virtual void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Credentials.UserID ?? "");
        writer.Write(Credentials.Password ?? "");
        writer.Write((int)Credentials.Platform);
        writer.Write(Credentials.Version ?? "");
        writer.Write(Credentials.Session);
    }

    public virtual void DeserializeBinary(CoreBinaryReader reader)
    {
        Credentials = new Credentials
        {
            UserID = reader.ReadString(),
            Password = reader.ReadString(),
            Platform = (Platform)reader.ReadInt32(),
            Version = reader.ReadString(),
            Session = reader.ReadGuid()
        };
    }
}

/// <summary>
/// The server's answer: a status, and messages that explain a failure.
/// </summary>
public abstract class Response
{
    public StatusCode Status { get; set; }

    public List<string> Messages { get; set; } = new();

    public virtual void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write((int)Status);
        writer.Write(Messages.Count);
        foreach (var message in Messages)
            writer.Write(message ?? "");
    }

    public virtual void DeserializeBinary(CoreBinaryReader reader)
    {
        Status = (StatusCode)reader.ReadInt32();
        Messages = new List<string>();
        for (var count = reader.ReadInt32(); count > 0; count--)
            Messages.Add(reader.ReadString());
    }
}
