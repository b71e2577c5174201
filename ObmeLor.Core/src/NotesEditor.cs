namespace ObmeLor.Core;

public class NotesEditor : BaseEditor
{
    public bool AlwaysEnabled { get; set; }

    /// <summary>
    /// The line of equals signs that notes are joined with.
    /// </summary>
    public const string Separator = "\n===================================\n";

    public static string FormatNotes(string[] notes) => string.Join(Separator,notes);

    protected override BaseEditor DoClone()
    {
        return new NotesEditor(){AlwaysEnabled = AlwaysEnabled};
    }
}
