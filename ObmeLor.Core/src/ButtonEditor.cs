namespace ObmeLor.Core;

public class ButtonEditorClickArgs : System.ComponentModel.CancelEventArgs
{
    /// <summary>
    /// The object containing current data value associated with the editor ... for the user to modify as required.
    /// </summary>
    public string? Data { get; set; }
}

public class ButtonEditor : BaseEditor
{
    public Action<object, ButtonEditorClickArgs>? OnClick { get; set; }

    public string Label { get; set; }

    public ButtonEditor()
    {
        // A clone gets "Edit" again, because DoClone copies only OnClick.
        Label = "Edit";
        Alignment = Alignment.NotSet;
    }

    protected override BaseEditor DoClone()
    {
        return new ButtonEditor(){ OnClick = OnClick };
    }
}
