/*
 * Editor grid for Assignment records that keeps dependent lookups in step while a record is
 * edited. Changing the employee, job or task re-defines the related lookup editors, and a task
 * change also copies that task's job into the form. A new, unsaved assignment reloads its linked
 * activity forms when the editor first loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class AssignmentGrid : DynamicDataGrid<Assignment>, IDefaultGrid
{
    public AssignmentGrid()
    {
        HiddenColumns.Add(x => x.Job.Deleted);
    }

    protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, Assignment[] items, string name, object? value)
    {
        // The base updates are taken first and returned unchanged; the branches below act only on
        // editors and item values, not on the returned dictionary.
        var updates = base.EditorValueChanged(editor, items, name, value);
        if (name.Equals("Employee.ID"))
        {
            if (editor.FindEditor("Activity.ID") is ILookupEditorControl activity)
            {
                DefineLookups(activity, items, true);
            }
        }
        else if (name.Equals("Job.ID"))
        {
            if (editor.FindEditor("ITP.ID") is ILookupEditorControl ITP)
            {
                DefineLookups(ITP, items, true);
            }

            if (editor.FindEditor("JobScope.ID") is ILookupEditorControl JobScope)
            {
                DefineLookups(JobScope, items, false);
            }
        }
        else if (name.Equals("Task.ID") && value is Guid task)
        {
            // Queries the Kanban row for the chosen task, loading only its job ID; if no row is
            // found, Job.ID is set to Guid.Empty. ITP.ID is then cleared and its lookup is
            // re-defined.
            var client = new Client<Kanban>();
            var found = client.Query(FilterBuilder.IsEqualTo<Kanban, Guid>(x => x.ID, task), Columns<Kanban>.None().Add(x => x.Job.ID))
                .Rows.FirstOrDefault()
                ?.Get<Kanban, Guid>(x => x.Job.ID);
            DynamicGridUtils.UpdateEditorValue(items, "Job.ID", found.HasValue ? found.Value : Guid.Empty);
            DynamicGridUtils.UpdateEditorValue(items, "ITP.ID", Guid.Empty);
            if (editor.FindEditor("ITP.ID") is ILookupEditorControl ITP)
            {
                DefineLookups(ITP, items, true);
            }
        }
        return updates;
    }

    protected override void AfterLoad(IDynamicEditorForm editor, Assignment[] items)
    {
        base.AfterLoad(editor, items);
        var item = items.FirstOrDefault();
        // Only an unsaved assignment (empty ID) reloads the activity forms, keyed by its
        // Activity.ID; an empty items array does nothing because item?.ID is then null.
        if (item?.ID == Guid.Empty)
        {
            ReloadForms<Assignment, AssignmentForm, ActivityForm>(editor, item, x => x.Activity.ID, item.Activity.ID);
        }
    }
}
