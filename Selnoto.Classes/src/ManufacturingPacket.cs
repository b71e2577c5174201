/*
 * Describes one manufacturing packet as an entity: its setout, template, dimensions, staging
 * dates, problem and hold state. Most properties are stored through GetValue and SetValue and
 * announced with OnPropertyChanged carrying the old and new values. Some obsolete properties read
 * through to a newer property; others are marked obsolete but still stored. Nested lookup classes
 * narrow the choices for setout, ITP, job stage and packet stage to the selected packet's job or
 * to its own stages. The static Progress and Regress methods move packets forward or back through
 * their ManufacturingPacketStage records, changing those stage objects in place. They then
 * recompute Issued, Completed and, on regress, DueDate.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[UserTracking("Manufacturing")]
[Caption("Manufacturing")]
public class ManufacturingPacket : Entity, IPersistent, IRemotable, IOneToMany<Setout>, ILicense<ManufacturingLicense>, IIssues, IProblems<ManagedProblem>
{
    /// <summary>
    /// Backing fields for the properties below. Apart from the constructor's defaults, they are
    /// read and written through GetValue and SetValue, except _barcodetype, which BarcodeType reads
    /// and assigns directly.
    /// </summary>
    private string _title;
    private string _serial;
    private SetoutLink _setout;
    private JobITPLink _itp;
    private string _location;
    private int _quantity;
    private int _barcodeQty;
    private DateTime _dueDate;
    private PDFDocumentLink _drawing;
    private string _watermark;
    private double _height;
    private double _width;
    private double _length;
    private DateTime _approved;
    private ManufacturingTemplateGroupLink _templateGroup;
    private ManufacturingTemplateLink _manufacturingTemplate;
    private DateTime _issued;
    private bool _priority;
    private bool _distributed;
    private string _trolleys;
    private DateTime _barcodePrinted;
    private DateTime _completed;
    private DateTime _archived;
    private string _issues;
    private ManagedProblem _problem;
    private bool _onHold;
    private double _area;
    private double _volume;
    private TimeSpan _time;
    private TimeSpan _timeRemaining;
    private TimeSpan _actualTime;
    private ManufacturingPacketStageLink _stage;
    private QAFormLink _qaForm;
    private JobStageLink _jobstage;
    private PurchaseOrderItemLink _orderItem;
    private DateTime _estimatedDate;
    private string _code;
    private string _group;
    private bool _groupedBarcode;
    private BarcodeType _barcodetype;
    private string _reference;
    private string _description;
    private Guid _manufacturingItemID;
    private string _template;
    private JobLink _joblink;

    [TextBoxEditor]
    [EditorSequence(1)]
    public string Title
    {
        get => GetValue<string>(ref _title);
        set
        {
            // The early return skips SetValue and the change event when nothing changed.
            // string.Equals here is an ordinal, case-sensitive comparison, so changing only the
            // letter case still counts as a change and raises the event.
            if (string.Equals(_title, value))
                return;
            // The old value is read through the getter before storing, so OnPropertyChanged
            // receives both old and new values. The other setters keep the same capture, store,
            // notify order.
            var old = Title;
            SetValue(ref _title, value);
            OnPropertyChanged(nameof(Title), old, Title);
        }
    }
    
    [CodeEditor(Visible = Visible.Never, Editable = Editable.Never)]
    [EditorSequence(2)]
    public string Serial
    {
        get => GetValue<string>(ref _serial);
        set
        {
            if (string.Equals(_serial, value))
                return;
            var old = Serial;
            SetValue(ref _serial, value);
            OnPropertyChanged(nameof(Serial), old, Serial);
        }
    }

    [LookupDefinition(typeof(SetoutLookup))]
    [EditorSequence(3)]
    [EntityRelationship(DeleteAction.Cascade)]
    [RequiredColumn]
    public SetoutLink Setout
    {
        get => GetValue<SetoutLink>(ref _setout);
        set
        {
            if (Equals(_setout, value))
                return;

            var old = Setout;
            // SetoutLink reads through to Setout, so its old value is captured here as well. A
            // change event is raised under both names, the obsolete name first, so listeners on
            // either name see the change.
            var oldlink = SetoutLink;
            SetValue(ref _setout, value);
            OnPropertyChanged(nameof(SetoutLink), oldlink, SetoutLink);
            OnPropertyChanged(nameof(Setout), old, Setout);
        }
    }

    [Obsolete("Replaced by Setout")]
    [ObsoleteProperty(nameof(Setout))]
    public SetoutLink SetoutLink
    {
        // An alias whose getter returns Setout, so both names yield the same link.
        get => Setout;
        set
        {
            if (Equals(SetoutLink, value))
                return;
            var old = SetoutLink;
            OnPropertyChanged(nameof(SetoutLink), old, SetoutLink);
        }
    }

    [EditorSequence(4)]
    [LookupDefinition(typeof(JobITPLookup))]
    public JobITPLink ITP
    {
        get => GetValue<JobITPLink>(ref _itp);
        set
        {
            if (Equals(_itp, value))
                return;
            var old = ITP;
            SetValue(ref _itp, value);
            OnPropertyChanged(nameof(ITP), old, ITP);
        }
    }

    [TextBoxEditor]
    [EditorSequence(5)]
    public string Location
    {
        get => GetValue<string>(ref _location);
        set
        {
            if (string.Equals(_location, value))
                return;
            var old = Location;
            SetValue(ref _location, value);
            OnPropertyChanged(nameof(Location), old, Location);
        }
    }
    
    [EditorSequence(7)]
    [IntegerEditor]
    public int Quantity
    {
        get => GetValue<int>(ref _quantity);
        set
        {
            if (_quantity == value)
                return;
            var old = Quantity;
            SetValue(ref _quantity, value);
            OnPropertyChanged(nameof(Quantity), old, Quantity);
        }
    }
    
    [EditorSequence(8)]
    [IntegerEditor]
    public int BarcodeQty
    {
        get => GetValue<int>(ref _barcodeQty);
        set
        {
            if (_barcodeQty == value)
                return;
            var old = BarcodeQty;
            SetValue(ref _barcodeQty, value);
            OnPropertyChanged(nameof(BarcodeQty), old, BarcodeQty);
        }
    }
    
    /// <summary>
    /// Overrides Created only to attach editor attributes; the value still comes from the base
    /// entity, and there is no setter here.
    /// </summary>
    [EditorSequence(9)]
    [TimestampEditor(Editable = Editable.ReadOnly)]
    public override DateTime Created => base.Created;

    [EditorSequence(10)]
    [DateTimeEditor]
    public DateTime DueDate
    {
        get => GetValue<DateTime>(ref _dueDate);
        set
        {
            // DateTime.Equals compares ticks only, so a value with the same ticks but a different
            // Kind counts as equal and raises no event.
            if (DateTime.Equals(_dueDate, value))
                return;
            var old = DueDate;
            SetValue(ref _dueDate, value);
            OnPropertyChanged(nameof(DueDate), old, DueDate);
        }
    }

    [EditorSequence("Design", 101)]
    [EntityRelationship(DeleteAction.Cascade)]
    public PDFDocumentLink Drawing
    {
        get => GetValue<PDFDocumentLink>(ref _drawing);
        set
        {
            if (Equals(_drawing, value))
                return;
            var old = Drawing;
            SetValue(ref _drawing, value);
            OnPropertyChanged(nameof(Drawing), old, Drawing);
        }
    }
    
    [EditorSequence("Design", 102)]
    [TextBoxEditor]
    public string WaterMark
    {
        get => GetValue<string>(ref _watermark);
        set
        {
            if (string.Equals(_watermark, value))
                return;
            var old = WaterMark;
            SetValue(ref _watermark, value);
            OnPropertyChanged(nameof(WaterMark), old, WaterMark);
        }
    }
    
    [EditorSequence("Design", 103)]
    public double Height
    {
        get => GetValue<double>(ref _height);
        set
        {
            // For doubles, NaN never equals itself, so assigning NaN passes this check every time
            // and raises a change event even when the value was already NaN. The same holds for
            // Width, Length, Area and Volume.
            if (_height == value)
                return;
            var old = Height;
            SetValue(ref _height, value);
            OnPropertyChanged(nameof(Height), old, Height);
        }
    }

    [EditorSequence("Design", 104)]
    public double Width
    {
        get => GetValue<double>(ref _width);
        set
        {
            if (_width == value)
                return;
            var old = Width;
            SetValue(ref _width, value);
            OnPropertyChanged(nameof(Width), old, Width);
        }
    }
    
    [EditorSequence("Design", 105)]
    public double Length
    {
        get => GetValue<double>(ref _length);
        set
        {
            if (_length == value)
                return;
            var old = Length;
            SetValue(ref _length, value);
            OnPropertyChanged(nameof(Length), old, Length);
        }
    }
    
    [EditorSequence("Staging", 1)]
    [TimestampEditor(Editable = Editable.ReadWrite)]
    public DateTime Approved
    {
        get => GetValue<DateTime>(ref _approved);
        set
        {
            if (DateTime.Equals(_approved, value))
                return;
            var old = Approved;
            SetValue(ref _approved, value);
            OnPropertyChanged(nameof(Approved), old, Approved);
        }
    }

    [EditorSequence("Staging", 2)]
    public ManufacturingTemplateGroupLink TemplateGroup
    {
        get => GetValue<ManufacturingTemplateGroupLink>(ref _templateGroup);
        set
        {
            if (Equals(_templateGroup, value))
                return;
            var old = TemplateGroup;
            SetValue(ref _templateGroup, value);
            OnPropertyChanged(nameof(TemplateGroup), old, TemplateGroup);
        }
    }

    [EditorSequence("Manufacturing", 200)]
    public ManufacturingTemplateLink ManufacturingTemplate
    {
        get => GetValue<ManufacturingTemplateLink>(ref _manufacturingTemplate);
        set
        {
            if (Equals(_manufacturingTemplate, value))
                return;
            var old = ManufacturingTemplate;
            // ManufacturingTemplateLink reads through to ManufacturingTemplate, so, as with
            // Setout, both old values are captured and an event is raised under each name.
            var oldlink = ManufacturingTemplateLink;
            SetValue(ref _manufacturingTemplate, value);
            OnPropertyChanged(nameof(ManufacturingTemplateLink), oldlink, ManufacturingTemplateLink);
            OnPropertyChanged(nameof(ManufacturingTemplate), old, ManufacturingTemplate);
        }
    }

    [Obsolete("Replaced by ManufacturingTemplate")]
    [ObsoleteProperty(nameof(ManufacturingTemplate))]
    public ManufacturingTemplateLink ManufacturingTemplateLink
    {
        // An alias whose getter returns ManufacturingTemplate.
        get => ManufacturingTemplate;
        set
        {
            if (Equals(ManufacturingTemplateLink, value))
                return;
            var old = ManufacturingTemplateLink;
            OnPropertyChanged(nameof(ManufacturingTemplateLink), old, ManufacturingTemplateLink);
        }
    }

    [EditorSequence("Manufacturing", 201)]
    [TimestampEditor(Editable = Editable.ReadWrite)]
    public DateTime Issued
    {
        get => GetValue<DateTime>(ref _issued);
        set
        {
            // Progress and Regress also write Issued from the packet's stage: they keep an
            // existing value or stamp the current time when the stage passes IsValid, and clear it
            // to DateTime.MinValue otherwise.
            if (DateTime.Equals(_issued, value))
                return;
            var old = Issued;
            SetValue(ref _issued, value);
            OnPropertyChanged(nameof(Issued), old, Issued);
        }
    }

    [EditorSequence("Manufacturing", 202)]
    [LoggableProperty]
    public bool Priority
    {
        get => GetValue<bool>(ref _priority);
        set
        {
            if (_priority == value)
                return;
            var old = Priority;
            SetValue(ref _priority, value);
            OnPropertyChanged(nameof(Priority), old, Priority);
        }
    }

    [EditorSequence("Manufacturing", 203)]
    [LoggableProperty]
    public bool Distributed
    {
        get => GetValue<bool>(ref _distributed);
        set
        {
            if (_distributed == value)
                return;
            var old = Distributed;
            SetValue(ref _distributed, value);
            OnPropertyChanged(nameof(Distributed), old, Distributed);
        }
    }

    [EditorSequence("Manufacturing", 204)]
    [TextBoxEditor(Editable = Editable.ReadWrite)]
    public string Trolleys
    {
        get => GetValue<string>(ref _trolleys);
        set
        {
            if (string.Equals(_trolleys, value))
                return;
            var old = Trolleys;
            SetValue(ref _trolleys, value);
            OnPropertyChanged(nameof(Trolleys), old, Trolleys);
        }
    }
    
    [EditorSequence("Manufacturing", 205)]
    [TimestampEditor(Editable = Editable.ReadOnly)]
    public DateTime BarcodePrinted
    {
        get => GetValue<DateTime>(ref _barcodePrinted);
        set
        {
            if (DateTime.Equals(_barcodePrinted, value))
                return;
            var old = BarcodePrinted;
            SetValue(ref _barcodePrinted, value);
            OnPropertyChanged(nameof(BarcodePrinted), old, BarcodePrinted);
        }
    }

    [EditorSequence("Manufacturing", 206)]
    [DateTimeEditor(Editable = Editable.ReadWrite)]
    [SecondaryIndex]
    public DateTime Completed
    {
        get => GetValue<DateTime>(ref _completed);
        set
        {
            // Progress and Regress set Completed from the stage: they keep an existing time or
            // stamp the current time when Stage.ID is CoreUtils.FullGuid, and clear it to
            // DateTime.MinValue for any other stage ID.
            if (DateTime.Equals(_completed, value))
                return;
            var old = Completed;
            SetValue(ref _completed, value);
            OnPropertyChanged(nameof(Completed), old, Completed);
        }
    }

    [SecondaryIndex]
    [TimestampEditor]
    [EditorSequence("Manufacturing", 207)]
    public DateTime Archived
    {
        get => GetValue<DateTime>(ref _archived);
        set
        {
            if (DateTime.Equals(_archived, value))
                return;
            var old = Archived;
            SetValue(ref _archived, value);
            OnPropertyChanged(nameof(Archived), old, Archived);
        }
    }

    /// <summary>
    /// Defaults are written to the fields directly, bypassing the setters, so a new packet raises
    /// no change events for them. Quantity starts at 1 rather than 0, and Archived starts at
    /// DateTime.MinValue, the value Progress and Regress also use for cleared dates.
    /// </summary>
    public ManufacturingPacket()
    {
        _archived = DateTime.MinValue;
        _quantity = 1;
    }

    /// <summary>
    /// Marked obsolete with the error flag set, so any compiled reference to Issues fails to build;
    /// Problem below is the named replacement.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with Problem", true)]
    public string Issues
    {
        get => GetValue<string>(ref _issues);
        set
        {
            if (string.Equals(_issues, value))
                return;
            var old = Issues;
            SetValue(ref _issues, value);
            OnPropertyChanged(nameof(Issues), old, Issues);
        }
    }

    [EditorSequence("Issues", 1)]
    public ManagedProblem Problem
    {
        get => GetValue<ManagedProblem>(ref _problem);
        set
        {
            if (Equals(_problem, value))
                return;
            var old = Problem;
            SetValue(ref _problem, value);
            OnPropertyChanged(nameof(Problem), old, Problem);
        }
    }

    [CheckBoxEditor]
    [EditorSequence("Issues", 2)]
    [LoggableProperty]
    public bool OnHold
    {
        get => GetValue<bool>(ref _onHold);
        set
        {
            if (_onHold == value)
                return;
            var old = OnHold;
            SetValue(ref _onHold, value);
            OnPropertyChanged(nameof(OnHold), old, OnHold);
        }
    }

    /// <summary>
    /// Limits Setout choices to the job of the packet's current setout. Only the first packet in
    /// the array is read, so with several packets selected the first one's job decides the list.
    /// The array must not be empty, because First throws on an empty sequence.
    /// </summary>
    private class SetoutLookup : LookupDefinitionGenerator<Setout, ManufacturingPacket>
    {
        public override Filter<Setout>? DefineFilter(ManufacturingPacket[] items) => FilterBuilder.IsEqualTo(Filter<Setout>.Where(x => x.Job.ID), items.First().Setout.Job.ID);

        /// <summary>
        /// Names the single packet column the filter reads, Setout.Job.ID, matching what
        /// DefineFilter takes from the packets.
        /// </summary>
        public override Columns<ManufacturingPacket> DefineFilterColumns() => Columns.None<ManufacturingPacket>().Add(x => x.Setout.Job.ID);
    }
    
    private class JobITPLookup : LookupDefinitionGenerator<JobITP, ManufacturingPacket>
    {
        public override Filter<JobITP>? DefineFilter(ManufacturingPacket[] items)
        {
            // With exactly one packet, the list is limited to that packet's job. For any other
            // count, including none, the filter comes from LookupFactory.DefineFilter, so only the
            // single-packet path reads Setout.Job.ID.
            if (items.Length == 1)
                return FilterBuilder.IsEqualTo(Filter<JobITP>.Where(x => x.Job.ID), items.First().Setout.Job.ID);

            return LookupFactory.DefineFilter<JobITP>();
        }

        public override Columns<ManufacturingPacket> DefineFilterColumns() => Columns.None<ManufacturingPacket>().Add(x => x.Setout.Job.ID);
    }

    /// <summary>
    /// Joins the setout number and the serial with a space; for example, number "S100" and serial
    /// "3" give "S100 3".
    /// </summary>
    public override string ToString()
    {
        return $"{Setout.Number} {Serial}";
    }

    /// <summary>
    /// Moves each unfinished packet one stage forward, then recomputes Issued and Completed;
    /// packets whose Stage.ID is already CoreUtils.FullGuid are skipped. A packet's stages are
    /// found by Parent.ID, and the stage objects in the array are changed in place, so the caller
    /// holds the updated stages as well as the packets. After the move, Issued is kept or stamped
    /// with the current time when the new stage passes IsValid, and is cleared to DateTime.MinValue
    /// when it does not.
    /// </summary>
    public static void Progress(IEnumerable<ManufacturingPacket> packets, ManufacturingPacketStage[] Stages)
    {
        // Those packets that are NOT completed...
        var nonCompleted = packets.Where(x => !x.Stage.ID.Equals(CoreUtils.FullGuid));
        // automatically progress all packets...
        foreach (var packet in nonCompleted)
        {
            // Get all the packet stages for this packet...
            var packetStages = Stages.Where(x => x.Parent.ID.Equals(packet.ID));
            // Starts at 0 so that, when the current stage is not found among the packet's stages,
            // the next step picks the first stage with a Sequence above 0.
            var sequence = 0L;
            // Set the current stage as completed...
            {
                // Looked up by the packet's current Stage.ID. When it is found, it is marked 100
                // percent complete now, and its Sequence becomes the lower bound for choosing the
                // next stage.
                var stage = packetStages.FirstOrDefault(x => x.ID.Equals(packet.Stage.ID));
                if (stage != null)
                {
                    stage.Completed = DateTime.Now;
                    stage.PercentageComplete = 100;
                    sequence = stage.Sequence;
                }
            }
            // Get the next stage...
            {
                // Takes the first stage in array order whose Sequence exceeds the current one, so
                // it is the immediate next stage only when Stages is in ascending Sequence order.
                // Example: with sequences 10, 20, 30 and the packet at 20, this gives 30; at 30
                // nothing qualifies, and the packet's Stage.ID becomes CoreUtils.FullGuid.
                var stage = packetStages
                    .Where(x => x.Sequence > sequence)
                    .FirstOrDefault();
                if (stage != null)
                {
                    // The next stage is reset before the packet points at it: quality unchecked,
                    // no station, start and completion cleared, 0 percent. Data left from an
                    // earlier pass through that stage, such as after Regress, is cleared.
                    stage.QualityStatus = QualityStatus.NotChecked;
                    stage.QualityNotes = "";
                    stage.Station = 0;
                    stage.Started = DateTime.MinValue;
                    stage.Completed = DateTime.MinValue;
                    stage.PercentageComplete = 0;
                    // The ID and Synchronise are both applied to the packet's existing Stage link
                    // object rather than assigning a new link, so the Stage setter and its change
                    // events do not run here.
                    packet.Stage.ID = stage.ID;
                    packet.Stage.Synchronise(stage);
                }
                else
                    packet.Stage.ID = CoreUtils.FullGuid;
            }

            // Reset the issue date so the packet appears as todos in the manufacturing app
            packet.Issued = packet.Stage.IsValid()
                ? CoreUtils.IsEmpty(packet.Issued)
                    ? DateTime.Now
                    : packet.Issued
                : DateTime.MinValue;

            // Completed is stamped only when no stage remains, and an existing completion time is
            // kept. A packet still on a stage has Completed cleared to DateTime.MinValue.
            if (packet.Stage.ID.Equals(CoreUtils.FullGuid))
                packet.Completed = CoreUtils.IsEmpty(packet.Completed)
                    ? DateTime.Now
                    : packet.Completed;
            else
                packet.Completed = DateTime.MinValue;
        }
    }
    
    /// <summary>
    /// Moves each packet one stage back. Unlike Progress, it does not skip packets at
    /// CoreUtils.FullGuid. The current stage is reopened and the previous stage is reset as well.
    /// Issued, DueDate and Completed are then recomputed from the resulting stage.
    /// </summary>
    public static void Regress(IEnumerable<ManufacturingPacket> pkts, ManufacturingPacketStage[] stgs)
    {
        foreach (var packet in pkts)
        {
            var packetStages = stgs.Where(x => x.Parent.ID.Equals(packet.ID));
            // Starts at long.MaxValue so that, when no stage matches the packet's current
            // Stage.ID, every stage passes the Sequence filter below and the last one in array
            // order is taken. For a packet at CoreUtils.FullGuid that matches no stage, this
            // reopens its last stage.
            var sequence = long.MaxValue;
            { 
                var stage = packetStages.FirstOrDefault(x => x.ID.Equals(packet.Stage.ID));
                if (stage != null)
                {
                    // Only completion, percentage and quality data are cleared on the stage being
                    // left; its Station and Started values stay as they were.
                    stage.Completed = DateTime.MinValue;
                    stage.PercentageComplete = 0;
                    stage.QualityStatus = QualityStatus.NotChecked;
                    stage.QualityNotes = "";
                    sequence = stage.Sequence;
                }
            }
            {
                // LastOrDefault works in array order. With sequences 10, 20, 30 and the packet at
                // 20, this yields 10, which relies on the stages being in ascending Sequence
                // order. At 10 nothing qualifies.
                var stage = packetStages
                    .Where(x => x.Sequence < sequence)
                    .LastOrDefault();
                if (stage != null)
                {
                    stage.QualityStatus = QualityStatus.NotChecked;
                    stage.QualityNotes = "";
                    stage.Station = 0;
                    stage.Started = DateTime.MinValue;
                    stage.Completed = DateTime.MinValue;
                    stage.PercentageComplete = 0;
                }
                // With no earlier stage, the packet's Stage.ID becomes Guid.Empty. As in Progress,
                // the link object is changed in place, so the Stage setter raises no change
                // events.
                packet.Stage.ID = stage?.ID??Guid.Empty;
            }
                
            // Reset the issue date so the packet appears as todos in the manufacturing app
            packet.Issued = packet.Stage.IsValid()
                ? CoreUtils.IsEmpty(packet.Issued)
                    ? DateTime.Now
                    : packet.Issued
                : DateTime.MinValue;
            // DueDate follows Issued: when CoreUtils.IsEmpty reports the Issued result just
            // computed as empty, DueDate is cleared to DateTime.MinValue; otherwise it is kept.
            packet.DueDate = CoreUtils.IsEmpty(packet.Issued) ? DateTime.MinValue : packet.DueDate;
            
            // Same rule as in Progress: a stage ID of CoreUtils.FullGuid keeps or stamps
            // Completed, and any other ID clears it to DateTime.MinValue.
            if (packet.Stage.ID.Equals(CoreUtils.FullGuid))
                packet.Completed = CoreUtils.IsEmpty(packet.Completed)
                    ? DateTime.Now
                    : packet.Completed;
            else
                packet.Completed = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Shown read-only in the editor and tied by its Formula attribute to the
    /// ManufacturingPacketArea type. The setter itself only stores and notifies, like the others.
    /// </summary>
    [EditorSequence(300)]
    [DoubleEditor(Editable = Editable.ReadOnly), Formula(typeof(ManufacturingPacketArea))]
    public double Area
    {
        get => GetValue<double>(ref _area);
        set
        {
            if (_area == value)
                return;
            var old = Area;
            SetValue(ref _area, value);
            OnPropertyChanged(nameof(Area), old, Area);
        }
    }

    [EditorSequence(301)]
    [DoubleEditor(Editable = Editable.ReadOnly), Formula(typeof(ManufacturingPacketVolume))]
    public double Volume
    {
        get => GetValue<double>(ref _volume);
        set
        {
            if (_volume == value)
                return;
            var old = Volume;
            SetValue(ref _volume, value);
            OnPropertyChanged(nameof(Volume), old, Volume);
        }
    }

    /// <summary>
    /// Time, TimeRemaining and ActualTime each carry an Aggregate attribute naming their own type.
    /// Their setters compare with TimeSpan.Equals, which compares ticks.
    /// </summary>
    [EditorSequence(302)]
    [Aggregate(typeof(ManufacturingPacketTime))]
    public TimeSpan Time
    {
        get => GetValue<TimeSpan>(ref _time);
        set
        {
            if (TimeSpan.Equals(_time, value))
                return;
            var old = Time;
            SetValue(ref _time, value);
            OnPropertyChanged(nameof(Time), old, Time);
        }
    }

    [EditorSequence(303)]
    [Aggregate(typeof(ManufacturingPacketTimeRemaining))]
    public TimeSpan TimeRemaining
    {
        get => GetValue<TimeSpan>(ref _timeRemaining);
        set
        {
            if (TimeSpan.Equals(_timeRemaining, value))
                return;
            var old = TimeRemaining;
            SetValue(ref _timeRemaining, value);
            OnPropertyChanged(nameof(TimeRemaining), old, TimeRemaining);
        }
    }

    [EditorSequence(304)]
    [Aggregate(typeof(ManufacturingPacketActualTime))]
    public TimeSpan ActualTime
    {
        get => GetValue<TimeSpan>(ref _actualTime);
        set
        {
            if (TimeSpan.Equals(_actualTime, value))
                return;
            var old = ActualTime;
            SetValue(ref _actualTime, value);
            OnPropertyChanged(nameof(ActualTime), old, ActualTime);
        }
    }

    /// <summary>
    /// Progress and Regress move this link by changing its ID in place rather than assigning a new
    /// link, so this setter and its events run only when a whole link is assigned.
    /// </summary>
    [LookupDefinition(typeof(ManufacturingPacketStageLookup))]
    [NullEditor]
    public ManufacturingPacketStageLink Stage
    {
        get => GetValue<ManufacturingPacketStageLink>(ref _stage);
        set
        {
            if (Equals(_stage, value))
                return;

            var old = Stage;
            // StageLink reads through to Stage, so an event is raised under both names, the
            // obsolete name first.
            var oldlink = StageLink;
            SetValue(ref _stage, value);
            OnPropertyChanged(nameof(StageLink), oldlink, StageLink);
            OnPropertyChanged(nameof(Stage), old, Stage);
        }
    }

    [Obsolete("Replaced by Stage")]
    [ObsoleteProperty(nameof(Stage))]
    public ManufacturingPacketStageLink StageLink
    {
        get => Stage;
        set
        {
            if (Equals(StageLink, value))
                return;
            var old = StageLink;
            OnPropertyChanged(nameof(StageLink), old, StageLink);
        }
    }

    private class ManufacturingPacketStageLookup : LookupDefinitionGenerator<ManufacturingPacketStage, ManufacturingPacket>
    {
        public override Filter<ManufacturingPacketStage>? DefineFilter(ManufacturingPacket[] items)
        {
            // Returns null for an empty selection instead of calling First. Otherwise it lists
            // stages whose Parent.ID is the first packet's ID, the same Parent match Progress and
            // Regress use to find a packet's stages.
            if (!items.Any())
                return null;

            return FilterBuilder.IsEqualTo(Filter<ManufacturingPacketStage>.Where(x => x.Parent.ID), items.First().ID);
        }

        /// <summary>
        /// Names the packet's own ID as the column the filter reads, unlike the other lookups,
        /// which read Setout.Job.ID.
        /// </summary>
        public override Columns<ManufacturingPacket> DefineFilterColumns() =>
            Columns.None<ManufacturingPacket>().Add(x => x.ID);
    }

    [NullEditor]
    public QAFormLink QAForm
    {
        get => GetValue<QAFormLink>(ref _qaForm);
        set
        {
            if (Equals(_qaForm, value))
                return;
            var old = QAForm;
            SetValue(ref _qaForm, value);
            OnPropertyChanged(nameof(QAForm), old, QAForm);
        }
    }

    [LookupDefinition(typeof(JobStageLookup))]
    [NullEditor]
    public JobStageLink JobStage
    {
        get => GetValue<JobStageLink>(ref _jobstage);
        set
        {
            if (Equals(_jobstage, value))
                return;
            var old = JobStage;
            SetValue(ref _jobstage, value);
            OnPropertyChanged(nameof(JobStage), old, JobStage);
        }
    }

    private class JobStageLookup : LookupDefinitionGenerator<JobStage, ManufacturingPacket>
    {
        public override Filter<JobStage>? DefineFilter(ManufacturingPacket[] items)
        {
            // With exactly one packet, the inner IsEqualTo filters on that packet's job, and And
            // adds an IsHeader criterion whose value the outer IsEqualTo sets to false, leaving
            // the job's non-header stages. For any other count, the filter is on an ID equal to
            // Guid.Empty instead of on a job.
            return items.Length == 1
                ? FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<JobStage>.Where(x => x.Job.ID), items.First().Setout.Job.ID).And(x => x.IsHeader), false)
                : FilterBuilder.IsEqualTo(Filter<JobStage>.Where(x => x.ID), Guid.Empty);
        }

        public override Columns<ManufacturingPacket> DefineFilterColumns() => Columns.None<ManufacturingPacket>().Add(x => x.Setout.Job.ID);
    }

    [NullEditor]
    [EntityRelationship(DeleteAction.SetNull)]
    public PurchaseOrderItemLink OrderItem
    {
        get => GetValue<PurchaseOrderItemLink>(ref _orderItem);
        set
        {
            if (Equals(_orderItem, value))
                return;
            var old = OrderItem;
            SetValue(ref _orderItem, value);
            OnPropertyChanged(nameof(OrderItem), old, OrderItem);
        }
    }

    [NullEditor]
    public DateTime EstimatedDate
    {
        get => GetValue<DateTime>(ref _estimatedDate);
        set
        {
            if (DateTime.Equals(_estimatedDate, value))
                return;
            var old = EstimatedDate;
            SetValue(ref _estimatedDate, value);
            OnPropertyChanged(nameof(EstimatedDate), old, EstimatedDate);
        }
    }

    #region DEPRECATED

    /// <summary>
    /// Marked obsolete with the error flag set, so any compiled reference to Code fails to build.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with ManufacturingTemplateLink.Code", true)]
    public string Code
    {
        get => GetValue<string>(ref _code);
        set
        {
            if (string.Equals(_code, value)) 
                return;
            var old = Code;
            SetValue(ref _code, value);
            OnPropertyChanged(nameof(Code), old, Code);
        }
    }

    /// <summary>
    /// Marked obsolete without the error flag, so references still build with a warning; the same
    /// holds for the other deprecated members below that have no flag.
    /// </summary>
    [NullEditor]
    [Obsolete("Replaced with ManufacturingTemplateLink.FactoryLink.ID")]
    public string Group
    {
        get => GetValue<string>(ref _group);
        set
        {
            if (string.Equals(_group, value))
                return;
            var old = Group;
            SetValue(ref _group, value);
            OnPropertyChanged(nameof(Group), old, Group);
        }
    }

    [NullEditor]
    [Obsolete("Replaced with BarcodeQty")]
    public bool GroupedBarcode
    {
        get => GetValue<bool>(ref _groupedBarcode);
        set
        {
            if (_groupedBarcode == value) 
                return;
            var old = GroupedBarcode;
            // BarcodeType is derived from GroupedBarcode while _barcodetype is Unspecified, so its old
            // and new values are read around the change and a change event is raised for it as
            // well.
            var oldType = BarcodeType;
            SetValue(ref _groupedBarcode, value);
            OnPropertyChanged(nameof(BarcodeType), oldType, BarcodeType);
            OnPropertyChanged(nameof(GroupedBarcode), old, GroupedBarcode);
        }
    }
    
    [NullEditor]
    [Obsolete("Replaced with BarcodeQty")]
    public BarcodeType BarcodeType
    {
        get
        {
            // An explicit type overrides the older flag. Only Unspecified falls back to
            // GroupedBarcode, where true gives Grouped and false gives Individual.
            if (_barcodetype != BarcodeType.Unspecified) return _barcodetype;
            return GroupedBarcode ? BarcodeType.Grouped : BarcodeType.Individual;
        }
        set
        {
            // The check compares the stored field, not the derived value. With _barcodetype at
            // Unspecified and GroupedBarcode true, assigning Grouped still stores it and raises an
            // event reporting Grouped to Grouped. Assigning Unspecified again makes the getter
            // fall back to GroupedBarcode.
            if (_barcodetype == value)
                return;
            var old = BarcodeType;
            _barcodetype = value;
            OnPropertyChanged(nameof(BarcodeType), old, BarcodeType);
        }
    }
    
    [NullEditor]
    [Obsolete("Replaced with SetoutLink.Reference")]
    public string Reference
    {
        get => GetValue<string>(ref _reference);
        set
        {
            if (string.Equals(_reference, value))
                return;
            var old = Reference;
            SetValue(ref _reference, value);
            OnPropertyChanged(nameof(Reference), old, Reference);
        }
    }
    
    [NullEditor]
    [Obsolete("Replaced with SetoutLink.Description")]
    public string Description
    {
        get => GetValue<string>(ref _description);
        set
        {
            if (string.Equals(_description, value))
                return;
            var old = Description;
            SetValue(ref _description, value);
            OnPropertyChanged(nameof(Description), old, Description);
        }
    }
    
    [NullEditor]
    [Obsolete("Replaced With ManufacturingTemplateLink")]
    public Guid ManufacturingItemID
    {
        get => GetValue<Guid>(ref _manufacturingItemID);
        set
        {
            if (_manufacturingItemID == value) 
                return;
            var old = ManufacturingItemID;
            SetValue(ref _manufacturingItemID, value);
            OnPropertyChanged(nameof(ManufacturingItemID), old, ManufacturingItemID);
        }
    }

    [NullEditor]
    [Obsolete("Replaced with ManufacturingPacketLink.Code")]
    public string Template
    {
        get => GetValue<string>(ref _template);
        set
        {
            if (string.Equals(_template, value))
                return;
            var old = Template;
            SetValue(ref _template, value);
            OnPropertyChanged(nameof(Template), old, Template);
        }
    }
    
    /// <summary>
    /// The lookups above read the job through Setout.Job, not through this field.
    /// </summary>
    [EntityRelationship(DeleteAction.Cascade)]
    [NullEditor]
    [Obsolete("Replaced With SetoutLink.JobLink")]
    public JobLink JobLink
    {
        get => GetValue<JobLink>(ref _joblink);
        set
        {
            if (Equals(_joblink, value))
                return;
            var old = JobLink;
            SetValue(ref _joblink, value);
            OnPropertyChanged(nameof(JobLink), old, JobLink);
        }
    }
    #endregion
}
