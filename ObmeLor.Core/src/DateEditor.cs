/*
 * Date editor shown by default as a centred column 70 wide and formatted day/month/year. Its clone
 * keeps the TodayVisible flag.
 */
namespace ObmeLor.Core;

public class DateEditor : BaseEditor
{
    public DateEditor() : base()
    {
        Visible = Visible.Default;
        Width = 70;
        Alignment = Alignment.MiddleCenter;
        Format = "dd/MM/yyyy";
        TodayVisible = false;
    }
    
    public bool TodayVisible { get; set; }

    protected override BaseEditor DoClone()
    {
        return new DateEditor(){ TodayVisible = TodayVisible };
    }
}
