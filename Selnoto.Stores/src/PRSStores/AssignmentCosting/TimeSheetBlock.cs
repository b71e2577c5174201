/*
 * Holds one span of a day, with a paid flag and Duration computed as Finish minus Start.
 */
using System;

namespace PRSStores.AssignmentCosting;

public class TimeSheetBlock
{
    public TimeSpan Start { get; set; }
    public TimeSpan Finish { get; set; }
    public TimeSpan Duration => Finish - Start;

    public required bool IsPaid { get; set; }
}
