/*
 * Filter editor holding an optional Type, which is the only setting copied when it is cloned.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class FilterEditor : BaseEditor
{
    public Type? Type { get; set; }

    protected override BaseEditor DoClone()
    {
        return new FilterEditor() { Type = Type };
    }
}
