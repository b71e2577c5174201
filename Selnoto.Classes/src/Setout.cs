using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// A Setout defines an upcoming job, or part thereof.
/// </summary>
[EntitySecurity(CanView = typeof(CanView<SetoutGroup>), CanEdit = typeof(CanEdit<SetoutGroup>), CanDelete = typeof(CanEdit<SetoutGroup>))]
[UserTracking(typeof(ManufacturingPacket))]
public class Setout : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>, IJobScopedItem, IProblems<ManagedProblem>
{
    /// <summary>
    /// Number, Description and DueDate are registered as the default columns for Setout.
    /// </summary>
    static Setout()
    {
        DefaultColumns.Add<Setout>(x => x.Number);
        DefaultColumns.Add<Setout>(x => x.Description);
        DefaultColumns.Add<Setout>(x => x.DueDate);
    }

    /// <summary>
    /// The creation date of the Setout.
    /// </summary>
    [EditorSequence(1)]
    [DateTimeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
    public override DateTime Created => base.Created;
    
    /// <summary>
    /// The unique code editor is hidden but enabled, and the column is required, so every saved
    /// Setout carries a Number.
    /// </summary>
    private string fNumber;
    /// <summary>
    /// A self-assigned unique identifier for a Setout.
    /// </summary>
    [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.Enabled)]
    [EditorSequence(2)]
    [RequiredColumn]
    public string Number
    {
        get => GetValue(ref fNumber, nameof(Number));
        set => SetValue(ref fNumber, nameof(Number), value);
    }

    private JobLink fJob;
    /// <summary>
    /// A link to the Job this Setout belongs to.
    /// </summary>
    [EntityRelationship(DeleteAction.Cascade)]
    [EditorSequence(3)]
    public JobLink Job
    {
        get => GetValue(ref fJob, nameof(Job));
        set => SetValue(ref fJob, nameof(Job), value);
    }

    /// <summary>
    /// This is kept only for the obsolete mapping to Job. New code should read and write Job.
    /// </summary>
    private JobLink fJobLink;
    /// <summary>
    /// Reference to the Job this Setout belongs to.
    /// </summary>
    [Obsolete("Replaced with Job")]
    [NullEditor]
    [ObsoleteProperty(nameof(Job))]
    public JobLink JobLink
    {
        get => GetValue(ref fJobLink, nameof(JobLink));
        set => SetValue(ref fJobLink, nameof(JobLink), value);
    }

    private SetoutGroupLink fGroup;
    /// <summary>
    /// A Setout Group for this Setout.
    /// </summary>
    [EditorSequence(4)]
    public SetoutGroupLink Group
    {
        get => GetValue(ref fGroup, nameof(Group));
        set => SetValue(ref fGroup, nameof(Group), value);
    }
    
    private string fDescription;
    /// <summary>
    /// A short descriptive title for the Setout.
    /// </summary>
    [MemoEditor]
    [EditorSequence(5)]
    public string Description
    {
        get => GetValue(ref fDescription, nameof(Description));
        set => SetValue(ref fDescription, nameof(Description), value);
    }

    private DateTime fDueDate;
    /// <summary>
    /// The date that the Setout is due to be completed.
    /// </summary>
    [EditorSequence(6)]
    public DateTime DueDate
    {
        get => GetValue(ref fDueDate, nameof(DueDate));
        set => SetValue(ref fDueDate, nameof(DueDate), value);
    }

    private JobStageLink fJobStage;
    /// <summary>
    /// A reference to the JobStage the Setout belongs to.
    /// </summary>
    [LookupDefinition(typeof(JobStageLookup))]
    [EditorSequence(7)]
    public JobStageLink JobStage
    {
        get => GetValue(ref fJobStage, nameof(JobStage));
        set => SetValue(ref fJobStage, nameof(JobStage), value);
    }
    
    /// <summary>
    /// Status is disabled in the editor and marked loggable, so changes come from code rather than
    /// direct user edits.
    /// </summary>
    private SetoutStatus fStatus;
    /// <summary>
    /// The current status of the Setout.
    /// </summary>
    [EditorSequence(8)]
    [Editable(Editable.Disabled)]
    [LoggableProperty]
    public SetoutStatus Status
    {
        get => GetValue(ref fStatus, nameof(Status));
        set => SetValue(ref fStatus, nameof(Status), value);
    }

