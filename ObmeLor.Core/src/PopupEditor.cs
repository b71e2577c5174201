/*
 * Popup lookup editor with an option to add items. Its clone is the shared lookup-editor copy plus
 * CanAdd.
 */
namespace ObmeLor.Core;

public class PopupEditor : DataLookupEditor
{
    public PopupEditor(Type type, params string[] otherfields) : base(type, otherfields)
    {
    }

    public bool CanAdd { get; set; }
    
    protected override BaseEditor DoClone()
    {
        var result = (PopupEditor) CloneDataLookupEditor();
        result.CanAdd = CanAdd;
        return result;
    }

}
