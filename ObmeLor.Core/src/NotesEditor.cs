namespace ObmeLor.Core;

public class NotesEditor : BaseEditor
{
    public bool AlwaysEnabled { get; set; }

    /// <summary>
    /// Notes are joined with a line of equals signs.
    /// </summary>
    public static string FormatNotes(string[] notes) => string.Join("\n===================================\n",notes);

    protected override BaseEditor DoClone()
    {
        return new NotesEditor(){AlwaysEnabled = AlwaysEnabled};
    }
}
