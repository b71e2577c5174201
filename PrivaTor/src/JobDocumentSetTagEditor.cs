/*
 * Lists and edits tags of one tag type, either for a single job or for the global set, where the
 * job ID is empty. Setting JobID picks the view: an empty or full GUID hides the toggle button and
 * forces global view. The button flips between the two views, Reload filters by type and current
 * scope, and CreateItem stamps new tags to match.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Editors;

using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor;

public class JobDocumentSetTagEditor : DynamicDataGrid<JobDocumentSetTag>
{
    public JobDocumentSetTagType TagType { get; set; }

    private bool _viewglobal;
    private Guid _jobid;
    public Guid JobID
    {
        get => _jobid;
        set
        {
            _jobid = value;
            _viewbutton.Visibility = value == Guid.Empty || value == CoreUtils.FullGuid ? Visibility.Collapsed : Visibility.Visible;
            // A full GUID counts as no specific job, so only global tags can be viewed.
            _viewglobal = value == Guid.Empty || value == CoreUtils.FullGuid;
        }
    }

    private Button _viewbutton;

    public JobDocumentSetTagEditor() : base()
    {
        _viewbutton = AddButton("Global Tags", null, _viewbuttonClick);
        JobID = Guid.Empty;
    }

    private bool _viewbuttonClick(Button sender, CoreRow[] rows)
    {
        _viewglobal = !_viewglobal;
        UpdateButton(_viewbutton, null, _viewglobal ? "Job Tags" : "Global Tags");
        return true;
    }

    protected override void Reload(Filters<JobDocumentSetTag> criteria, Columns<JobDocumentSetTag> columns, ref SortOrder<JobDocumentSetTag> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {

        criteria.Add(FilterBuilder.IsEqualTo(Filter<JobDocumentSetTag>.Where(c => c.Type), TagType));
        // Global tags are stored with an empty job ID, so global view filters on Guid.Empty.
        criteria.Add(FilterBuilder.IsEqualTo(Filter<JobDocumentSetTag>.Where(c => c.Job.ID), _viewglobal ? Guid.Empty : JobID));

        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override JobDocumentSetTag CreateItem()
    {
        var item = base.CreateItem();
        item.Type = TagType;
        // New tags go to the global set unless a real job is being viewed.
        item.Job.ID = _viewglobal || JobID == Guid.Empty || JobID == CoreUtils.FullGuid ? Guid.Empty : JobID;
        return item;
    }

}
