namespace ObmeLor.DigitalMatter;

/// <summary>
/// A Guppy tag: its address, then its battery in millivolts.
/// </summary>
public class DMGuppyBluetoothTag : DMBluetoothTag
{
    public double BatteryVoltage { get; private set; }

    protected override void Decode(BinaryReader reader)
    {
        base.Decode(reader);
        BatteryVoltage = reader.ReadUInt16() / 1000.0;
    }
}
