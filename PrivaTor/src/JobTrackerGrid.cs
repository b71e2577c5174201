/*
 * Shows the trackers of one Job as a detail grid under a Job master. Only rows whose job ID
 * matches a saved master load, and no rows load otherwise. New trackers take the master's ID and
 * details, and the editor keeps the job link read-only. Selected rows can feed a data model keyed
 * by their IDs.
 */
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public class JobTrackerGrid : DynamicDataGrid<JobTracker>, IMasterDetailControl<Job, JobTracker>, IDataModelSource
{
    public Job? Master { get; set; }

    public Filter<JobTracker> MasterDetailFilter => Master != null && Master.ID != Guid.Empty ? 
        FilterBuilder.IsEqualTo<JobTracker, Guid>(Filter<JobTracker>.Where(x => x.Job.ID), Master.ID) : 
        new Filter<JobTracker>().None();

    public event DataModelUpdateEvent? OnUpdateDataModel;
    public string SectionName => "Job Trackers";
    public DataModel DataModel(Selection selection)
    {
        // The model covers exactly the selected rows' IDs and passes null for the other two
        // arguments.
        var IDs = ExtractValues(x => x.ID, selection).ToArray();
        return new BaseDataModel<JobTracker>(Filter<JobTracker>.Where(x => x.ID).InList(IDs), null, null);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.MultiSelect = true;
        options.SelectColumns = true;
    }

    /// <summary>
    /// Adding a tracker needs a master with a saved ID.
    /// </summary>
    protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;

    public override JobTracker CreateItem()
    {
        var tracker = base.CreateItem();
        tracker.Job.ID = Master?.ID ?? Guid.Empty;
        tracker.Job.Synchronise(Master);
        return tracker;
    }

    protected override void Reload(Filters<JobTracker> criteria, Columns<JobTracker> columns, ref SortOrder<JobTracker> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        criteria.Add(MasterDetailFilter);
        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override void CustomiseEditor(IDynamicEditorForm form, JobTracker[] items, DynamicGridColumn column, BaseEditor editor)
    {
        // The job is fixed by the master, so the Job.ID editor is never editable.
        if(string.Equals(column.ColumnName, "Job.ID"))
        {
            editor.Editable = Editable.Never;
        }
        base.CustomiseEditor(form, items, column, editor);
    }
}
