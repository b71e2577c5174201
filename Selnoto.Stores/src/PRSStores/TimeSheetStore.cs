/*
 * After timesheets are saved, assignment costs are re-checked for each employee and day the change
 * could affect. The batch save first collects the pairs into a set, so each day and employee is
 * checked once however many timesheets touch it.
 */
using PRSStores.AssignmentCosting;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;

namespace PRSStores;

internal class TimeSheetStore : BaseStore<TimeSheet>
{
    protected override void AfterSave(TimeSheet entity)
    {
        base.AfterSave(entity);
        foreach (var (date, employee) in AffectedDays(entity))
        {
            AssignmentCostingUtils.CheckAssignmentCosts(this, date, employee);
        }
    }

    protected override void AfterSave(IEnumerable<TimeSheet> entities)
    {
        var affectedDays = new HashSet<(DateTime, Guid)>();
        foreach (var entity in entities)
        {
            base.AfterSave(entity);
            foreach (var affectedDate in AffectedDays(entity))
            {
                affectedDays.Add(affectedDate);
            }
        }
        foreach (var (date, employee) in affectedDays)
        {
            AssignmentCostingUtils.CheckAssignmentCosts(this, date, employee);
        }
    }

    /// <summary>
    /// Yields nothing unless an approval, time, employee or date field has an original value. When
    /// employee or date has one, the pair built from the original values is yielded before the
    /// current pair, using the current value where the other field has no original. So a timesheet
    /// moved from Monday to Tuesday rechecks both days.
    /// </summary>
    private static IEnumerable<(DateTime, Guid)> AffectedDays(TimeSheet entity)
    {
        if (!entity.HasOriginalValue(x => x.Approved)
            && !entity.HasOriginalValue(x => x.ApprovedStart)
            && !entity.HasOriginalValue(x => x.ApprovedFinish)
            && !entity.HasOriginalValue(x => x.Start)
            && !entity.HasOriginalValue(x => x.Finish)
            && !entity.HasOriginalValue(x => x.Employee.ID)
            && !entity.HasOriginalValue(x => x.Date)
           )
        {
            yield break;
        }
        
        var employeeChange = entity.TryGetOriginalValue(x => x.Employee.ID, out Guid guid);
        if (!employeeChange) guid = entity.Employee.ID;
        
        var dateChange = entity.TryGetOriginalValue(x => x.Date, out DateTime date);
        if (!dateChange) date = entity.Date;

        if (employeeChange || dateChange)
            yield return (date, guid);
        
        yield return (entity.Date, entity.Employee.ID);
    }
}
