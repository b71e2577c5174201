namespace ObmeLor.DigitalMatter;

/// <summary>
/// Pairs of an analogue input number and its signed 16-bit value. Input 1 is the internal battery
/// in millivolts; input 6 is taken as the battery strength in percent.
/// </summary>
public class DMAnalogueDataField16 : DMField
{
    private Dictionary<byte, short> Values = new();

    public double InternalVoltage => Values.TryGetValue(1, out var value) ? value / 1000.0 : 0;

    public double? BatteryStrength => Values.TryGetValue(6, out var value) ? value : null;

    protected override bool DecodeData(BinaryReader reader)
    {
        while (reader.BaseStream.Position < reader.BaseStream.Length)
            Values[reader.ReadByte()] = reader.ReadInt16();
        return true;
    }

    public override string ToString() => String.Join(", ", Values.Select(x => $"{x.Key}: {x.Value}"));
}
