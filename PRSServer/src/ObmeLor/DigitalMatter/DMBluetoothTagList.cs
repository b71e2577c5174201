namespace ObmeLor.DigitalMatter;

/// <summary>
/// The tags a device saw: for each, a log reason byte and then the tag.
/// </summary>
public class DMBluetoothTagList : DMField
{
    public DMBluetoothTagListItem[] Items { get; private set; } = [];

    protected override bool DecodeData(BinaryReader reader)
    {
        var items = new List<DMBluetoothTagListItem>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
            items.Add(new DMBluetoothTagListItem { LogReason = reader.ReadByte(), Tag = DMBluetoothTag.Read(reader) });
        Items = items.ToArray();
        return true;
    }

    public override string ToString() => String.Join(", ", Items.Select(x => $"{x.Tag} ({x.LogReason})"));
}
