/*
 * Motion outcomes numbered 0 to 3, with Pending as the default zero value.
 */
namespace Selnoto.Classes
{
    public enum MeetingMotionOutcome
    {
        Pending = 0,
        Carried = 1,
        Lost = 2,
        Deferred = 3,
    }
}
