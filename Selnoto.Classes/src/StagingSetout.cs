/*
 * Defines a staging setout record and a document type attached to it. Each setter returns early
 * when the value is unchanged; otherwise it stores the new value and passes the old and new values
 * to OnPropertyChanged. Five integer properties carry ComplexFormula generators that count related
 * StagingManufacturingPacket, StagingSetoutDocument and StagingSetoutForm rows joined back to this
 * record's ID, some through a filter. The static constructor registers the type with
 * JobScope.LinkScopeProperties, and the JobScope lookup narrows choices to approved scopes of the
 * record's own job. StagingSetoutDocument's Approved flag is the field the UnapprovedDocuments
 * count filters on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    [Obsolete]
    public class StagingSetout : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>, IJobScopedItem
    {
        /// <summary>
        /// Counts every StagingManufacturingPacket ID with no filter (the null argument), joining
        /// packets whose StagingSetout.ID equals this setout's ID; the Packets property points at
        /// this generator.
        /// </summary>
        private class PacketsAggregate : ComplexFormulaGenerator<StagingSetout, int>
        {
            public override IComplexFormulaNode<StagingSetout, int> GetFormula()
            {
                return Count<StagingManufacturingPacket, Guid>(x => x.Property(x => x.ID), null).
                    WithLink(x => x.StagingSetout.ID, x => x.ID);
            }
        }

        private class UnprocessedPacketsAggregate : ComplexFormulaGenerator<StagingSetout, int>
        {
            public override IComplexFormulaNode<StagingSetout, int> GetFormula()
            {
                // Uses the same join as PacketsAggregate but adds a filter on
                // ManufacturingPacket.ID, so UnprocessedPackets counts a subset of Packets; for
                // example, 10 linked packets of which 3 pass the filter give Packets 10 and
                // UnprocessedPackets 3.
                return Count<StagingManufacturingPacket, Guid>(x => x.Property(x => x.ID), Filter<StagingManufacturingPacket>.Where(x => x.ManufacturingPacket.ID).IsEqualTo(Guid.Empty)).
                    WithLink(x => x.StagingSetout.ID, x => x.ID);
            }
        }

        private class UnapprovedDocumentsAggregate : ComplexFormulaGenerator<StagingSetout, int>
        {
            public override IComplexFormulaNode<StagingSetout, int> GetFormula()
            {
                // Documents join through Entity.ID rather than a StagingSetout property, and only
                // rows with Approved false are counted, so each document whose Approved is true
                // drops out of UnapprovedDocuments.
                return Count<StagingSetoutDocument, Guid>(x => x.Property(x => x.ID), Filter<StagingSetoutDocument>.Where(x => x.Approved).IsEqualTo(false)).
                    WithLink(x => x.Entity.ID, x => x.ID);
            }
        }

        /// <summary>
        /// Overrides Created only to attach editor attributes, making it appear first and never
        /// editable; the value itself comes straight from base.Created.
        /// </summary>
        [EditorSequence(1), DateTimeEditor(Visible = Visible.Always, Editable = Editable.Never)]
        public override DateTime Created => base.Created;

        private string fbo;
        [TextBoxEditor(Editable = Editable.Always), EditorSequence(2)]
        public string Number
        {
            get { return GetValue(ref fbo); }
            set
            {
                // The ordinal comparison is case-sensitive, so changing "ab" to "AB" counts as a
                // change and notifies, while assigning identical text returns before SetValue is
                // reached.
                if (string.Equals(fbo, value, StringComparison.Ordinal)) return;
                // The old value is read through the getter before SetValue and the new one after
                // it, so OnPropertyChanged receives both; reading oldValue after SetValue would
                // report the new value twice. The other setters in this file use the same order.
                var oldValue = Number; SetValue(ref fbo, value); var newValue = Number;
                OnPropertyChanged(nameof(Number), oldValue, newValue);
            }
        }

        private JobLink fbp;
        [EditorSequence(3)]
        public JobLink Job
        {
            get { return GetValue(ref fbp); }
            set
            {
                if (Equals(fbp, value)) return;
                var oldValue = Job; SetValue(ref fbp, value); var newValue = Job;
                OnPropertyChanged(nameof(Job), oldValue, newValue);
            }
        }

        private JobLink fbq;
        /// <summary>
        /// Has its own backing field separate from Job's, so assigning Job leaves JobLink unchanged
        /// and vice versa; ObsoleteProperty names Job as its counterpart.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Job"), ObsoleteProperty("Job")]
        public JobLink JobLink
        {
            get { return GetValue(ref fbq); }
            set
            {
                if (Equals(fbq, value)) return;
                var oldValue = JobLink; SetValue(ref fbq, value); var newValue = JobLink;
                OnPropertyChanged(nameof(JobLink), oldValue, newValue);
            }
        }

        private SetoutGroupLink fbr;
        [EditorSequence(4)]
        public SetoutGroupLink Group
        {
            get { return GetValue(ref fbr); }
            set
            {
                if (Equals(fbr, value)) return;
                var oldValue = Group; SetValue(ref fbr, value); var newValue = Group;
                OnPropertyChanged(nameof(Group), oldValue, newValue);
            }
        }

        private string fbs;
        [TextBoxEditor(Visible = Visible.Never, Editable = Editable.Always), EditorSequence(5)]
        public string OriginalPath
        {
            get { return GetValue(ref fbs); }
            set
            {
                if (string.Equals(fbs, value, StringComparison.Ordinal)) return;
                var oldValue = OriginalPath; SetValue(ref fbs, value); var newValue = OriginalPath;
                OnPropertyChanged(nameof(OriginalPath), oldValue, newValue);
            }
        }

        /// <summary>
        /// OriginalCRC is the one string property the constructor does not set, so it starts at
        /// null rather than "".
        /// </summary>
        private string fbt;
        [NullEditor]
        public string OriginalCRC
        {
            get { return GetValue(ref fbt); }
            set
            {
                if (string.Equals(fbt, value, StringComparison.Ordinal)) return;
                var oldValue = OriginalCRC; SetValue(ref fbt, value); var newValue = OriginalCRC;
                OnPropertyChanged(nameof(OriginalCRC), oldValue, newValue);
            }
        }

        private string fbu;
        [TextBoxEditor(Visible = Visible.Never, Editable = Editable.Always), EditorSequence(6)]
        public string SavePath
        {
            get { return GetValue(ref fbu); }
            set
            {
                if (string.Equals(fbu, value, StringComparison.Ordinal)) return;
                var oldValue = SavePath; SetValue(ref fbu, value); var newValue = SavePath;
                OnPropertyChanged(nameof(SavePath), oldValue, newValue);
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so Number, OriginalPath and SavePath start as "" and
        /// Archived as DateTime.MinValue without any OnPropertyChanged call.
        /// </summary>
        public StagingSetout()
        {
            fbv = DateTime.MinValue;
            fbu = "";
            fbs = "";
            fbo = "";
        }

        private DateTime fbv;
        [DateTimeEditor(Editable = Editable.Always), EditorSequence(7)]
        public DateTime Archived
        {
            get { return GetValue(ref fbv); }
            set {
                // DateTime.Equals compares ticks and ignores Kind, so a one-tick difference counts
                // as a change while the same instant marked Utc versus Local does not.
                if (DateTime.Equals(fbv, value)) return;
                var oldValue = Archived; SetValue(ref fbv, value); var newValue = Archived;
                OnPropertyChanged(nameof(Archived), oldValue, newValue);
            }
        }

        private EmployeeLink fbw;
        [NullEditor]
        public EmployeeLink LockedBy
        {
            get { return GetValue(ref fbw); }
            set
            {
                if (Equals(fbw, value)) return;
                var oldValue = LockedBy; SetValue(ref fbw, value); var newValue = LockedBy;
                OnPropertyChanged(nameof(LockedBy), oldValue, newValue);
            }
        }

        /// <summary>
        /// The ComplexFormula attribute ties this value to PacketsAggregate, and NullEditor applies
        /// to it; the setter still accepts assignment and notifies like the editable properties.
        /// </summary>
        private int fbx;
        [NullEditor]
        [ComplexFormula(typeof(PacketsAggregate))]
        public int Packets
        {
            get
            {
                return GetValue(ref fbx);
            }
            set
            {
                if (fbx == value) return;
                // The integer setters pass the getter's result directly as the new value instead
                // of a local variable, which gives the same old/new pair as the pattern in Number.
                var oldValue = Packets;
                SetValue(ref fbx, value);
                OnPropertyChanged(nameof(Packets), oldValue, Packets);
            }
        }

        private int fby;
        [NullEditor]
        [ComplexFormula(typeof(UnprocessedPacketsAggregate))]
        public int UnprocessedPackets
        {
            get { return GetValue(ref fby); }
            set
            {
                if (fby == value) return;
                var oldValue = UnprocessedPackets;
                SetValue(ref fby, value);
                OnPropertyChanged(nameof(UnprocessedPackets), oldValue, UnprocessedPackets);
            }
        }

        private int fbz;
        [NullEditor]
        [ComplexFormula(typeof(UnapprovedDocumentsAggregate))]
        public int UnapprovedDocuments
        {
            get { return GetValue(ref fbz); }
            set
            {
                if (fbz == value) return;
                var oldValue = UnapprovedDocuments;
                SetValue(ref fbz, value);
                OnPropertyChanged(nameof(UnapprovedDocuments), oldValue, UnapprovedDocuments);
            }
        }

        private SetoutLink fca;
        [NullEditor]
        public SetoutLink Setout
        {
            get { return GetValue(ref fca); }
            set
            {
                if (Equals(fca, value)) return;
                var oldValue = Setout;
                SetValue(ref fca, value);
                OnPropertyChanged(nameof(Setout), oldValue, Setout);
            }
        }

        private KanbanLink fcb;
        [NullEditor]
        public KanbanLink Task
        {
            get { return GetValue(ref fcb); }
            set
            {
                if (Equals(fcb, value)) return;
                var oldValue = Task;
                SetValue(ref fcb, value);
                OnPropertyChanged(nameof(Task), oldValue, Task);
            }
        }

        /// <summary>
        /// Counts all StagingSetoutForm rows whose Parent.ID equals this setout's ID; this is the
        /// total behind Forms.
        /// </summary>
        private class FormsAggregate : ComplexFormulaGenerator<StagingSetout, int>
        {
            public override IComplexFormulaNode<StagingSetout, int> GetFormula()
            {
                return Count<StagingSetoutForm, Guid>(x => x.Property(x => x.ID), null).
                    WithLink(x => x.Parent.ID, x => x.ID);
            }
        }

        private class OpenFormsAggregate : ComplexFormulaGenerator<StagingSetout, int>
        {
            public override IComplexFormulaNode<StagingSetout, int> GetFormula()
            {
                // Counts only forms whose FormCompleted equals DateTime.MinValue, the same value
                // the constructor gives Archived, so OpenForms is a subset of Forms; for example,
                // 4 linked forms with one FormCompleted set to another value give Forms 4 and
                // OpenForms 3.
                return Count<StagingSetoutForm, Guid>(x => x.Property(x => x.ID), Filter<StagingSetoutForm>.Where(x => x.FormCompleted).IsEqualTo(DateTime.MinValue)).
                    WithLink(x => x.Parent.ID, x => x.ID);
            }
        }

        private int fcc;
        [NullEditor]
        [ComplexFormula(typeof(FormsAggregate))]
        public int Forms
        {
            get { return GetValue(ref fcc); }
            set
            {
                if (fcc == value) return;
                var oldValue = Forms;
                SetValue(ref fcc, value);
                OnPropertyChanged(nameof(Forms), oldValue, Forms);
            }
        }

        private int fcd;
        [NullEditor]
        [ComplexFormula(typeof(OpenFormsAggregate))]
        public int OpenForms
        {
            get { return GetValue(ref fcd); }
            set
            {
                if (fcd == value) return;
                var oldValue = OpenForms;
                SetValue(ref fcd, value);
                OnPropertyChanged(nameof(OpenForms), oldValue, OpenForms);
            }
        }

        /// <summary>
        /// Runs once before the type is first used. The call is written fully qualified because
        /// inside this class the bare name JobScope would bind to the JobScope property, not the
        /// type.
        /// </summary>
        static StagingSetout()
        {
            Selnoto.Classes.JobScope.LinkScopeProperties<StagingSetout>();
        }

        private JobScopeLink fce;
        [LookupDefinition(typeof(JobScopeLookup))]
        public JobScopeLink JobScope
        {
            get { return GetValue(ref fce); }
            set
            {
                if (Equals(fce, value)) return;
                var oldValue = JobScope; SetValue(ref fce, value); var newValue = JobScope;
                OnPropertyChanged(nameof(JobScope), oldValue, newValue);
            }
        }

        /// <summary>
        /// Supplies the choices for the JobScope property: DefineFilter builds a filter over
        /// JobScope rows from the records being edited, and DefineFilterColumns declares which of
        /// their columns that filter reads.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, StagingSetout>
        {
            public override Filter<JobScope> DefineFilter(StagingSetout[] items)
            {
                // The property pattern matches only a non-null array of length one, so a null
                // array, an empty one, or several records selected together all leave item null.
                var item = items is { Length: 1 } 
                    ? items[0] 
                    : null;

                if (item != null)
                {
                    // With one record selected, only scopes of the same job whose Status.Approved
                    // is true are offered; for example, a setout on job A sees only the approved
                    // scopes of job A.
                    return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(item.Job.ID)
                        .And(x => x.Status.Approved).IsEqualTo(true);
                }
                else
                {
                    // With no single record there is no one job to match, so no scope is offered.
                    return Filter.None<JobScope>();
                }
            }

            public override Columns<StagingSetout> DefineFilterColumns()
            {
                // Job.ID is the only column listed, matching the one field DefineFilter reads from
                // the item.
                return Columns.None<StagingSetout>().Add(x => x.Job.ID);
            }
        }
    }

    /// <summary>
    /// All three permissions use StagingSetout's checks rather than the document type's: viewing
    /// needs CanView, while both editing and deleting need CanEdit on StagingSetout.
    /// </summary>
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingSetout>), CanEdit = typeof(CanEdit<StagingSetout>), CanDelete = typeof(CanEdit<StagingSetout>))]
    public class StagingSetoutDocument : EntityDocument<StagingSetoutLink>, ILicense<ManufacturingLicense>, IOneToMany<StagingSetout>
    {

        /// <summary>
        /// UnapprovedDocumentsAggregate filters on this flag, so each document left false counts
        /// toward its parent setout's UnapprovedDocuments.
        /// </summary>
        private bool fcv;
        [CheckBoxEditor]
        public bool Approved
        {
            get { return GetValue(ref fcv); }
            set
            {
                if (fcv == value) return;
                var oldValue = Approved; SetValue(ref fcv, value); var newValue = Approved;
                OnPropertyChanged(nameof(Approved), oldValue, newValue);
            }
        }
    }
}
