/*
 * Schedule triggers: Distance, Usage, then five counters numbered 2 through 6.
 */
namespace Selnoto.Classes
{
    public enum ScheduleTrigger
    {
        Distance = 0,
        Usage = 1,
        Counter1 = 2,
        Counter2 = 3,
        Counter3 = 4,
        Counter4 = 5,
        Counter5 = 6
    }
}
