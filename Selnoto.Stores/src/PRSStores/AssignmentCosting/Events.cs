/*
 * Argument objects for the assignment costing steps. The first carries the input assignments and
 * timesheets, the middle two carry the day's timesheet with its block list, and the last adds the
 * overtime intervals and assignments.
 */
using Selnoto.Classes;

namespace PRSStores.AssignmentCosting;

public class BeforeProcessArgs
{
    public BeforeProcessArgs(Assignment[] assignments, TimeSheet[] timesheets)
    {
        Assignments = assignments;
        TimeSheets = timesheets;
    }
    
    public Assignment[] Assignments { get; }
    public TimeSheet[] TimeSheets { get; }
}

public class AdjustTimeBlocksArgs
{
    public AdjustTimeBlocksArgs(DayTimeSheet timeSheet, List<Block> blocks)
    {
        TimeSheet = timeSheet;
        
        Blocks = blocks;
    }
    
    public DayTimeSheet TimeSheet { get; }
    /// <summary>
    /// Has a setter, so a handler can replace the block list outright.
    /// </summary>
    public List<Block> Blocks { get; set; }
}

public class ProcessTimeBlocksArgs
{
    public ProcessTimeBlocksArgs(DayTimeSheet timeSheet, List<Block> blocks)
    {
        TimeSheet = timeSheet;
        
        Blocks = blocks;
    }
    
    public DayTimeSheet TimeSheet { get; }
    public List<Block> Blocks { get; set; }
}


public class AfterOvertimeArgs
{
    public AfterOvertimeArgs(DayTimeSheet timeSheet, List<Block> blocks, OvertimeInterval[] overtime, Assignment[] assignments)
    {
        TimeSheet = timeSheet;
        Blocks = blocks;
        Overtime = overtime;
        Assignments = assignments;
    }
    
    public DayTimeSheet TimeSheet { get; }
    /// <summary>
    /// Unlike the two earlier argument types, this block list cannot be replaced, though as a List
    /// its contents can still be changed.
    /// </summary>
    public List<Block> Blocks { get; }
    public OvertimeInterval[] Overtime { get; }
    public Assignment[] Assignments { get; }
}
