/*
 * Schedule period units running from Minute (0) up to Year (5).
 */
namespace Selnoto.Classes
{
    public enum SchedulePeriod
    {
        Minute = 0,
        Hour = 1,
        Day = 2,
        Week = 3,
        Month = 4,
        Year = 5
    }
}
