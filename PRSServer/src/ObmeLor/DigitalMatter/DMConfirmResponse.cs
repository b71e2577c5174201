namespace ObmeLor.DigitalMatter;

/// <summary>
/// Answers a Confirm with one status byte; 1 tells the device its data was taken.
/// </summary>
public class DMConfirmResponse : DMMessage
{
    public byte Status { get; set; }

    public DMConfirmResponse() : base(DMFactory.ConfirmResponse)
    {
    }

    protected override void EncodePayload(BinaryWriter writer)
    {
        writer.Write(Status);
    }
}
