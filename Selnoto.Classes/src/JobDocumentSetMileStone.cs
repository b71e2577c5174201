/*
 * Defines the milestone entity of a job document set, with two aggregates that count a milestone's
 * kanbans and files. Those aggregates feed its Kanbans and Attachments fields, joining each
 * child's Entity.ID to the milestone's ID. DoPropertyChanged keeps the Submitted and Closed dates
 * in step with Status, stamping or clearing them as the status moves. The remaining classes
 * declare the milestone's file entity, its fixed digital form, and lookups that tie active digital
 * forms to milestones.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Counts the IDs of a milestone's kanban links, so each link adds one.
/// </summary>
public class JobDocumentSetMileStoneKanbanCount : CoreAggregate<JobDocumentSetMileStone, JobDocumentSetMileStoneKanban, Guid>
{
    public override System.Linq.Expressions.Expression<Func<JobDocumentSetMileStoneKanban, Guid>> Aggregate => x => x.ID;

    public override AggregateCalculation Calculation => AggregateCalculation.Count;

    public override Dictionary<System.Linq.Expressions.Expression<Func<JobDocumentSetMileStoneKanban, object?>>, System.Linq.Expressions.Expression<Func<JobDocumentSetMileStone, object?>>> Links
    {
        get
        {
            var result = new Dictionary<System.Linq.Expressions.Expression<Func<JobDocumentSetMileStoneKanban, object?>>, System.Linq.Expressions.Expression<Func<JobDocumentSetMileStone, object?>>>();
            // The key reads the kanban link's Entity.ID and the value reads the milestone's ID, so
            // a link counts toward the milestone it points at.
            result.Add(JobDocumentSetMileStoneFile => JobDocumentSetMileStoneFile.Entity.ID, JobDocumentSetMileStone => JobDocumentSetMileStone.ID);
            return result;
        }
    }

    /// <summary>
    /// Only kanbans whose Completed date equals DateTime.MinValue are counted, so a kanban stops
    /// counting once it gets a completion date; MinValue is also the value this file writes to
    /// clear a date.
    /// </summary>
    public override Filter<JobDocumentSetMileStoneKanban>? Filter => FilterBuilder.IsEqualTo(Filter<JobDocumentSetMileStoneKanban>.Where(x => x.Kanban.Completed), DateTime.MinValue);
}

/// <summary>
/// Counts a milestone's files through the same Entity.ID join, but with no filter, so every linked
/// file counts.
/// </summary>
public class JobDocumentSetMileStoneFileCount : CoreAggregate<JobDocumentSetMileStone, JobDocumentSetMileStoneFile, Guid>
{
    public override System.Linq.Expressions.Expression<Func<JobDocumentSetMileStoneFile, Guid>> Aggregate => x => x.ID;

    public override AggregateCalculation Calculation => AggregateCalculation.Count;

    public override Dictionary<System.Linq.Expressions.Expression<Func<JobDocumentSetMileStoneFile, object?>>, System.Linq.Expressions.Expression<Func<JobDocumentSetMileStone, object?>>> Links
    {
        get
        {
            var result = new Dictionary<System.Linq.Expressions.Expression<Func<JobDocumentSetMileStoneFile, object?>>, System.Linq.Expressions.Expression<Func<JobDocumentSetMileStone, object?>>>();
            result.Add(JobDocumentSetMileStoneFile => JobDocumentSetMileStoneFile.Entity.ID, JobDocumentSetMileStone => JobDocumentSetMileStone.ID);
            return result;
        }
    }
}

/// <summary>
/// Control an individual milestone within an Engineering Document Set
/// </summary>
[Caption("Milestones")]
[EntitySecurity(CanView = typeof(CanView<JobDocument>), CanEdit = typeof(CanEdit<JobDocument>), CanDelete = typeof(CanEdit<JobDocument>))]
public class JobDocumentSetMileStone : Entity, IRemotable, IPersistent, IOneToMany<JobDocumentSet>, IJobDocumentSetMileStone, IDataEntryInstance, ILicense<ProjectManagementLicense>
{
    /// <summary>
    /// With DeleteAction.SetNull, deleting the document set nulls this link and leaves the
    /// milestone in place; the field is shown but disabled.
    /// </summary>
    [EntityRelationship(DeleteAction.SetNull)]
    [Editable(Editable.Disabled)]
    [EditorSequence(0)]
    public JobDocumentSetLink? DocumentSet
    {
        get => GetValue<JobDocumentSetLink>(nameof(DocumentSet));
        set => SetValue(nameof(DocumentSet), value);
    }
    
    [EntityRelationship(DeleteAction.SetNull)]
    [Editable(Editable.Disabled)]
    [EditorSequence(1)]
    public JobDocumentSetMileStoneTypelink? Type
    {
        get => GetValue<JobDocumentSetMileStoneTypelink>(nameof(Type));
        set => SetValue(nameof(Type), value);
    }
    
    /// <summary>
    /// The current Revision number for multiple revision requests
    /// </summary>
    [CodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    [EditorSequence(2)]
    public string Revision
    {
        get => GetValue<string>(nameof(Revision));
        set => SetValue(nameof(Revision), value);
    }
    
    /// <summary>
    /// The responsible engineer
    /// </summary>
    [EditorSequence(3)]
    public EmployeeLink? Employee
    {
        get => GetValue<EmployeeLink>(nameof(Employee));
        set => SetValue(nameof(Employee), value);
    }
    
    /// <summary>
    /// The current status of the milestone
    /// </summary>
    [EnumLookupEditor(typeof(JobDocumentSetMileStoneStatus))]
    [EditorSequence(4)]
    public JobDocumentSetMileStoneStatus Status
    {
        get => GetValue<JobDocumentSetMileStoneStatus>(nameof(Status));
        set => SetValue(nameof(Status), value);
    }
    
    /// <summary>
    /// Job Notes when in the design state
    /// </summary>
    [NotesEditor]
    [EditorSequence(5)]
    public string[]? Notes
    {
        get => GetValue<string[]>(nameof(Notes));
        set => SetValue(nameof(Notes), value);
    }

    /// <summary>
    /// Current Watermark
    /// </summary>
    [TextBoxEditor]
    [EditorSequence(6)]
    public string Watermark
    {
        get => GetValue<string>(nameof(Watermark));
        set => SetValue(nameof(Watermark), value);
    }

    /// <summary>
    /// Expected Due Date
    /// </summary>
    [DateTimeEditor(Editable = Editable.Enabled)]
    [EditorSequence(7)]
    public DateTime Due
    {
        get => GetValue<DateTime>(nameof(Due));
        set => SetValue(nameof(Due), value);
    }

    /// <summary>
    /// Original Issue Data
    /// </summary>
    [Obsolete("Replaced with Submitted", true)]
    public DateTime Issued
    {
        // Obsolete with error set to true, so any code that reads or writes Issued fails to
        // compile; Submitted takes its place.
        get => GetValue<DateTime>(nameof(Issued));
        set => SetValue(nameof(Issued), value);
    }

    /// <summary>
    /// Date Milestone has been submitted
    /// </summary>
    [DateTimeEditor(Editable = Editable.Disabled)]
    [EditorSequence(8)]
    public DateTime Submitted
    {
        // Disabled in the editor because DoPropertyChanged fills or clears it from Status.
        get => GetValue<DateTime>(nameof(Submitted));
        set => SetValue(nameof(Submitted), value);
    }

    /// <summary>
    /// The expected Data from the client
    /// </summary>
    [DateTimeEditor(Editable = Editable.Enabled)]
    [EditorSequence(9)]
    public DateTime Expected
    {
        get => GetValue<DateTime>(nameof(Expected));
        set => SetValue(nameof(Expected), value);
    }
    
    /// <summary>
    /// The closed date of the milestone, when the status is changed to a close state
    /// </summary>
    [DateTimeEditor(Editable = Editable.Disabled)]
    [EditorSequence(10)]
    public DateTime Closed
    {
        // Like Submitted, this date is set or cleared only by status changes in DoPropertyChanged.
        get => GetValue<DateTime>(nameof(Closed));
        set => SetValue(nameof(Closed), value);
    }

    /// <summary>
    /// Holds the JobDocumentSetMileStoneFileCount result and has no editor.
    /// </summary>
    [NullEditor]
    [Aggregate(typeof(JobDocumentSetMileStoneFileCount))]
    public int Attachments
    {
        get => GetValue<int>(nameof(Attachments));
        set => SetValue(nameof(Attachments), value);
    }

    /// <summary>
    /// Holds the JobDocumentSetMileStoneKanbanCount result, which covers only uncompleted kanbans.
    /// </summary>
    [NullEditor]
    [Aggregate(typeof(JobDocumentSetMileStoneKanbanCount))]
    public int Kanbans
    {
        get => GetValue<int>(nameof(Kanbans));
        set => SetValue(nameof(Kanbans), value);
    }

    /// <summary>
    /// when the data was submitted
    /// </summary>
    [NullEditor]
    public DateTime DataEntered
    {
        get => GetValue<DateTime>(nameof(DataEntered));
        set => SetValue(nameof(DataEntered), value);
    }

    /// <summary>
    /// New milestones start as NotStarted; NotStarted matches no case in DoPropertyChanged, so it
    /// changes no dates.
    /// </summary>
    public JobDocumentSetMileStone()
    {
        Status = JobDocumentSetMileStoneStatus.NotStarted;
    }
    
    /// <summary>
    /// The base handling runs first. Only a change to Status goes further, and the switch acts on
    /// the new value alone, not the old one.
    /// </summary>
    protected override void DoPropertyChanged(string name, object? before, object? after)
    {
        base.DoPropertyChanged(name, before, after);

        if (string.Equals(name, nameof(Status)))
        {
            // A null new value is treated as Unknown. Unknown, NotStarted and any status not
            // listed below match no case and leave both dates as they are.
            switch ((JobDocumentSetMileStoneStatus)(after ?? JobDocumentSetMileStoneStatus.Unknown))
            {
                // Working statuses clear both dates, so an Approved milestone moved back to OnHold
                // loses its Submitted and Closed dates together.
                case JobDocumentSetMileStoneStatus.InProgress:
                case JobDocumentSetMileStoneStatus.OnHold:
                case JobDocumentSetMileStoneStatus.InfoRequired:
                    Submitted = DateTime.MinValue;
                    Closed = DateTime.MinValue;
                    return;
                // An existing Submitted date is kept and the current local time is used only when
                // it is empty, while Closed is cleared. For example, Rejected back to Submitted
                // reopens the milestone but keeps the first submission time.
                case JobDocumentSetMileStoneStatus.Submitted:
                    Submitted = Submitted.IsEmpty() ? DateTime.Now : Submitted;
                    Closed = DateTime.MinValue;
                    return;
                // Closing statuses fill only the dates that are empty, each with its own
                // DateTime.Now. Going straight from InProgress to Approved therefore stamps both
                // dates, while moving from Approved to Rejected keeps the dates already set.
                case JobDocumentSetMileStoneStatus.Approved:
                case JobDocumentSetMileStoneStatus.Rejected:
                case JobDocumentSetMileStoneStatus.Cancelled:
                    Submitted = Submitted.IsEmpty() ? DateTime.Now : Submitted;
                    Closed = Closed.IsEmpty() ? DateTime.Now : Closed;
                    return;
            }
        }
    }
}

/// <summary>
/// Represents a file that is pert of a DocumentSetMileStone. Examples include Notes or Inducement Requests from the Client
/// </summary>
[EntitySecurity(CanView = typeof(CanView<JobDocument>), CanEdit = typeof(CanEdit<JobDocument>), CanDelete = typeof(CanEdit<JobDocument>))]
[Caption("Files")]
public class JobDocumentSetMileStoneFile : EntityDocument<JobDocumentSetMileStoneLink>, IManyToMany<JobDocumentSetMileStone, Document>, ILicense<ProjectManagementLicense>
{
}

/// <summary>
/// The form uses the same JobDocument view and edit permissions as the milestone and its files.
/// </summary>
[EntitySecurity(CanView = typeof(CanView<JobDocument>), CanEdit = typeof(CanEdit<JobDocument>), CanDelete = typeof(CanEdit<JobDocument>))]
public class JobDocumentSetMileStoneForm : FixedEntityForm<JobDocumentSetMileStone, JobDocumentSetMileStoneLink, JobDocumentSetMileStoneForm>, IDigitalForm<JobDocumentSetMileStone>
{
    /// <summary>
    /// Prefix used for the auto-incremented numbers of these forms.
    /// </summary>
    public override string AutoIncrementPrefix() => "JDSMF";
}

/// <summary>
/// Builds the digital form filter for milestones through LookupFactory.DefineLookupFilter over
/// milestone forms keyed on their Form link, and loads only each milestone's ID.
/// </summary>
public class DigitalFormJobDocumentSetMileStoneLookup : LookupDefinitionGenerator<DigitalForm, JobDocumentSetMileStone>
{
    public override Filter<DigitalForm>? DefineFilter(JobDocumentSetMileStone[] items) =>
        LookupFactory.DefineLookupFilter<JobDocumentSetMileStoneForm, DigitalForm, DigitalFormLink>(x => x.Form, []);

    public override Columns<JobDocumentSetMileStone> DefineFilterColumns() => Columns.None<JobDocumentSetMileStone>().Add(x => x.ID);
}

public class DigitalFormJobDocumentSetMileStoneFormLookup : LookupDefinitionGenerator<DigitalForm, JobDocumentSetMileStoneForm>
{
    /// <summary>
    /// Offers only active digital forms whose AppliesTo equals the class name
    /// JobDocumentSetMileStone, and loads no form columns for the filter.
    /// </summary>
    public override Filter<DigitalForm>? DefineFilter(JobDocumentSetMileStoneForm[] items) =>
        FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.Active), true).And(x => x.AppliesTo), nameof(JobDocumentSetMileStone));

    public override Columns<JobDocumentSetMileStoneForm> DefineFilterColumns() => Columns.None<JobDocumentSetMileStoneForm>();
}

/// <summary>
/// Uses the generic digital form instance lookups for milestones and their forms, with no
/// overrides.
/// </summary>
public class JobDocumentSetMileStoneFormLookups : DigitalFormInstanceLookups<JobDocumentSetMileStone, JobDocumentSetMileStoneLink, JobDocumentSetMileStoneForm>
{
}
