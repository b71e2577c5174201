/*
 * Defines a code field whose string value is stored and read unchanged; it falls back to Default
 * when null and formats null as empty.
 */
namespace ObmeLor.Core;

public class DFLayoutCodeField : DFLayoutField<DFLayoutCodeFieldProperties>
{
}

public class DFLayoutCodeFieldProperties : DFLayoutFieldProperties<string, string>
{
    private string? _default;

    [EditorSequence(-995)] [CodeEditor(Editable = Editable.Enabled)]
    public override string? Default
    {
        get => _default;
        set => Set(ref _default, value);
    }
    
    public override string FormatValue(string? value)
    {
        return value ?? string.Empty;
    }

    public override string? DeserializeValue(DFLoadStorageEntry entry)
    {
        return entry.GetValue<string>();
    }

    public override void SerializeValue(DFSaveStorageEntry entry, string? value)
    {
        entry.SetValue(value);
    }

    public override string? GetValue(string? value)
    {
        return value ?? Default;
    }
}
