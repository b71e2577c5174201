namespace ObmeLor.DigitalMatter;

/// <summary>
/// A record field; a type the server does not decode stays a plain DMField, which is never valid.
/// A known field is valid when its data held all that it reads.
/// </summary>
public class DMField
{
    public byte Type { get; internal set; }

    protected byte[] Data = [];

    private bool Valid;

    public bool IsValid() => Valid;

    public void Decode(byte[] data)
    {
        Data = data;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            Valid = DecodeData(reader);
        }
        catch (EndOfStreamException)
        {
            Valid = false;
        }
    }

    /// <summary>
    /// Returns whether the field was decoded.
    /// </summary>
    protected virtual bool DecodeData(BinaryReader reader) => false;

    public override string ToString() => BitConverter.ToString(Data);
}
