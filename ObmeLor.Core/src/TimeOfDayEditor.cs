/*
 * Time-of-day editor that is shown by default, 70 wide and centred; each clone starts from these
 * defaults.
 */
namespace ObmeLor.Core;

public class TimeOfDayEditor : BaseEditor
{
    public TimeOfDayEditor()
    {
        Visible = Visible.Default;
        Width   = 70;
        Alignment = Alignment.MiddleCenter;
    }

    protected override BaseEditor DoClone() => new TimeOfDayEditor();
}
