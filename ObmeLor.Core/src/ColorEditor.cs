/*
 * Editor for colour values, shown by default as a centred column 70 wide, with nothing extra to
 * clone.
 */
namespace ObmeLor.Core;

public class ColorEditor : BaseEditor
{
    public ColorEditor() : base()
    {
        Visible = Visible.Default;
        Width = 70;
        Alignment = Alignment.MiddleCenter;
    }
    protected override BaseEditor DoClone()
    {
        return new ColorEditor();
    }
}
