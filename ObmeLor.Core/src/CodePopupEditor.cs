/*
 * Popup lookup editor that adds a code column, an option to add items and a callback for creating
 * an item.
 */
namespace ObmeLor.Core;

public class CodePopupEditor : DataLookupEditor
{
    public CodePopupEditor(Type type, params string[] otherfields) : base(type, otherfields)
    {
        
    }

    public string? CodeColumn { get; set; }
    public bool CanAdd { get; set; }

    public Action<object>? OnCreateItem { get; set; }
    
    protected override BaseEditor DoClone()
    {
        // CanAdd and CodeColumn are copied onto the clone, but the OnCreateItem callback is not.
        var result = (CloneDataLookupEditor() as CodePopupEditor)!;
        result.CanAdd = CanAdd;
        result.CodeColumn = CodeColumn;
        return result;
    }

}
