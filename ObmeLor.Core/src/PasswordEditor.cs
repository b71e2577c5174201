namespace ObmeLor.Core;

public class PasswordEditor : BaseEditor
{
    /// <summary>
    /// The default mask character is '#'; Width is fixed at 120.
    /// </summary>
    public PasswordEditor(char passwordchar = '#') : base()
    {
        PasswordChar = passwordchar;
        Width = 120;
    }

    public char PasswordChar { get; private set; }
    
    /// <summary>
    /// Determines whether the 'Toggle View' button appears on this editor 
    /// </summary>
    public bool ViewButtonVisible { get; set; }

    protected override BaseEditor DoClone()
    {
        // Built with the default and then overwritten; this works because the setter is private to
        // this class.
        return new PasswordEditor() { PasswordChar = PasswordChar, ViewButtonVisible = ViewButtonVisible };
    }
}
