/*
 * Editor for boolean values, shown by default as a centred column 50 wide, with nothing of its own
 * to clone.
 */
namespace ObmeLor.Core;

public class CheckBoxEditor : BaseEditor
{
    public CheckBoxEditor() : base()
    {
        Visible = Visible.Default;
        Width = 50;
        Alignment = Alignment.MiddleCenter;
    }

    protected override BaseEditor DoClone()
    {
        return new CheckBoxEditor();
    }
}
