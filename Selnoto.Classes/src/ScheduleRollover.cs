/*
 * Two rollover bases; Rollover aliases FromActualDate, OriginalDate aliases FromDueDate.
 */
namespace Selnoto.Classes
{
    public enum ScheduleRollover
    {
        FromDueDate = 0,
        FromActualDate = 1,
        Rollover = FromActualDate, OriginalDate = FromDueDate
    }
}
