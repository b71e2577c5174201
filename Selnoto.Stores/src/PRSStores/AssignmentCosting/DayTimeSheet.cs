/*
 * Builds a day's view of worked time from timesheets. Each sheet's approved times are used, or its
 * raw times if it is not approved, and these are sorted and merged into continuous paid periods.
 * Those periods are then passed through the overtime intervals and split into paid and unpaid
 * blocks. PaidBlocks and PaidDuration count only the blocks marked paid.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRSStores.AssignmentCosting;

public class DayTimeSheet
{
    public IList<TimeSheetBlock> Blocks { get; private init; }

    public IEnumerable<TimeSheetBlock> PaidBlocks => Blocks.Where(x => x.IsPaid);

    public TimeSpan PaidDuration => PaidBlocks.Aggregate(TimeSpan.Zero, (a, b) => a + b.Duration);
    
    private DayTimeSheet(IList<TimeSheetBlock> blocks)
    {
        Blocks = blocks;
    }
    
    public static DayTimeSheet FromTimeSheets(IEnumerable<TimeSheet> sheets, IList<OvertimeInterval> overtime)
    {
        // Sorted approved times
        var timeblocks = sheets
            .Select(x => (x.Approved != DateTime.MinValue ? x.ApprovedStart : x.Start, 
                x.Approved != DateTime.MinValue ? x.ApprovedFinish : x.Finish, x)).ToArray();
        // Sorting by start is what lets the merge loop below look only at the last period it
        // opened.
        timeblocks.SortBy(x => x.Item1);
        
        if (timeblocks.Length == 0)
        {
            throw new Exception("No timesheets provided.");
        }

        var periods = new List<TimeSheetBlock>();
        
        // Add all timesheets as paid times
        TimeSheetBlock? current = null;
        foreach (var (start, finish, timesheet) in timeblocks)
        {
            // A sheet starting after the current period's finish opens a new period, while
            // touching or overlapping sheets join it. For example, 08:00-10:00 then 10:00-12:00
            // become 08:00-12:00, and 09:00-11:00 inside 08:00-12:00 changes nothing.
            if (current == null || start > current.Finish)
            {
                current = new TimeSheetBlock()
                {
                    Start = start,
                    Finish = finish,
                    IsPaid = true
                };
                periods.Add(current);
            } else if (finish > current.Finish)
            {
                current.Finish = finish;
            }
        }
        
        // Calculate overtime
        var newBlocks = new List<TimeSheetBlock>();
        current = null;
        TimeSheetBlock? currentUnpaidBlock = null;
        var currentTime = TimeSpan.Zero;
        // Records which merged periods the callback has already seen, so the running clock resets
        // to a period's start only on that period's first slice.
        var met = new HashSet<TimeSheetBlock>();
        OvertimeUtils.EvaluateOvertime(periods, overtime, x => x.Duration,
            (block, interval, duration) =>
            {
                // Slices with no matching interval are left out of the result.
                if (interval == null) return;

                if (met.Add(block))
                {
                    currentTime = block.Start;
                }

                // Adjacent slices of the same kind extend one block. Switching kind clears the
                // other tracker, so the next slice of that kind starts a fresh block.
                if (interval.IsPaid)
                {
                    if (current == null || currentTime > current.Finish)
                    {
                        current = new TimeSheetBlock()
                        {
                            Start = currentTime,
                            Finish = currentTime + duration,
                            IsPaid = true
                        };
                        newBlocks.Add(current);
                        currentUnpaidBlock = null;
                    }
                    else
                    {
                        current.Finish = currentTime + duration;
                    }
                }
                else
                {
                    if (currentUnpaidBlock == null || currentTime > currentUnpaidBlock.Finish)
                    {
                        currentUnpaidBlock = new TimeSheetBlock()
                        {
                            Start = currentTime,
                            Finish = currentTime + duration,
                            IsPaid = false
                        };
                        newBlocks.Add(currentUnpaidBlock);
                        current = null;
                    }
                    else
                    {
                        currentUnpaidBlock.Finish = currentTime + duration;
                    }
                }

                // Slices of one period are laid end to end from its start. For example, a 10h
                // period from 08:00 split 8h then 2h gives 08:00-16:00 and 16:00-18:00.
                currentTime += duration;
            });

        return new DayTimeSheet(newBlocks);
    }
}
