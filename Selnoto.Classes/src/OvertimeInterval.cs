using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// An interval of time where the overtime rate applied
/// </summary>
[EntitySecurity(typeof(CanView<Overtime>), typeof(CanEdit<Overtime>), typeof(CanEdit<Overtime>))]
public class OvertimeInterval : Entity, IRemotable, IPersistent, IOneToMany<Overtime>, ILicense<TimeManagementLicense>, ISequenceable
{
    /// <summary>
    /// The Overtime this Interval belongs to
    /// </summary>
    [EntityRelationship(DeleteAction.Cascade)]
    public OvertimeLink Overtime
    {
        // Deleting the parent Overtime cascades to its intervals.
        get => GetValue<OvertimeLink>(nameof(Overtime));
        set => SetValue(nameof(Overtime), value);
    }

    private string fDescription;
    /// <summary>
    /// An optional description for the interval
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden)]
    [EditorSequence(1)]
    public string Description { 
        get => GetValue(nameof(Description), ref fDescription); 
        set {
            // The equality guards in this class avoid raising a change for an unchanged value.
            if (string.Equals(fDescription, value))
                return; 
            SetValue(nameof(Description), ref fDescription, value);
        }
    }

    /// <summary>
    /// An Interval type uses the fixed Interval duration; a RemainingTime type covers whatever time
    /// is left past the earlier intervals.
    /// </summary>
    private OvertimeIntervalType fIntervalType;
    /// <summary>
    /// The Type of Interval this is 
    /// </summary>
    [EnumLookupEditor(typeof(OvertimeIntervalType), Visible = Visible.Hidden)]
    [EditorSequence(2)]
    public OvertimeIntervalType IntervalType
    {
        get => GetValue(nameof(IntervalType), ref fIntervalType);
        set => SetValue(nameof(IntervalType), ref fIntervalType, value);
    }

    /// <summary>
    /// For a RemainingTime interval this stays at its default of zero, since NewRemaining never
    /// sets it.
    /// </summary>
    private TimeSpan fInterval;
    /// <summary>
    /// The Size of the Interval
    /// </summary>
    [TimeOfDayEditor(Visible = Visible.Hidden)]
    [EditorSequence(3)]
    public TimeSpan Interval { get => GetValue(nameof(Interval), ref fInterval); 
        set {
            if(TimeSpan.Equals(fInterval, value))
                return; 
            SetValue(nameof(Interval), ref fInterval, value);
        } 
    }
    
    private string fPayrollID;
    /// <summary>
    /// The Payroll Code to use when paying this Interval
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden)]
    [EditorSequence(4)]
    public string PayrollID { get => GetValue(nameof(PayrollID), ref fPayrollID); 
        set {
            if (string.Equals(fPayrollID, value)) 
                return;
            SetValue(nameof(PayrollID), ref fPayrollID, value);
        } 
    }
    
    /// <summary>
    /// An unpaid interval is also given a zero multiplier by NewUnpaidInterval, so the two should
    /// be kept consistent.
    /// </summary>
    private bool fIsPaid;
    [CheckBoxEditor(Visible = Visible.Hidden)]
    [EditorSequence(5)]
    public bool IsPaid { get => GetValue(nameof(IsPaid), ref fIsPaid); set => SetValue(nameof(IsPaid), ref fIsPaid, value); }

    /// <summary>
    /// A rate factor on the base pay; for example 1.5 over a 2-hour interval pays 3 hours' worth.
    /// </summary>
    private double fMultiplier;
    /// <summary>
    /// The Multiplier to Pay overtime at
    /// </summary>
    [DoubleEditor(Visible = Visible.Hidden)]
    [EditorSequence(6)]
    public double Multiplier { 
        get => GetValue(nameof(Multiplier), ref fMultiplier); 
        set {
            if (Math.Equals(fMultiplier, value))
                return; 
            SetValue(nameof(Multiplier), ref fMultiplier, value);
        } 
    }    
    
    
    /// <summary>
    /// Sequence comes from ISequenceable and sets the order intervals are applied in, which matters
    /// because remaining time depends on the intervals before it.
    /// </summary>
    [NullEditor]
    public long Sequence { get => GetValue(nameof(Sequence), ref fSequence); set => SetValue(nameof(Sequence), ref fSequence, value); }
    private long fSequence;

    
    /// <inheritdoc />
    public OvertimeInterval()
    {
        // Defaults describe a normal paid interval at 1.0 with no payroll code.
        fDescription = "";
        fPayrollID = "";
        fIsPaid = true;
        fMultiplier = 1.0;
        fIntervalType = OvertimeIntervalType.Interval;
    }
    /// <summary>
    /// Creates a New Interval of the Given Duration
    /// </summary>
    /// <param name="duration">How long the Interval lasts for</param>
    /// <param name="multiplier">The Multplier to pay for the Interval</param>
    /// <returns>A New Interval object of the Given Duration</returns>
    public static OvertimeInterval NewInterval(TimeSpan duration, double multiplier = 1.0)
    {
        // A zero duration still yields a valid interval that covers no time.
        return new OvertimeInterval { Interval = duration, Multiplier = multiplier, IsPaid = true, IntervalType = OvertimeIntervalType.Interval };
    }
    
    /// <summary>
    /// Creates a Unpaid Interval of the Given Duration
    /// </summary>
    public static OvertimeInterval NewUnpaidInterval(TimeSpan duration)
    {
        return new OvertimeInterval { Interval=duration, Multiplier = 0.0, IsPaid = false, IntervalType = OvertimeIntervalType.Interval};
    }
    /// <summary>
    /// Constructs an Interval for any remaining time in the day/shift past the intervals already set
    /// </summary>
    /// <param name="multiplier">The Multiplier to pay for the Interval</param>
    /// <returns>A New Interval object for the remaining duration</returns>
    public static OvertimeInterval NewRemaining(double multiplier = 1.0)
    {
        // No duration is set here; the length is whatever remains once the preceding intervals are
        // used up.
        return new OvertimeInterval { Multiplier = multiplier, IsPaid = true, IntervalType = OvertimeIntervalType.RemainingTime };
    }
}
