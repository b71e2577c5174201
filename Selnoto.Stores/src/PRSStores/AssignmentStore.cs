/*
 * Keeps an assignment's related records in step after each save. When the activity changes, it
 * deletes the assignment's forms that hold no data and creates blank forms for each form the
 * activity applies to assignments. When actual or booked time, employee or date change, it reruns
 * the cost checks for the old and new employee and date. Init registers the cost settings
 * sub-store with the global settings store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database.Stores;
using ObmeLor.Scripting;
using PRS.Shared.Events;
using PRSStores.AssignmentCosting;

namespace PRSStores;

class AssignmentStore : BaseStore<Assignment>
{
    public override void Init()
    {
        base.Init();
        GlobalSettingsStore.RegisterSubStore<AssignmentCostSettings, AssignmentCostingUtils>();
    }

    private void CheckActivityForms(Assignment assignment)
    {
        
        // Runs only when the activity ID has an original value, that is, it was changed in this
        // save.
        if (!assignment.Activity.HasOriginalValue(x => x.ID))
        {
            return;
        }
        List<AssignmentForm> forms;
        // An empty ID means no stored forms can belong to the assignment, so the query is skipped.
        if (assignment.ID != Guid.Empty)
        {
            forms = Provider.Query<AssignmentForm>(
                    FilterBuilder.IsEqualTo(Filter<AssignmentForm>.Where(x => x.Parent.ID), assignment.ID),
                    Columns.None<AssignmentForm>()
                        .Add(x => x.ID)
                        .Add(x => x.Form.ID)
                        .Add(x => x.FormData)
                )
                .Rows.Select(x => x.ToObject<AssignmentForm>()).ToList();
        }
        else
        {
            forms = new();
        }
        // Forms whose FormData is empty or whitespace are deleted; this lazy query is reused below
        // to recreate them.
        var toBeDeleted = forms.Where(x => string.IsNullOrWhiteSpace(x.FormData));
        Provider.Delete(toBeDeleted, UserID);

        var activityForms = Provider.Query<ActivityForm>(
            FilterBuilder.IsEqualTo(
                FilterBuilder.IsEqualTo(Filter<ActivityForm>.Where(x => x.Activity.ID),
                    assignment.Activity.ID).And(x => x.Form.AppliesTo), "Assignment"));

        var newForms = new List<AssignmentForm>();
        
        foreach(var row in activityForms.Rows)
        {
            var formID = row.Get<ActivityForm, Guid>(x => x.Form.ID);
            // A form is added when the assignment lacks it or its copy was just deleted as blank,
            // so a deleted blank form is replaced by a fresh one.
            if (!forms.Any(x => x.Form.ID == formID)
                || toBeDeleted.Any(x => x.Form.ID == formID))
            {
                AssignmentForm newForm = new();
                newForm.Form.ID = formID;
                newForm.Parent.ID = assignment.ID;
                newForms.Add(newForm);
            }
        }

        Provider.Save(newForms);
    }
    
    protected override void AfterSave(Assignment entity)
    {
        base.AfterSave(entity);
        CheckActivityForms(entity);
        
        CheckAssignmentCosts(entity);
    }

    private void CheckAssignmentCosts(Assignment entity)
    {
        // Skips the cost check unless actual or booked time, the employee or the date changed.
        if (!entity.Actual.IsChanged() && !entity.Booked.IsChanged() && !entity.HasOriginalValue(x => x.Employee.ID) &&
            !entity.HasOriginalValue(x => x.Date))
        {
            return;
        }

        var hasOldEmployee = entity.TryGetOriginalValue(x => x.Employee.ID, out var oldEmployeeID);
        if(!hasOldEmployee)
            oldEmployeeID = entity.Employee.ID;
        
        var hasOldDate = entity.TryGetOriginalValue(x => x.Date, out var oldDate);
        if(!hasOldDate)
            oldDate = entity.Date;

        // When employee or date moved, the old pair is rechecked too; e.g. moving an assignment
        // from Monday to Tuesday rechecks Monday with the old employee, then Tuesday with the
        // current one.
        if (hasOldEmployee || hasOldDate)
        {
            AssignmentCostingUtils.CheckAssignmentCosts(this, oldDate, oldEmployeeID);
        }
        
        AssignmentCostingUtils.CheckAssignmentCosts(this, entity.Date, entity.Employee.ID);

    }
    
}
