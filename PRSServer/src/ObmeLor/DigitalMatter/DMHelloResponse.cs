namespace ObmeLor.DigitalMatter;

/// <summary>
/// Answers a Hello with the server's time (seconds since 2013-01-01 UTC) and no flags.
/// </summary>
public class DMHelloResponse : DMMessage
{
    public DMHelloResponse() : base(DMFactory.HelloResponse)
    {
    }

    protected override void EncodePayload(BinaryWriter writer)
    {
        writer.Write((uint)(DateTime.UtcNow - DMRecord.Epoch).TotalSeconds);
        writer.Write((uint)0);
    }
}
