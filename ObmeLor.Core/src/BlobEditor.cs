namespace ObmeLor.Core;

public class BlobEditorClickArgs : System.ComponentModel.CancelEventArgs
{
    /// <summary>
    /// The object containing current data value associated with the editor ... for the user to modify as required.
    /// </summary>
    public byte[]? Data { get; set; }
}

public class BlobEditor : BaseEditor
{
    /// <summary>
    /// Callers can change Data or cancel through the arguments.
    /// </summary>
    public Action<object, BlobEditorClickArgs>? OnClick { get; set; }
    public string Label { get; set; }

    public BlobEditor()
    {
        Label = "Edit";
        Alignment = Alignment.NotSet;
    }

    protected override BaseEditor DoClone()
    {
        // Label is not copied, so a clone has the default "Edit".
        return new BlobEditor() { OnClick = OnClick };
    }
}
