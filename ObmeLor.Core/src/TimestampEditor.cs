/*
 * Timestamp editor that is 100 wide and centred; the clone is a fresh default instance.
 */
namespace ObmeLor.Core;

public class TimestampEditor : BaseEditor
{
    public TimestampEditor()
    {
        Width = 100;
        Alignment = Alignment.MiddleCenter;
    }

    protected override BaseEditor DoClone() => new TimestampEditor();
}
