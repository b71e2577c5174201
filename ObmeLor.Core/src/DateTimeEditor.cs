/*
 * Date-and-time editor shown by default as a centred column 100 wide, with a format of day, month,
 * year and time.
 */
namespace ObmeLor.Core;

public class DateTimeEditor : BaseEditor
{
    public DateTimeEditor() : base()
    {
        Visible = Visible.Default;
        Width = 100;
        Alignment = Alignment.MiddleCenter;
        Format = "dd MMM yy HH:mm";
    }

    protected override BaseEditor DoClone()
    {
        return new DateTimeEditor();
    }
}
