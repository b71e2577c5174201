/*
 * Computes the cost of one employee's assignments on one date and saves it back to those
 * assignments. Each assignment becomes a time block, the blocks are reshaped to the day's
 * timesheet, and then they are run through the rostered overtime intervals. Settings and the
 * compiled script type are held in static fields shared by every caller, and the save and delete
 * handlers reset them so the next call reloads. An optional script compiled from the settings gets
 * four hooks around the built-in fill algorithm, in the fixed order set by CheckAssignmentCosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.Stores;
using ObmeLor.Scripting;

namespace PRSStores.AssignmentCosting
{
    /// <summary>
    /// Receives the settings store's save and delete events for AssignmentCostSettings so the
    /// static caches below stay in step with the stored settings.
    /// </summary>
    public class AssignmentCostingUtils : ISettingsStoreEventHandler<AssignmentCostSettings>
    {
        /// <summary>
        /// Process-wide cache of the settings; null means not loaded yet, or invalidated by a
        /// delete.
        /// </summary>
        private static AssignmentCostSettings _costSettings;

        public static AssignmentCostSettings GetSettings(IStore store)
        {
            // Loads from the database only on the first call after start-up or after a delete,
            // using the calling store's user for the provider; every later call, from any store,
            // gets the same cached object.
            if (_costSettings == null)
            {
                var provider = new DbConfigurationProvider<GlobalSettings>(store.UserID);
                var configuration = new GlobalConfiguration<AssignmentCostSettings>("", provider);
                _costSettings = configuration.Load();
            }
            return _costSettings;
        }

        public IStore Parent { get; set; }
        
        public void AfterDelete(AssignmentCostSettings entity)
        {
            // Clearing both caches means the next costing run reloads the settings and recompiles
            // the script.
            _costSettings = null;
            ClearScript();
        }

        public void AfterSave(AssignmentCostSettings entity)
        {
            // The saved entity becomes the cache directly, so no reload is needed; the script is
            // still cleared because its text may have changed.
            _costSettings = entity;
            ClearScript();
        }

        public void BeforeDelete(AssignmentCostSettings entity)
        {
            
        }

        public void BeforeSave(AssignmentCostSettings entity)
        {
            
        }
        
        /// <summary>
        /// Starting template for the settings script: it shows the class name "Module" that
        /// GetScriptObjectType looks up and the four hooks, with comments placing each one in the
        /// costing pipeline.
        /// </summary>
        public static string DefaultScript()
        {
            return """
                   using PRSStores.AssignmentCosting;
                   using ObmeLor.Core;
                   using System.Collections.Generic;

                   // 'Module' *must* implement IAssignmentCostingScript
                   public class Module: IAssignmentCostingScript
                   {
                       public void BeforeProcess(BeforeProcessArgs args)
                       {
                           // Perform pre-processing
                       }
                   
                       public void AdjustTimeBlocks(AdjustTimeBlocksArgs args)
                       {
                           // At this stage, adjust the list of blocks (given by args.Blocks) before any algorithm has
                           // been applied to them. The blocks are ordered by start time, and are represented by one per each assignment being processed. At this stage,
                           // they may overlap.
                   
                           // args.Blocks will then be passed through algorithm given in the settings, which will fill
                           // up all the time on the day's timesheet by extending blocks as needed to fill all unfilled time.
                       }
                   
                       public void ProcessTimeBlocks(ProcessTimeBlocksArgs args)
                       {
                           // Called after the time filling algorithm has been applied, but before the overtime rules. args.Blocks will
                           // now contain a list of blocks, filling continuous time from the start of the timesheet to its end. Process as desired.
                       }
                   
                       public void AfterOvertime(AfterOvertimeArgs args)
                       {
                           // Once the overtime rules have been applied and the assignment cost calculated, post-process the assignments before saving to the database.
                       }
                   }
                   """;
        }
        

        /// <summary>
        /// Compiled script class, or null when the settings hold no script or it failed to compile.
        /// </summary>
        private static Type _scriptObjectType = null;
        /// <summary>
        /// Kept apart from the type field so that a null result is cached too, and a blank or
        /// failing script is not recompiled on every run.
        /// </summary>
        private static bool _hasCheckedScript = false;

        /// <summary>
        /// Called from both event handlers so the next GetScriptObjectType call reads and compiles
        /// the script afresh.
        /// </summary>
        private static void ClearScript()
        {
            _scriptObjectType = null;
            _hasCheckedScript = false;
        }
        private static Type GetScriptObjectType(IStore store)
        {
            // Once checked, the cached result is returned even when it is null; only ClearScript
            // resets this.
            if (_hasCheckedScript)
            {
                return _scriptObjectType;
            }
            var settings = GetSettings(store);
            if (!string.IsNullOrWhiteSpace(settings.Script))
            {
                var script = new ScriptDocument(settings.Script);
                // A compile failure is logged and recorded as no script, so costing still runs,
                // just without hooks.
                if (!script.Compile())
                {
                    Logger.Send(LogType.Error, store.UserID, "Script failed to compile!");
                    _scriptObjectType = null;
                }
                else
                {
                    // The script must declare a class named exactly "Module", as DefaultScript
                    // shows.
                    _scriptObjectType = script.GetClassType("Module");
                }
            }
            else
            {
                _scriptObjectType = null;
            }
            _hasCheckedScript = true;
            return _scriptObjectType;
        }
        
        /// <summary>
        /// A fresh instance of the script class is created on each call, so script state does not
        /// carry from one costing run to the next.
        /// </summary>
        private static IAssignmentCostingScript GetScriptObject(IStore store)
        {
            var type = GetScriptObjectType(store);
            if (type != null)
            {
                // A Module class that does not implement the interface yields null here, which is
                // logged and then treated the same as having no script.
                var result = Activator.CreateInstance(type) as IAssignmentCostingScript;
                if (result == null)
                {
                    Logger.Send(LogType.Error, store.UserID,
                        $"Assignment costing script module does not implement {typeof(IAssignmentCostingScript).Name}");
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// The Script* wrappers let the pipeline call every hook unconditionally; with a null
        /// script they do nothing or hand the input list back.
        /// </summary>
        private static void ScriptBeforeProcess(IAssignmentCostingScript script, Assignment[] assignments, TimeSheet[] timesheets)
        {
            if (script != null)
            {
                script.BeforeProcess(new BeforeProcessArgs(assignments, timesheets));
            }
        }

        private static List<Block> ScriptAdjustTimeBlocks(IAssignmentCostingScript script, DayTimeSheet timeSheet, List<Block> blocks)
        {
            if (script != null)
            {
                var args = new AdjustTimeBlocksArgs(timeSheet, blocks);
                script.AdjustTimeBlocks(args);
                // Returns args.Blocks rather than the passed list, so the script may replace the
                // list as well as edit it.
                return args.Blocks;
            }
            return blocks;
        }

        private static List<Block> ScriptProcessTimeBlocks(IAssignmentCostingScript script, DayTimeSheet timeSheet, List<Block> blocks)
        {
            if (script != null)
            {
                var args = new ProcessTimeBlocksArgs(timeSheet, blocks);
                script.ProcessTimeBlocks(args);
                return args.Blocks;
            }
            return blocks;
        }

        private static void ScriptAfterOvertime(IAssignmentCostingScript script, DayTimeSheet timeSheet, List<Block> blocks, OvertimeInterval[] overtime, Assignment[] assignments)
        {
            if (script != null)
            {
                script.AfterOvertime(new AfterOvertimeArgs(timeSheet, blocks, overtime, assignments));
            }
        }

    #region Builtin Algorithms

        /// <summary>
        /// NoFill: the blocks go on to overtime with their own times unchanged.
        /// </summary>
        private static List<Block> AdjustTimeBlocksBasic(List<Block> blocks)
        {
            return blocks;
        }

        /// <summary>
        /// Cursor over the timesheet's paid blocks: the index of the current one, the time still
        /// free in it, and the time where the next piece will start.
        /// </summary>
        private class ScaleBlocksState
        {
            public int curPaidBlockIdx;
            public List<TimeSheetBlock> paidBlocks;
            public TimeSpan curPaidBlockDuration, curTime;
        }

        /// <summary>
        /// Returns null once the cursor has moved past the last paid block, which is how callers
        /// detect that no paid time remains.
        /// </summary>
        private static TimeSheetBlock scCurPaidBlock(ref ScaleBlocksState a)
        {
            if (a.curPaidBlockIdx >= a.paidBlocks.Count)
            {
                return null;
            }
            return a.paidBlocks[a.curPaidBlockIdx];
        }
        
        private static void scNextPaidBlock(ref ScaleBlocksState a)
        {
            a.curPaidBlockIdx++;
            var curPaidBlock = scCurPaidBlock(ref a);
            // Past the end the free duration becomes zero and curTime keeps whatever value it last
            // had.
            a.curPaidBlockDuration = curPaidBlock?.Duration ?? TimeSpan.Zero;
            if (curPaidBlock != null)
            {
                a.curTime = curPaidBlock.Start;
            }
        }
        
        // This algorithm scales every block such that its start time is positioned correctly given the whole list of blocks
        // just scales the list so that the total of all block lengths is equal to the Paid time of the timesheet, then
        // allocated times.
        private static List<Block> AdjustTimeBlocksScale(DayTimeSheet timeSheet, List<Block> blocks)
        {
            // Handle case for 0 length blocks
            
            var total = blocks.Aggregate(TimeSpan.Zero, (a, b) => a + b.Duration);
            
            // The ratio makes the block durations add up to the paid time; for example, blocks of
            // 2h and 6h (8h) against 6h paid give 0.75, so 1.5h and 4.5h. When all blocks are zero
            // length the ratio is 1 and nothing is scaled.
            var ratio = total > TimeSpan.Zero ? timeSheet.PaidDuration.TotalHours / total.TotalHours : 1.0;

            foreach (var block in blocks)
            {
                // Durations are scaled in place, so the caller's block objects change as well as
                // the returned list.
                block.Duration = block.Duration * ratio;
            }
            
            var state = new ScaleBlocksState();
            // Blocks are then laid end to end in list order across the paid blocks only, ignoring
            // their own start times, so unpaid gaps between paid blocks are skipped over.
            state.paidBlocks = timeSheet.PaidBlocks.ToList();
            state.curPaidBlockIdx = 0;
            // With no paid blocks the cursor starts at 00:00 with no free time, and every block
            // ends up there with zero length.
            var curTime = scCurPaidBlock(ref state)?.Start ?? TimeSpan.Zero;
            state.curTime = curTime;
            state.curPaidBlockDuration = scCurPaidBlock(ref state)?.Duration ?? TimeSpan.Zero;

            var result = new List<Block>();
            foreach (var block in blocks)
            {
                var remaining = block.Duration;
                // A zero-length block takes no paid time and is kept as a zero-length marker at
                // the cursor.
                if (remaining == TimeSpan.Zero)
                {
                    block.Start = state.curTime;
                    block.Finish = state.curTime + remaining;
                    result.Add(block);
                    continue;
                }
                // A block longer than the free time in the current paid block is split: the loop
                // emits one copy per paid block it fills and ends with the original block for the
                // last part. For example, with paid time 08:00–12:00 and 13:00–15:00, after a 1.5h
                // block at 08:00–09:30, a 4.5h block becomes 09:30–12:00 and 13:00–15:00.
                while (remaining > TimeSpan.Zero)
                {
                    var timeSheetBlock = scCurPaidBlock(ref state);
                    if (timeSheetBlock is null)
                    {
                        // When paid time runs out, the rest of the block is dropped and the block
                        // itself is kept with zero duration at the cursor.
                        block.Start = state.curTime;
                        block.Duration = TimeSpan.Zero;
                        result.Add(block);
                        break;
                    }
                    
                    if (remaining > state.curPaidBlockDuration)
                    {
                        // remaining is longer than the total duration available in the current timesheet block
                        // truncate the block to the length of the timesheet block, and subtract it from total remaining,
                        // before moving on to the next timesheet block
                        var first = block.Copy();
                        first.Start = state.curTime;
                        first.Finish = state.curTime + state.curPaidBlockDuration;
                        result.Add(first);
                        remaining -= state.curPaidBlockDuration;
                        scNextPaidBlock(ref state);
                    }
                    else
                    {
                        // the remaining time fits into the duration left in the timesheet block.
                        block.Start = state.curTime;
                        block.Finish = state.curTime + remaining;
                        result.Add(block);
                        // Both the free time and the cursor move by the placed amount, so the next
                        // block starts where this one ends.
                        state.curPaidBlockDuration -= remaining;
                        state.curTime += remaining;
                        remaining = TimeSpan.Zero;

                        // A paid block that is filled exactly is left at once, so the next block
                        // starts in the following paid block rather than with a zero-length piece
                        // here.
                        if (state.curPaidBlockDuration == TimeSpan.Zero)
                        {
                            scNextPaidBlock(ref state);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Cursor for the masking pass; unlike ScaleBlocksState it walks all timesheet blocks, paid
        /// and unpaid, plus filler blocks for the gaps between them.
        /// </summary>
        private class MaskBlocksState
        {
            public int curBlockIdx;
            public List<TimeSheetBlock> timeSheetBlocks;
            public TimeSpan curBlockDuration;
            public TimeSpan curTime;
        }
        
        private static TimeSheetBlock mbCurTimeSheetBlock(ref MaskBlocksState a)
        {
            if (a.curBlockIdx >= a.timeSheetBlocks.Count)
            {
                return null;
            }
            return a.timeSheetBlocks[a.curBlockIdx];
        }

        /// <summary>
        /// When the cursor moves to a new timesheet block it jumps to that block's start; past the
        /// last one its free time is zero and curTime is left as it was.
        /// </summary>
        private static void mbNextTimeSheetBlock(ref MaskBlocksState a)
        {
            a.curBlockIdx += 1;
            var current = mbCurTimeSheetBlock(ref a);
            a.curBlockDuration = current?.Duration ?? TimeSpan.Zero;
            if (current != null)
            {
                a.curTime = current.Start;
            }
        }

        // This algorithm masks a block list to time and pay window of the given timesheet.
        private static List<Block> MaskBlocksToTimeSheet(DayTimeSheet timeSheet, List<Block> blocks)
        {
            // With no paid time at all, every block keeps its place but is given zero duration,
            // and the same list is returned.
            if (timeSheet.PaidBlocks.ToList().Count == 0)
            {
                foreach (var block in blocks)
                {
                    block.Duration = TimeSpan.Zero;
                }
                return blocks;
            }
            var state = new MaskBlocksState();
            state.timeSheetBlocks = new List<TimeSheetBlock>();
            // Unpaid filler blocks are inserted wherever one timesheet block finishes before the
            // next starts, so consecutive entries meet with no gaps.
            foreach (var timeSheetBlock in timeSheet.Blocks)
            {
                if (state.timeSheetBlocks.Count > 0)
                {
                    var last = state.timeSheetBlocks[^1];
                    if (last.Finish < timeSheetBlock.Start)
                    {
                        // Add a blank time sheet block
                        state.timeSheetBlocks.Add(new TimeSheetBlock
                        {
                            IsPaid = false,
                            Start = last.Finish,
                            Finish = timeSheetBlock.Start
                        });
                    }
                }
                state.timeSheetBlocks.Add(timeSheetBlock);
            }
            
            // Moves the first block up to the start of the time sheet if needed
            var firstTimeSheetBlockStart = state.timeSheetBlocks[0].Start;
            // Blocks starting before the timesheet are pulled up to its first start, and those
            // that also finished before it have their finish moved there too. If none started
            // early, the first block that starts later is moved back to begin at the timesheet's
            // start; for example, with the timesheet starting at 08:00, a first block at 08:30 is
            // made to start at 08:00.
            var found = false;
            foreach (var block in blocks)
            {
                if (block.Start < firstTimeSheetBlockStart)
                {
                    found = true;
                    block.Start = firstTimeSheetBlockStart;
                    if (block.Finish < firstTimeSheetBlockStart)
                    {
                        block.Finish = firstTimeSheetBlockStart;
                    }
                }
                else if (found)
                {
                    // After at least one early block has been clamped, the first block that starts
                    // in time ends the adjustment and is left unchanged.
                    break;
                }
                else
                {
                    block.Start = firstTimeSheetBlockStart;
                    found = true;
                    break;
                }
            }

            // Masks all blocks until all TimeSheet blocks have been processed
            state.curBlockIdx = 0;
            state.curBlockDuration = mbCurTimeSheetBlock(ref state)?.Duration ?? TimeSpan.Zero;
            // As in the scale pass, blocks are then laid end to end in list order from the
            // timesheet's start using each block's Duration; their own start times no longer
            // decide placement.
            state.curTime = firstTimeSheetBlockStart;
            var result = new List<Block>();
            foreach (var block in blocks)
            {
                // Zero-length blocks are passed through at whatever time they already have,
                // without moving the cursor.
                var remaining = block.Duration;
                if (remaining == TimeSpan.Zero)
                {
                    result.Add(block);
                    continue;
                }
                while (remaining > TimeSpan.Zero)
                {
                    var timeSheetBlock = mbCurTimeSheetBlock(ref state);
                    if (timeSheetBlock != null)
                    {
                        if (remaining > state.curBlockDuration)
                        {
                            // remaining is longer than the total duration available in the current timesheet block
                            // truncate the block to the length of the timesheet block, and subtract it from total remaining,
                            // before moving on to the next timesheet block
                            var first = block.Copy();
                            first.Start = state.curTime;
                            first.Finish = state.curTime + state.curBlockDuration;
                            // Pieces that fall in unpaid or gap blocks are still cut from the
                            // block's duration but are not added, so that time goes unpaid. For
                            // example, a 5h block laid from 08:00 over 08:00–12:00 paid,
                            // 12:00–12:30 unpaid and 12:30–16:00 paid gives 08:00–12:00 and
                            // 12:30–13:00.
                            if (timeSheetBlock.IsPaid)
                            {
                                result.Add(first);
                            }
                            remaining -= state.curBlockDuration;
                            mbNextTimeSheetBlock(ref state);
                        }
                        else
                        {
                            // the remaining time fits into the duration left in the timesheet block.
                            block.Start = state.curTime;
                            block.Finish = state.curTime + remaining;
                            if (timeSheetBlock.IsPaid)
                            {
                                result.Add(block);
                            }
                            state.curTime = block.Finish;
                            state.curBlockDuration -= remaining;
                            remaining = TimeSpan.Zero;

                            if (state.curBlockDuration == TimeSpan.Zero)
                            {
                                mbNextTimeSheetBlock(ref state);
                            }
                        }
                    }
                    else
                    {
                        // Once the timesheet is used up, the rest of the block is dropped; the
                        // block itself is not added here, only pieces already placed remain.
                        block.Duration = TimeSpan.Zero;
                        break;
                    }
                }
            }
            
            // Put in remaining last block
            var finalBlock = result[^1];
            // The cursor now rests on the timesheet block in which placement stopped, or past the
            // end when every block was used.
            var final = mbCurTimeSheetBlock(ref state);
            if (final is not null && final.IsPaid && finalBlock.Finish >= final.Start)
            {
                // The last block that was placed is stretched to the end of the paid timesheet
                // block the cursor stopped in, when that block adjoins it. Unused paid time at the
                // end is therefore credited to the last job.
                finalBlock.Finish = final.Finish;
                mbNextTimeSheetBlock(ref state);
            }

            // Every timesheet block after the cursor gets a copy of the last placed block covering
            // it, and only the paid ones are kept, so all trailing paid time is charged to that
            // block's assignment.
            while (mbCurTimeSheetBlock(ref state) is { } mask)
            {
                var next = finalBlock.Copy();
                next.Start = mask.Start;
                next.Finish = mask.Finish;
                if (mask.IsPaid)
                {
                    result.Add(next);
                }
                mbNextTimeSheetBlock(ref state);
            }
            
            return result;
        }

        // This algorithm just extends a overlapping blocks so that they are adjacent on the timesheet
        private static List<Block> AdjustTimeBlocksExtend(DayTimeSheet timeSheet, List<Block> blocks)
        {
            // An empty list is returned as is, without masking.
            if (blocks.Count == 0)
            {
                return blocks;
            }

            // current holds the latest finish seen so far; with blocks in start order, as
            // CheckAssignmentCosts sorts them, each block is trimmed to begin no earlier than
            // current.
            var current = TimeSpan.Zero;
            // Fix overlaps
            foreach (var block in blocks)
            {
                if (current <= block.Start)
                {
                    current = block.Finish;
                }
                else if (block.Finish >= current)
                {
                    // A partly overlapping block keeps its finish but starts at current; for
                    // example, after 08:00–10:00, a block 09:00–11:00 becomes 10:00–11:00.
                    block.Start = current;
                    current = block.Finish;
                }
                else
                {
                    // A block lying wholly inside earlier time collapses to zero length at
                    // current; for example, after 08:00–10:00, a block 09:00–09:30 becomes
                    // 10:00–10:00.
                    block.Start = current;
                    block.Finish = current;
                }
            }
            // Extend blocks until they touch
            for (var i = 0; i < blocks.Count - 1; i++)
            {
                var current1 = blocks[i];
                var next = blocks[i+1];
                // Gaps between neighbours are closed by stretching the earlier block, so time
                // between two assignments goes to the first of them.
                if (current1.Finish < next.Start)
                {
                    current1.Finish = next.Start;
                }
            }
            return MaskBlocksToTimeSheet(timeSheet, blocks);
        }

        // This algorithm fills up the whole time sheet paid time by extending blocks
        private static List<Block> AdjustTimeBlocksFillTimeSheet(DayTimeSheet timeSheet, List<Block> blocks)
        {
            if (blocks.Count == 0)
            {
                return blocks;
            }

            // Same overlap pass as the Extend algorithm.
            var current = TimeSpan.Zero;
            // Fix overlaps
            foreach (var block in blocks)
            {
                if (current <= block.Start)
                {
                    current = block.Finish;
                }
                else if (block.Finish >= current)
                {
                    block.Start = current;
                    current = block.Finish;
                }
                else
                {
                    block.Start = current;
                    block.Finish = current;
                }
            }
            // Add any blocks before 00:00 and after 23:59
            var start = TimeSpan.Zero;
            var end = TimeSpan.FromDays(1).Subtract(TimeSpan.FromTicks(1)); // 1 tick before midnight.
            
            // Instead of stretching neighbours, this algorithm covers any time not in a block,
            // from 00:00 to the last tick of the day, with blocks made by Block.Transient.
            if (blocks[0].Start > start)
            {
                blocks.Insert(0, Block.Transient(start, blocks[0].Start));
            }

            for (var i = 0; i < blocks.Count - 1; i++)
            {
                var current1 = blocks[i];
                var next = blocks[i + 1];
                if (next.Start > current1.Finish)
                { 
                    blocks.Insert(i + 1, Block.Transient(current1.Finish, next.Start));
                    // Skips over the new filler, which already meets the next block.
                    i += 1;
                }
            }

            if (blocks[^1].Finish < end)
            {
                blocks.Add(Block.Transient(blocks[^1].Finish, end));
            }
            
            // The now contiguous list is then masked to the timesheet in the same way as the
            // Extend algorithm's result.
            return MaskBlocksToTimeSheet(timeSheet, blocks);
        }

        /// <summary>
        /// Selects the fill algorithm from the settings; an unrecognised value leaves the blocks
        /// untouched, as NoFill does.
        /// </summary>
        public static List<Block> AdjustTimeBlocks(AssignmentCostSettings settings, DayTimeSheet timeSheet, List<Block> blocks)
        {
            return settings.Algorithm switch
            {
                AssignmentCostFillAlgorithm.NoFill => AdjustTimeBlocksBasic(blocks),
                AssignmentCostFillAlgorithm.Scale => AdjustTimeBlocksScale(timeSheet, blocks),
                AssignmentCostFillAlgorithm.Extend => AdjustTimeBlocksExtend(timeSheet, blocks),
                AssignmentCostFillAlgorithm.FillTimeSheet => AdjustTimeBlocksFillTimeSheet(timeSheet, blocks),
                _ => blocks
            };
        }
    #endregion
        /// <summary>
        /// Recalculates Cost and CostedHours for the employee's assignments on the date and saves
        /// those that changed; it returns without touching anything when there is no employee ID,
        /// no matching employee, no timesheet or no rostered overtime.
        /// </summary>
        public static void CheckAssignmentCosts(IStore store, DateTime date, Guid employeeID)
        {

            var settings = GetSettings(store);
            
            if (employeeID == Guid.Empty)
            {
                return; 
            }
            
            // Assignments
            var assignmentsQuery = Task.Run(() =>
            {
                // The four lookups are started together on the thread pool and only joined below
                // through Result, which blocks the calling thread.
                return store.Provider
                    .Query<Assignment>(Filter<Assignment>.Where(x => x.Date).IsEqualTo(date).And(x => x.Employee.ID)
                            .IsEqualTo(employeeID),
                        Columns.Required<Assignment>().Add(x => x.ID).Add(x => x.Cost).Add(x => x.Actual.Start)
                            .Add(x => x.Actual.Finish).Add(x => x.Actual.Duration).Add(x => x.Booked.Start)
                            .Add(x => x.Booked.Finish).Add(x => x.Booked.Duration)
                    ).ToArray<Assignment>();
            });
            // Timesheets 
            var timeSheetQuery = Task.Run(() =>
            {
                return store.Provider
                    .Query<TimeSheet>(Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(date).And(x => x.Employee.ID)
                            .IsEqualTo(employeeID),
                        Columns.None<TimeSheet>().Add(x => x.Approved).Add(x => x.Start).Add(x => x.Finish)
                            .Add(x => x.ApprovedStart).Add(x => x.ApprovedFinish)
                    ).ToArray<TimeSheet>();
            });
            // Employee
            var employeeQuery = Task.Run(() =>
            {
                return store.Provider
                    .Query<Employee>(Filter<Employee>.Where(x => x.ID).IsEqualTo(employeeID),
                        Columns.None<Employee>().Add(x => x.RosterStart).Add(x => x.HourlyRate)
                    ).ToObjects<Employee>().FirstOrDefault();
            });
            // Roster
            var rosterQuery = Task.Run(() =>
            {
               return store.Provider
                    .Query<EmployeeRosterItem>(Filter<EmployeeRosterItem>.Where(x => x.Employee.ID).IsEqualTo(employeeID),
                        Columns.None<EmployeeRosterItem>().Add(x => x.Overtime.ID),
                        new SortOrder<EmployeeRosterItem>(x => x.Day)
                    ).ToArray<EmployeeRosterItem>();
            });
            
            
            // Only the timesheets and the employee are waited on before the early return; the
            // assignment and roster queries may still be running when it is taken.
            var timesheets = timeSheetQuery.Result;
            var employee = employeeQuery.Result;
            
            if (timesheets.Length == 0 || employee == null)
            {
                return;
            }

            var assignments = assignmentsQuery.Result;
            var rosterItems = rosterQuery.Result;
            
            var roster = Selnoto.Classes.RosterUtils.GetRoster(rosterItems, employee.RosterStart, date);
            
            var overtimeId = roster?.Overtime.ID ?? Guid.Empty;

            // Without a roster entry or an overtime rule set there is nothing to cost by, so the
            // assignments keep their current costs.
            if (overtimeId == Guid.Empty)
            {
                return;
            }
            
            // Intervals come in Sequence order and include unpaid ones; the timesheet gets them
            // all, while the overtime evaluation below uses only the paid ones.
            var overtime = store.Provider
                    .Query<OvertimeInterval>(Filter<OvertimeInterval>.Where(x => x.Overtime.ID).IsEqualTo(overtimeId),
                        Columns.None<OvertimeInterval>().Add(x => x.Interval).Add(x => x.IntervalType).Add(x => x.Multiplier).Add(x => x.IsPaid),
                        new SortOrder<OvertimeInterval>(x => x.Sequence)
                    ).ToArray<OvertimeInterval>();

            // One script instance serves all four hooks of this run, so the script can keep state
            // between them.
            var script = GetScriptObject(store);
            // BeforeProcess sees the assignments before sorting and before any blocks exist.
            ScriptBeforeProcess(script, assignments, timesheets);

            // Sorting by effective start gives the block list the start order that the Extend and
            // FillTimeSheet overlap passes rely on.
            assignments.SortBy(x => x.EffectiveStartTime());

            var blocks = new List<Block>();

            // Per-assignment sums filled in by the overtime callback: raw hours, and hours
            // weighted by the interval multiplier.
            var totalAccountingHours = new Dictionary<Assignment, double>();
            var totalHours = new Dictionary<Assignment, double>();

            foreach (var assignment in assignments)
            {
                blocks.Add(Block.FromAssignment(assignment));
            }
            
            var timesheet = DayTimeSheet.FromTimeSheets(timesheets, overtime);
            
            // Hook order matters: the script's AdjustTimeBlocks sees one block per assignment
            // before filling, and ProcessTimeBlocks sees the filled list before overtime.
            blocks = ScriptAdjustTimeBlocks(script, timesheet, blocks);
            
            blocks = AdjustTimeBlocks(settings, timesheet, blocks);
            
            blocks = ScriptProcessTimeBlocks(script, timesheet, blocks);
            
            // Now apply overtime rules
            OvertimeUtils.EvaluateOvertime(blocks, overtime.Where(x => x.IsPaid).ToArray(), block => block.Duration,
                (block, interval, duration) =>
                {
                    // Blocks without an assignment add to no total.
                    if (block.Assignment is not null)
                    {
                        totalAccountingHours[block.Assignment] =
                            totalAccountingHours.GetValueOrAdd(block.Assignment) + duration.TotalHours;
                        // With no interval the hours count at 1.0. For example, 6h at 1.0 and 2h
                        // at 1.5 give 8 costed hours and 9 weighted hours; at an hourly rate of 40
                        // the cost is 360.
                        totalHours[block.Assignment] = totalHours.GetValueOrAdd(block.Assignment)
                                                       + duration.TotalHours * (interval?.Multiplier ?? 1.0);
                    }
                });

            // An assignment that received no block time reads 0 from both dictionaries, so its
            // cost and costed hours are reset to zero.
            foreach (var assignment in assignments)
            {
                assignment.Cost = totalHours.GetValueOrDefault(assignment) * employee.HourlyRate;
                assignment.CostedHours = totalAccountingHours.GetValueOrDefault(assignment);
            }

            // AfterOvertime runs after the costs are set, so any changes the script makes to the
            // assignments are saved too.
            ScriptAfterOvertime(script, timesheet, blocks, overtime, assignments);
            
            // Only assignments whose values changed are written.
            store.Provider.Save(assignments.Where(x => x.IsChanged()));
        }
    }
}
