/*
 * List editor with a button label, a list size and a direct-edit option. The list width and height
 * start at zero, and all four settings are copied when it is cloned.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class ListEditor : BaseEditor
{
    public string Label { get; set; }
    public int ListWidth { get; set; }
    public int ListHeight { get; set; }
    public bool DirectEdit { get; set; }

    public ListEditor()  
    {
        Label = "Edit";   
        Alignment = Alignment.NotSet;
    }

    protected override BaseEditor DoClone()
    {
        return new ListEditor() { Label = Label, ListWidth = ListWidth, ListHeight = ListHeight, DirectEdit = DirectEdit };
    }
}
