/*
 * Folds each manufacturing time record into two running totals before it is stored. BeforeSave
 * first finds or creates the employee's Assignment for the same date and activity that covers the
 * record's quarter-hour slot. It extends that assignment to the end of the slot and, for work that
 * is not lost time, keeps a per-description time tally in the assignment's Description. It then
 * adds the record to an existing history row with the same employee, lost time, packet, section,
 * station and date, or saves the record itself. UpdateBreakdown keeps a per-quarter-hour time map
 * on whichever row is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    public class ManufacturingHistoryStore : BaseStore<ManufacturingHistory>   
    {      
        protected override void BeforeSave(ManufacturingHistory entity)
        {
            base.BeforeSave(entity);

            // The slot comes from the creation time of day moved back by Window and floored to a
            // quarter hour: 10:07 with a Window of 00:05 gives 10:02, floor(602/15)*15 = 600
            // minutes, so the slot runs from 10:00 to 10:15.
            var start = entity.Created.TimeOfDay.Subtract(entity.Window);
            var startRound = TimeSpan.FromMinutes(Math.Floor(start.TotalMinutes / 15) * 15);
            var finishRound = startRound.Add(new TimeSpan(0, 15, 0));

            // Lost-time records match assignments by their own description, and all other work
            // shares assignments whose description starts with "Manufacturing Time".
            var description = entity.LostTime.IsValid() ? entity.Description : "Manufacturing Time";

            // find or create the assignment
            var assignment = Provider.Query<Assignment>(
                Filter<Assignment>.Where(x => x.Employee.ID).IsEqualTo(entity.Employee.ID)
                    .And(x => x.Date).IsEqualTo(entity.Date)
                    .And(x => x.Actual.Finish).IsGreaterThanOrEqualTo(startRound)
                    .And(x => x.Actual.Finish).IsLessThanOrEqualTo(finishRound)
                    .And(x => x.Activity.ID).IsEqualTo(entity.Activity.ID),
                Columns.None<Assignment>()
                    .Add(x => x.ID)
                    .Add(x => x.Description)
                    .Add(x => x.Actual.Finish),
                sort: new SortOrder<Assignment>(x => x.Actual.Finish, SortDirection.Descending)
            ).Rows.Where(r => (r.Get<Assignment, string>(c => c.Description) ?? "").StartsWith(description)).FirstOrDefault()?.ToObject<Assignment>();
            // The query accepts a finish anywhere from slot start to slot end inclusive, so an
            // assignment that ended at 10:00 is found for the 10:00 slot and stretched to 10:15,
            // chaining consecutive slots; the latest matching finish wins, and a new assignment
            // starts at the slot start.
            if (assignment is null)
            {
                assignment = new Assignment()
                {
                    Date = entity.Date
                };
                assignment.Employee.ID = entity.Employee.ID;
                assignment.Actual.Start = startRound;
                assignment.Description = description;
                assignment.Activity.ID = entity.Activity.ID;
            }
            // Tally lines have the form "name : hh:mm", and the fixed suffix " : " plus five time
            // characters is eight long, so lines of eight characters or fewer are copied
            // unchanged.
            if (!entity.LostTime.IsValid())
            {
                bool found = false;
                var lines = new List<string>();
                foreach (var line in assignment.Description.Split('\n').ToList())
                {
                    if (line.Length <= 8)
                        lines.Add(line);
                    else if (line.Substring(0, line.Length - 8).Equals(entity.Description))
                    {
                        found = true;
                        // For "Cutting : 01:30" the name is "Cutting", "01:30" is parsed, and
                        // 00:20 of QA and work time turns the line into "Cutting : 01:50".
                        TimeSpan newTime = TimeSpan.Parse(line.Substring(line.Length - 5, 5)) + entity.QADuration + entity.WorkDuration;
                        lines.Add($"{entity.Description} : {newTime.ToString("hh\\:mm")}");
                    }
                    else
                        lines.Add(line);
                }
                if (!found)
                    lines.Add($"{entity.Description} : {(entity.QADuration + entity.WorkDuration).ToString("hh\\:mm")}");
                assignment.Description = string.Join("\n", lines);
            }
            // Only an assignment whose values differ after this step is saved.
            assignment.Actual.Finish = finishRound;

            if (assignment.IsChanged())
            {
                Provider.Save(assignment);
            }

            // find or create the manufacturing history

            var manufacturingHistory = Provider.Query<ManufacturingHistory>(
                Filter<ManufacturingHistory>.Where(x => x.Employee.ID).IsEqualTo(entity.Employee.ID)
                    .And(x => x.LostTime.ID).IsEqualTo(entity.LostTime.ID)
                    .And(x => x.Packet.ID).IsEqualTo(entity.Packet.ID)
                    .And(x => x.Section.ID).IsEqualTo(entity.Section.ID)
                    .And(x => x.Station).IsEqualTo(entity.Station)
                    .And(x => x.Date).IsEqualTo(entity.Date),
                Columns.Required<ManufacturingHistory>()
                    .Add(x => x.ID)
                    .Add(x => x.QADuration)
                    .Add(x => x.QACompleted)
                    .Add(x => x.WorkDuration)
                    .Add(x => x.WorkCompleted)
                    .Add(x => x.Breakdown)
                ).Rows.FirstOrDefault();

            // When a matching row exists, its totals absorb this record and the record itself is
            // not saved; Breakdown is loaded so the stored map is extended rather than replaced.
            if (manufacturingHistory != null)
            {
                var history = manufacturingHistory.ToObject<ManufacturingHistory>();
                history.QADuration += entity.QADuration;
                history.QACompleted += entity.QACompleted;
                history.WorkDuration += entity.WorkDuration;
                history.WorkCompleted += entity.WorkCompleted;
                UpdateBreakdown(history, entity.Created, entity.QADuration + entity.WorkDuration);
                Provider.Save(history);
            }
            else
            {
                UpdateBreakdown(entity, entity.Created, entity.QADuration + entity.WorkDuration);
                Provider.Save(entity);
            }
        }

        private void UpdateBreakdown(ManufacturingHistory entity, DateTime date, TimeSpan timeSpan)
        {
            var breakdown = new Dictionary<string, TimeSpan>();
            if (!string.IsNullOrEmpty(entity.Breakdown))
            {
                breakdown = entity.Breakdown.Deserialize<Dictionary<string, TimeSpan>>();
            }

            // This rounds the raw creation time up and ignores Window: 10:07 gives ceil(607/15)*15
            // = 615 minutes and the key "10:15", while 10:00 stays "10:00".
            var round = TimeSpan.FromMinutes(Math.Ceiling((date - date.Date).TotalMinutes / 15) * 15).ToString("hh\\:mm");

            if (breakdown.ContainsKey(round))
            {
                breakdown[round] = breakdown[round] + timeSpan;
            }
            else
            {
                breakdown[round] = timeSpan;
            }

            entity.Breakdown = breakdown.Serialize();
        }
        
        /// <summary>
        /// Both overloads leave the audit note as passed, for single and batch saves.
        /// </summary>
        protected override void OnSave(ManufacturingHistory entity, ref string auditnote)
        {
            // Do nothing
        }

        protected override void OnSave(ManufacturingHistory[] entities, ref string auditnote)
        {
            // Do nothing
        }
    }
}
