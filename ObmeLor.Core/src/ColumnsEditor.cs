/*
 * Editor holding an optional Type, which is the only setting its clone copies.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class ColumnsEditor : BaseEditor
{
    public Type? Type { get; set; }

    protected override BaseEditor DoClone()
    {
        return new ColumnsEditor() { Type = Type };
    }
}
