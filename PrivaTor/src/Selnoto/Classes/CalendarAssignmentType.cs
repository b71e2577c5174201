/*
 * Enumerates calendar assignment sources and background types; Auto aliases Automatic, and both
 * have value 0.
 */
namespace Selnoto.Classes
{
    public enum CalendarAssignmentType
    {
        Automatic,
        Booked,
        Actual
    }

    public enum CalendarBackgroundType
    {
        Automatic,
        Auto = Automatic,
        Roster,
        TimeSheet
    }
}
