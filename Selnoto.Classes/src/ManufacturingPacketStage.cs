/*
 * Defines one stage of a manufacturing packet as a persisted entity: a numbered step with section,
 * station, timing, quality fields and a digital form record. Stage numbers come from the
 * auto-increment methods, which name Number as the target field and give its prefix, format and
 * starting value. Parent ties the stage to its ManufacturingPacket and backs the one-to-many and
 * form-instance roles through ParentID, ParentType and CreateDataModel. Init hooks the current
 * section link so that edits to it are copied into SectionID and Section. Several older properties
 * forward to, or sit beside, their replacements so both names stay readable.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing, editing and deleting a stage are all checked against permissions on the owning
    /// ManufacturingPacket, and deletion reuses the edit check rather than a separate delete check.
    /// </summary>
    [Caption("Stages")]
    [UserTracking(typeof(ManufacturingPacket))]
    [EntitySecurity(CanView = typeof(CanView<ManufacturingPacket>),
                    CanEdit = typeof(CanEdit<ManufacturingPacket>),
                    CanDelete = typeof(CanEdit<ManufacturingPacket>))]
    public class ManufacturingPacketStage : Entity, IRemotable, IPersistent, ISequenceable, IOneToMany<ManufacturingPacket>, IDigitalForm<ManufacturingPacket>, IDigitalFormInstance<ManufacturingPacketLink>, ILicense<ManufacturingLicense>, IStringAutoIncrement<ManufacturingPacketStage>
    {
        #region AutoIncrement

        /// <summary>
        /// Returns an expression that selects Number, so the auto-increment logic knows which
        /// string field to fill.
        /// </summary>
        public Expression<Func<ManufacturingPacketStage, String>> AutoIncrementField()
        {
            return x => x.Number;
        }

        public String AutoIncrementPrefix()
        {
            return "MS";
        }

        /// <summary>
        /// Pads the counter to at least six digits: 42 formats as "000042", while 1234567 stays
        /// "1234567" because D6 sets only a minimum width. The method is virtual so a subclass can
        /// change it.
        /// </summary>
        public virtual String AutoIncrementFormat()
        {
            return "{0:D6}";
        }

        /// <summary>
        /// Starting value for the counter, which the format above renders as "000001".
        /// </summary>
        public int AutoIncrementDefault()
        {
            return 1;
        }

        public Filter<ManufacturingPacketStage> AutoIncrementFilter()
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Runs base Init first, then subscribes to PropertyEdited on the section link held at that
        /// moment, so the handler fires for edits to that particular link object.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            ManufacturingSection.PropertyEdited += ManufacturingSectionLink_PropertyChanged;
        }

        /// <summary>
        /// Kept for older callers and reads and writes the same value as Parent.
        /// </summary>
        [NullEditor]
        [ObsoleteProperty("ManufacturingPacket")]
        [Obsolete("Replaced with Parent")]
        public ManufacturingPacketLink ManufacturingPacketLink
        {
            get => Parent;
            // The setter writes through to Parent, so the old name and Parent always stay one
            // field.
            set => Parent = value;
        }

        /// <summary>
        /// Filled through the auto-increment methods above, which is why editing is disabled.
        /// </summary>
        [EditorSequence(1)]
        [CodeEditor(Editable = Editable.Disabled)]
        public String Number
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        [EditorSequence(2)]
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String Description
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingSectionLink ManufacturingSection
        {
            get => GetValue<ManufacturingSectionLink>();
            // Captures the old value before Set so the notification can carry both old and new
            // values. The notification is raised only when Set returns true, and it uses the
            // obsolete name ManufacturingSectionLink, so listeners watching that name still see
            // the change.
            set
            {
                var before = ManufacturingSection;
                if (Set(value))
                    OnPropertyChanged(nameof(ManufacturingSectionLink), before, value);
            }
        }

        /// <summary>
        /// Forwards both ways to ManufacturingSection, so a write here also raises the notification
        /// from that setter.
        /// </summary>
        [ObsoleteProperty("ManufacturingSection")]
        [Obsolete("Replaced by ManufacturingSection")]
        public ManufacturingSectionLink ManufacturingSectionLink
        {
            get => ManufacturingSection;
            set => ManufacturingSection = value;
        }

        [TimeOfDayEditor]
        public TimeSpan Time
        {
            get => GetValue<TimeSpan>();
            set => SetValue(value);
        }

        public double PercentageComplete
        {
            get => GetValue<double>();
            set => SetValue(value);
        }

        /// <summary>
        /// Carries a Formula attribute naming ManufacturingPacketStagePercentageRemaining, as
        /// TimeRemaining below does with its own formula type.
        /// </summary>
        [NullEditor]
        [Formula(typeof(ManufacturingPacketStagePercentageRemaining))]
        public double PercentageRemaining
        {
            get => GetValue<double>();
            set => SetValue(value);
        }

        [TimeOfDayEditor(Editable = Editable.Hidden)]
        [Formula(typeof(ManufacturingPacketStageTimeRemaining))]
        public TimeSpan TimeRemaining
        {
            get => GetValue<TimeSpan>();
            set => SetValue(value);
        }

        public SequenceType SequenceType
        {
            get => GetValue<SequenceType>();
            set => SetValue(value);
        }

        [IntegerEditor]
        public int Station
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        public DateTime Started
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        public DateTime Completed
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        [MemoEditor(Editable = Editable.Hidden)]
        public String QualityChecks
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        /// <summary>
        /// Section and SectionID hold copies of the linked section's Name and ID, written by
        /// ManufacturingSectionLink_PropertyChanged.
        /// </summary>
        [TextBoxEditor(Editable = Editable.Hidden)]
        public String Section
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        [SecondaryIndex]
        [NullEditor]
        public Guid SectionID
        {
            get => GetValue<Guid>();
            set => SetValue(value);
        }

        [EnumLookupEditor(typeof(QualityStatus), Editable = Editable.Hidden)]
        public QualityStatus QualityStatus
        {
            get => GetValue<QualityStatus>();
            set => SetValue(value);
        }

        [MemoEditor]
        public String QualityNotes
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any compiled reference to QAForm fails to
        /// build; only access by name or reflection still reaches it.
        /// </summary>
        [NullEditor]
        [ObsoleteProperty("Form")]
        [Obsolete("Being Replaced by Form", true)]
        public QAFormLink QAForm
        {
            get => GetValue<QAFormLink>();
            set => SetValue(value);
        }

        public DigitalFormLink Form
        {
            get => GetValue<DigitalFormLink>();
            set => SetValue(value);
        }

        /// <summary>
        /// Has a cascade relationship to the owning packet. The setter mirrors
        /// ManufacturingSection: it notifies under the obsolete name ManufacturingPacketLink, and
        /// only when Set reports a change.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingPacketLink Parent
        {
            get => GetValue<ManufacturingPacketLink>();
            set
            {
                var before = Parent;
                if (Set(value))
                    OnPropertyChanged(nameof(ManufacturingPacketLink), before, value);
            }
        }

        /// <summary>
        /// Dereferences Parent directly, so calling it with no Parent assigned throws a
        /// NullReferenceException.
        /// </summary>
        public Guid ParentID()
        {
            return Parent.ID;
        }

        /// <summary>
        /// Fixed to ManufacturingPacket to match the IOneToMany type argument, whether or not
        /// Parent is set.
        /// </summary>
        public Type ParentType()
        {
            return typeof(ManufacturingPacket);
        }

        [NullEditor]
        [Obsolete("Being Replaced by FormData")]
        public String QAData
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        [NullEditor]
        public String FormData
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        [NullEditor]
        public String BlobData
        {
            get => GetValue<String>();
            set => SetValue(value);
        }

        [NullEditor]
        [Obsolete("Being Replaced by FormCompleted")]
        public DateTime QACompleted
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        public DateTime FormStarted
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        public TimeSpan FormOpen
        {
            get => GetValue<TimeSpan>();
            set => SetValue(value);
        }

        public DateTime FormCompleted
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        public DateTime FormProcessed
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        public DateTime FormCancelled
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        [NullEditor]
        [Obsolete("Being Replaced by FormCompletedBy")]
        public UserLink QACompletedBy
        {
            get => GetValue<UserLink>();
            set => SetValue(value);
        }

        public UserLink FormCompletedBy
        {
            get => GetValue<UserLink>();
            set => SetValue(value);
        }

        public IDigitalFormDataModel CreateDataModel(DigitalFormVariable[] variables, Entity parent = null)
        {
            // Closes DigitalFormDataModel over ManufacturingPacket, ManufacturingPacketLink and
            // the runtime type, so a subclass gets a model typed to itself.
            var type = typeof(DigitalFormDataModel<,,>).MakeGenericType(typeof(ManufacturingPacket), typeof(ManufacturingPacketLink), GetType());
            // When a parent entity is supplied, the model receives the entity objects. Otherwise
            // it receives only Parent.ID and this stage's ID, which requires Parent to be set.
            // Activator chooses the constructor whose parameters match these argument types.
            if (parent != null)
            {
                return Activator.CreateInstance(type, parent, this, variables) as IDigitalFormDataModel;
            }
            return Activator.CreateInstance(type, Parent.ID, ID, variables) as IDigitalFormDataModel;
        }

        [NullEditor]
        public Location Location
        {
            get => GetValue<Location>();
            set => SetValue(value);
        }

        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>();
            set => SetValue(value);
        }
        

        /// <summary>
        /// Backing fields that the constructor initialises; the properties themselves read and
        /// write through GetValue and SetValue.
        /// </summary>
        private String _number;
        private String _description;
        private ManufacturingSectionLink _manufacturingSection;
        private TimeSpan _time;
        private Double _percentageComplete;
        private Double _percentageRemaining;
        private TimeSpan _timeRemaining;
        private SequenceType _sequenceType;
        private Int32 _station;
        private DateTime _started;
        private DateTime _completed;
        private String _qualityChecks;
        private String _section;
        private Guid _sectionID;
        private QualityStatus _qualityStatus;
        private String _qualityNotes;
        private QAFormLink _qaForm;
        private DigitalFormLink _form;
        private ManufacturingPacketLink _parent;
        private String _qaData;
        private String _formData;
        private String _blobData;
        private DateTime _qaCompleted;
        private DateTime _formStarted;
        private TimeSpan _formOpen;
        private DateTime _formCompleted;
        private DateTime _formProcessed;
        private DateTime _formCancelled;
        private UserLink _qaCompletedBy;
        private UserLink _formCompletedBy;
        private Location _location;
        private Int64 _sequence;

        /// <summary>
        /// Ignores which property changed and refreshes both copies from the current
        /// ManufacturingSection on every edit event.
        /// </summary>
        private void ManufacturingSectionLink_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SectionID = ManufacturingSection.ID;
            Section = ManufacturingSection.Name;
        }

        /// <summary>
        /// Starts form timing at TimeSpan.Zero and DateTime.MinValue, and sets the quality text
        /// fields to empty strings rather than null.
        /// </summary>
        public ManufacturingPacketStage() : base()
        {
            _formOpen = TimeSpan.Zero;
            _formStarted = DateTime.MinValue;
            _qualityNotes = "";
            _qualityChecks = "";
        }
    }
}
