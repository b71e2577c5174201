/*
 * Enumerates Gantt dependency links with fixed values 0 to 3; the shorter names alias the same
 * values.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum GanttRelationshipType
    {
        StartToFinish = 0,
        StartToStart = 1,
        FinishToStart = 2,
        FinishToFinish = 3,
        StartFinish = StartToFinish, StartStart = StartToStart, FinishStart = FinishToStart, FinishFinish = FinishToFinish
    }
}
