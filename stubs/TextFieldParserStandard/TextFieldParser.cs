// Stand-in for the TextFieldParserStandard package: the framework's
// Microsoft.VisualBasic.FileIO.TextFieldParser under the names the program calls.
namespace TextFieldParserStandard;

/// <summary>
/// How the fields of a line are separated.
/// </summary>
public enum FieldType
{
    Delimited,
    FixedWidth
}

/// <summary>
/// Reads structured text a line at a time, with quoted fields handled.
/// </summary>
public class TextFieldParser : Microsoft.VisualBasic.FileIO.TextFieldParser
{
    public TextFieldParser(Stream stream) : base(stream)
    {
    }

    public new FieldType TextFieldType
    {
        get => (FieldType)base.TextFieldType;
        set => base.TextFieldType = (Microsoft.VisualBasic.FileIO.FieldType)value;
    }
}
