/*
 * Holds a time span, optionally tied to an assignment, with Start and Finish stored as TimeSpan
 * values and Duration derived from them. Blocks are built from an assignment's effective times,
 * copied, or created without an assignment as transient spans.
 */
using Selnoto.Classes;

namespace PRSStores.AssignmentCosting;

public class Block
{
    public Assignment Assignment { get; set; }
    
    public TimeSpan Start { get; set; }
    public TimeSpan Finish { get; set; }

    public TimeSpan Duration
    {
        get => Finish - Start;
        // Setting Duration moves Finish and leaves Start where it is.
        set => Finish = Start + value;
    }

    public Block Copy()
    {
        return new Block()
        {
            Assignment = Assignment,
            Start = Start,
            Finish = Finish
        };
    }

    public static Block FromAssignment(Assignment assignment)
    {
        return new Block()
        {
            Assignment = assignment,
            Start = assignment.EffectiveStartTime(),
            Finish = assignment.EffectiveFinishTime()
        };
    }
    
    public static Block Transient(TimeSpan start, TimeSpan finish)
    {
        return new Block()
        {
            Assignment = null,
            Start = start,
            Finish = finish
        };
    }
}
