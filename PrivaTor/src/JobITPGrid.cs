/*
 * Shows and edits the ITP records of one Job as a detail grid under a Job master. Every reload
 * filters on the master's ID, and new or imported rows are linked to that master. Each row's end
 * menu offers digital form entries, and selected rows can feed a data model keyed by their IDs.
 */
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

public class JobITPGrid : DynamicDataGrid<JobITP>, IMasterDetailControl<Job, JobITP>, IDataModelSource
{
    public Job? Master { get; set; }
    
    public JobITPGrid()
    {
        ActionColumns.Add(new DynamicMenuColumn(BuildMenu){ Position = DynamicActionColumnPosition.End});
    }
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.SelectColumns = true;
        options.AddRows = true;
        options.ImportData = true;
        options.FilterRows = true;
        options.MultiSelect = true;
        options.EditRows = true;
        options.DeleteRows = true;
    }

    /// <summary>
    /// An unset master, or one with an empty ID, gives a filter that matches nothing, so no rows
    /// load instead of every ITP.
    /// </summary>
    public Filter<JobITP> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty ? 
        FilterBuilder.IsEqualTo<JobITP, Guid>(Filter<JobITP>.Where(x => x.Job.ID), Master!.ID) : 
        new Filter<JobITP>().None();

    public event DataModelUpdateEvent? OnUpdateDataModel;
    public string SectionName => "Job ITPs";
    /// <summary>
    /// Builds a model over exactly the selected rows' IDs and passes null for the other two
    /// arguments.
    /// </summary>
    public DataModel DataModel(Selection selection)
    {
        var IDs = ExtractValues(x => x.ID, selection).ToArray();
        return new BaseDataModel<JobITP>(Filter<JobITP>.Where(x => x.ID).InList(IDs), null, null);
    }

    private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
    {
        // Without a row there is no ITP to attach forms to, so the menu gets no items.
        if (row == null)
            return;
        
        DynamicGridUtils.PopulateFormMenu<JobITPForm, JobITP, JobITPLink>(column.AddItem("Digital Forms", Lucide.clipboard_list),
            row.Get<JobITP, Guid>(x => x.ID), () => row.ToObject<JobITP>());

    }

    protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;

    public override JobITP CreateItem()
    {
        var itp = base.CreateItem();
        // Copies the master's ID and details into the job link. A new Job is synchronised when
        // Master is null.
        itp.Job.ID = Master?.ID ?? Guid.Empty;
        itp.Job.Synchronise(Master ?? new Job());
        return itp;
    }

    protected override bool CustomiseImportItem(JobITP item)
    {
        // Imported rows get the same job link as new ones, which overwrites any job ID the
        // imported item carried.
        item.Job.ID = Master?.ID ?? Guid.Empty;
        item.Job.Synchronise(Master ?? new Job());
        return base.CustomiseImportItem(item);
    }

    protected override void Reload(Filters<JobITP> criteria, Columns<JobITP> columns, ref SortOrder<JobITP> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        criteria.Add(MasterDetailFilter);
        base.Reload(criteria, columns, ref sort, token, action);
    }
}
