/*
 * An editor that carries a target Type, which DoClone passes to the new instance.
 */
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class DynamicGridColumnsEditorAttribute : BaseEditor
{
    public Type? Type { get; set; }
    
    protected override BaseEditor DoClone()
    {
        return new DynamicGridColumnsEditorAttribute
        {
            Type = Type
        };
    }
}