    /// <summary>
    /// The Problem value is shown under the "Issues" editor group.
    /// </summary>
    private ManagedProblem fProblem;
    /// <summary>
    /// An associated problem for this Setout.
    /// </summary>
    [EditorSequence("Issues", 1)]
    public ManagedProblem Problem
    {
        get => GetValue(ref fProblem, nameof(Problem));
        set => SetValue(ref fProblem, nameof(Problem), value);
    }

    private JobScopeLink fJobScope;

    /// <summary>
    /// A reference to the JobScope the Setout belongs to.
    /// </summary>
    [LookupDefinition(typeof(JobScopeLookup))]
    public JobScopeLink JobScope
    {
        get => GetValue(ref fJobScope, nameof(JobScope));
        set => SetValue(ref fJobScope, nameof(JobScope), value);
    }

    private class JobStageLookup : LookupDefinitionGenerator<JobStage, Setout>
    {
        public override Filter<JobStage> DefineFilter(Setout[] items)
        {
            // Stage choices only narrow to a job when exactly one Setout is being edited. With
            // zero or several selected, the shared job is ambiguous, so the filter falls back to
            // an ID test against Guid.Empty.
            if (items.Length == 1)
            {
                // Header stages are excluded, so a Setout can only be placed on a non-header stage
                // of its own job.
                return Filter<JobStage>.Where(x => x.Job.ID).IsEqualTo(items.First().Job.ID)
                       .And(x => x.IsHeader).IsEqualTo(false);
            }

            return Filter<JobStage>.Where(x => x.ID).IsEqualTo(Guid.Empty);
        }

        public override Columns<Setout> DefineFilterColumns()
        {
            // Job.ID must be loaded on the Setout for DefineFilter to read it. Removing this
            // column leaves items.First().Job.ID unpopulated when the lookup is built.
            return Columns.None<Setout>().Add(x => x.Job.ID);
        }
    }

    private class JobScopeLookup : LookupDefinitionGenerator<JobScope, Setout>
    {
        public override Filter<JobScope> DefineFilter(Setout[] items)
        {
            // The property pattern also covers a null array. Only a single selected Setout yields
            // a job-scoped filter.
            var item = items is { Length: 1 } ? items[0] : null; 
            if (item is not null)
            {
                // Only scopes of the Setout's own job whose status is approved are offered.
                return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(item.Job.ID)
                       .And(x => x.Status.Approved).IsEqualTo(true);
            }
            
            // With no single Setout to scope by, the lookup offers no scopes at all.
            return Filter.None<JobScope>();
        }

        public override Columns<Setout> DefineFilterColumns()
        {
            // Job.ID is required by DefineFilter above, as in the stage lookup.
            return Columns.None<Setout>().Add(x => x.Job.ID);
        }
    }
    
    /// <summary>
    /// The number of packets associated with this Setout.
    /// </summary>
    [NullEditor]
    [ComplexFormula(typeof(PacketsAggregate))]
    public int Packets {
        get => GetValue(ref fPackets, nameof(Packets));
        set => SetValue(ref fPackets, nameof(Packets), value);
    }

    private int fPackets;
    
    private class PacketsAggregate : ComplexFormulaGenerator<Setout, int>
    {
        public override IComplexFormulaNode<Setout, int> GetFormula()
        {
            // Counts every ManufacturingPacket whose Setout.ID matches this Setout's ID, whatever
            // its approval state. UnapprovedPackets is therefore never greater than this.
            return Count<ManufacturingPacket, Guid>(x => x.Property(x => x.ID))
                .WithLink(x => x.Setout.ID, x => x.ID);

        }
        
    }

    /// <summary>
    /// The number of un-processed packets with this Setout.
    /// </summary>
    [NullEditor]
    [ComplexFormula(typeof(UnprocessedPacketsAggregate))]
    public int UnapprovedPackets {
        get => GetValue(ref fUnprocessedPackets, nameof(UnapprovedPackets));
        set => SetValue(ref fUnprocessedPackets, nameof(UnapprovedPackets), value);
    }

    private int fUnprocessedPackets;
    
