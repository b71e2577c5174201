namespace ObmeLor.DigitalMatter;

public class DMBluetoothTagListItem
{
    /// <summary>
    /// Pairs the tag with the byte recorded as LogReason.
    /// </summary>
    public byte LogReason { get; set; }

    public DMBluetoothTag Tag { get; set; }
}
