/*
 * Duration editor shown as a centred column 70 wide, with nothing extra to clone.
 */
namespace ObmeLor.Core;

public class DurationEditor : BaseEditor
{
    public DurationEditor()
    {
        Alignment = Alignment.MiddleCenter;
        Width = 70;
    }

    protected override BaseEditor DoClone()
    {
        return new DurationEditor();
    }
}
