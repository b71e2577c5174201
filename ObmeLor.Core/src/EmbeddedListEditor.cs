/*
 * Editor for a list of embedded items of a given BaseObject type, with label, direct-edit and
 * add-rows options and an event for creating buttons.
 */
using System;

namespace ObmeLor.Core;

public class EmbeddedListEditor : BaseEditor
{
    public Type DataType;

    public string Label { get; set; }
    public bool DirectEdit { get; set; }
    
    public bool AddRows { get; set; }
    
    public event EmbeddedListEditorCreateButtons OnCreateButtons = null!;

    public void CreateButtons(object sender)
    {
        // Raises OnCreateButtons with the given sender, and does nothing when no handler is
        // attached.
        OnCreateButtons?.Invoke(sender);
    }
    
    public EmbeddedListEditor(Type dataType)
    {
        // Any data type not derived from BaseObject is rejected with an InvalidCastException.
        if (!typeof(BaseObject).IsAssignableFrom(dataType))
            throw new InvalidCastException("DataType must be of type BaseObject");
        DataType = dataType;
        Label = "Edit";
        DirectEdit = false;
        AddRows = true;
    }

    protected override BaseEditor DoClone()
    {
        // Handlers attached to OnCreateButtons are not carried over to the clone.
        return new EmbeddedListEditor(DataType){Label = Label, DirectEdit = DirectEdit, AddRows = AddRows };
    }
}
