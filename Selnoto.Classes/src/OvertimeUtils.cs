/*
 * Splits a sequence of time blocks across an ordered list of overtime intervals and calls back
 * once for each piece, so the caller can apply that interval's treatment to it. Each block's
 * length comes from durationSelector. An Interval-type entry takes time up to its own length, and
 * then the cursor moves to the next entry. A RemainingTime entry takes everything that reaches it
 * and never advances. The cursor and the capacity left in the current interval carry over between
 * blocks, so block order decides which block's time lands in which interval.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes;

public static class OvertimeUtils
{
    /// <summary>
    /// Called with the block, the interval the piece falls in (null when none is left) and the
    /// piece's length; one block can produce several calls.
    /// </summary>
    public delegate void EvaluateOvertimeDelegate<TBlock>(TBlock block, OvertimeInterval interval, TimeSpan duration);

    public static void EvaluateOvertime<TBlock>(IEnumerable<TBlock> blocks, IList<OvertimeInterval> overtimeIntervals,
        Func<TBlock, TimeSpan> durationSelector, EvaluateOvertimeDelegate<TBlock> evaluateBlock)
    {
        // Position in overtimeIntervals, shared by every block; it moves forward only when an
        // Interval-type entry is used up.
        var curOvertimeIdx = 0;

        // Returns null once the index passes the end of the list, so an empty list gives null
        // straight away.
        OvertimeInterval? curInterval() => curOvertimeIdx < overtimeIntervals.Count
            ? overtimeIntervals[curOvertimeIdx]
            : null;

        // Capacity left in the current entry: the first entry's Interval, or zero for an empty
        // list; RemainingTime entries never read it.
        var curIntervalRemaining = curInterval()?.Interval ?? TimeSpan.Zero;

        foreach (var block in blocks)
        {
            var remainingDuration = durationSelector(block);
            // A zero or negative duration skips the loop, so that block produces no callback at
            // all.
            while (remainingDuration > TimeSpan.Zero)
            {
                // Different "modes":
                // * Interval (gets split into numerous blocks if required)
                // * RemainingTime

                if (curInterval() is not { } i)
                {
                    // With no intervals left, the rest of the block is reported once with a null
                    // interval, and every later block is handled the same way.
                    Logger.Send(LogType.Error, "", "Error with overtime intervals; no interval of type RemainingTime");
                    evaluateBlock(block!, null!, remainingDuration);
                    remainingDuration = TimeSpan.Zero;
                    continue;
                }

                switch (i.IntervalType)
                {
                    case OvertimeIntervalType.Interval:
                    {
                        // Example with intervals 2h, 1h (Interval) then RemainingTime: a 2.5h
                        // block gives 2h on the first and 0.5h on the second, leaving 0.5h there;
                        // a following 3h block gives 0.5h on the second and 2.5h on RemainingTime.
                        // An exact fill (>=) advances at once, and a zero-length entry yields a
                        // zero-length call.
                        if (remainingDuration >= curIntervalRemaining)
                        {
                            // we have more time than the current interval
                            // so we process the current interval, and move onto the next interval
                            evaluateBlock(block!, i, curIntervalRemaining);
                            remainingDuration -= curIntervalRemaining;
                            curOvertimeIdx++;
                            // Loads the next entry's capacity, or zero when the list is exhausted.
                            curIntervalRemaining = curInterval()?.Interval ?? TimeSpan.Zero;
                        }
                        else
                        {
                            // we have less time than the current interval
                            // so we can process this block of time with the cur interval rate
                            evaluateBlock(block!, i, remainingDuration);
                            // Part of this interval is still unused, so the next block continues
                            // in it.
                            curIntervalRemaining -= remainingDuration;
                            remainingDuration = TimeSpan.Zero;
                        }


                        break;
                    }

                    // The cursor does not move, so all later time from any block also lands here.
                    case OvertimeIntervalType.RemainingTime:
                        evaluateBlock(block!, i, remainingDuration);
                        remainingDuration = TimeSpan.Zero;
                        break;
                    default:
                        // Any other type throws, after callbacks for earlier pieces have already
                        // run.
                        throw new NotImplementedException($"Not implemented Overtime interval type {i.IntervalType}");
                }
            }
        }
    }
}
