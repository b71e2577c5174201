/*
 * Abstract editor for code values that can carry editor buttons. It starts as an optional, centred
 * column 120 wide with no valid characters set.
 */
namespace ObmeLor.Core;

public abstract class BaseCodeEditor : BaseEditor, IButtonEditor
{
    public BaseCodeEditor() : base()
    {
        Visible = Visible.Optional;
        Width = 120;
        Alignment = Alignment.MiddleCenter;
        ValidChars = "";
    }

    /// <summary>
    /// The valid characters for this editor
    /// </summary>
    public string ValidChars { get; set; }

    public EditorButton[] Buttons { get; set; } = null!;
}