    private class UnprocessedPacketsAggregate : ComplexFormulaGenerator<Setout, int>
    {
        public override IComplexFormulaNode<Setout, int> GetFormula()
        {
            // A packet counts as unapproved while its Approved date is still DateTime.MinValue.
            // Setting any real date removes it from this count.
            return Count<ManufacturingPacket, Guid>(
                    x => x.Property(x => x.ID),
                    Filter<ManufacturingPacket>.Where(x => x.Approved).IsEqualTo(DateTime.MinValue))
                .WithLink(x => x.Setout.ID, x => x.ID);
        }
    }

    /// <summary>
    /// The number of forms associated with this Setout.
    /// </summary>
    [NullEditor]
    [ComplexFormula(typeof(FormsAggregate))]
    public int Forms {
        get => GetValue(ref fForms, nameof(Forms));
        set => SetValue(ref fForms, nameof(Forms), value);
    }
    
    private int fForms;
    
    private class FormsAggregate : ComplexFormulaGenerator<Setout, int>
    {
        public override IComplexFormulaNode<Setout, int> GetFormula()
        {
            // Forms are linked through Parent.ID, not a Setout property.
            return Count<SetoutForm, Guid>(x => x.Property(x => x.ID))
                .WithLink(x => x.Parent.ID, x => x.ID);
        }
    }

    /// <summary>
    /// The number of uncompleted forms associated with this Setout
    /// </summary>
    [NullEditor]
    [ComplexFormula(typeof(OpenFormsAggregate))]
    public int OpenForms {
        get => GetValue(ref fOpenForms, nameof(OpenForms));
        set => SetValue(ref fOpenForms, nameof(OpenForms), value);
    }

    private int fOpenForms;
    
    private class OpenFormsAggregate : ComplexFormulaGenerator<Setout, int>
    {
        public override IComplexFormulaNode<Setout, int> GetFormula()
        {
            // A form stays open until FormCompleted holds a date other than DateTime.MinValue.
            // This count is a subset of Forms.
            return Count<SetoutForm, Guid>(x => x.Property(x => x.ID), Filter<SetoutForm>.Where(x => x.FormCompleted).IsEqualTo(DateTime.MinValue))
                .WithLink(x => x.Parent.ID, x => x.ID);
        }
    }

    /// <summary>
    /// The number of active (non-superseded) documents associated with this Setout.
    /// </summary>
    [NullEditor]
    [ComplexFormula(typeof(ActiveDocumentsAggregate))]
    public int ActivateDocuments {
        get => GetValue(ref fActiveDocuments, nameof(ActivateDocuments));
        set => SetValue(ref fActiveDocuments, nameof(ActivateDocuments), value);
    }

    private int fActiveDocuments;
    
    private class ActiveDocumentsAggregate : ComplexFormulaGenerator<Setout, int>
    {
        public override IComplexFormulaNode<Setout, int> GetFormula()
        {
            // Documents are linked through Entity.ID. A document counts as active while Superceded
            // is still DateTime.MinValue.
            return Count<SetoutDocument, Guid>(x => x.Property(x => x.ID), Filter<SetoutDocument>.Where(x => x.Superceded).IsEqualTo(DateTime.MinValue))
                .WithLink(x => x.Entity.ID, x => x.ID);
        }
    }

    /// <summary>
    /// An alternative reference or name for the Setout.
    /// </summary>
    [Obsolete("Supreceded by ManufacturingPacket.Serial")]
    [NullEditor]
    public string Reference {
        get => GetValue(ref fReference, nameof(Reference));    
        set => SetValue(ref fReference, nameof(Reference), value);
    }
    
    private string fReference;
    
    /// <summary>
    /// A description of the location where the Setout is, or is going to be used on-site.
    /// </summary>
    [Obsolete("Superceded by ManufacturingPacket.Location")]
    [NullEditor]
    public string Location {
        get => GetValue(ref fLocation, nameof(Location));    
        set => SetValue(ref fLocation, nameof(Location), value);
    }
    
    private string fLocation;
    
    /// <summary>
    /// Returns a string representation of the Setout.
    /// </summary>
    /// <returns>The self-assigned Setout Number and Reference, formatted as (Number: Reference).</returns>
    public override string ToString()
    {
        // Reference is obsolete and may be empty. For example, Number "S100" with no Reference
        // gives "S100: ".
        return $"{Number}: {Reference}";
    }
}
