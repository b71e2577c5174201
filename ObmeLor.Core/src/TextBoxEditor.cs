/*
 * Plain text editor with optional buttons and an ImmediateUpdates flag that defaults to true. The
 * clone shares the same button array.
 */
namespace ObmeLor.Core;

public class TextBoxEditor : BaseEditor, IButtonEditor
{
    public bool ImmediateUpdates { get; set; } = true;
    
    public TextBoxEditor()
    {
        Visible = Visible.Default;
    }

    public TextBoxEditor(bool immediateUpdates) : this()
    {
        ImmediateUpdates = immediateUpdates;
    }
    
    public EditorButton[]? Buttons { get; set; }

    protected override BaseEditor DoClone() => new TextBoxEditor
    {
        Buttons = Buttons,
        ImmediateUpdates = ImmediateUpdates
    };
}
