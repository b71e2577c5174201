/*
 * Event arguments carrying only the date of a confirmed timesheet.
 */
namespace PrivaTor;

public class TimeSheetConfirmedArgs: EventArgs
{
    public DateTime Date { get; set; }
}
