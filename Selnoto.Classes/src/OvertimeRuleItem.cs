using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Represents one time period related to overtime. 
/// </summary>
[UserTracking(typeof(TimeSheet))]
[EntitySecurity(typeof(CanView<Overtime>), typeof(CanEdit<Overtime>), typeof(CanEdit<Overtime>))]
public class OvertimeRuleItem : Entity, IRemotable, IPersistent, IOneToMany<OvertimeRule>, ILicense<TimeManagementLicense>
{
    /// <summary>
    /// THe  Overtime Rule which this belongs to
    /// </summary>
    [EntityRelationship(DeleteAction.Cascade)]
    public OvertimeRuleLink OvertimeRule
    {
        // The relationship cascades on delete, so removing the parent rule also removes this item.
        get => GetValue<OvertimeRuleLink>(nameof(OvertimeRule));
        set => SetValue(nameof(OvertimeRule), value);
    }
    
    /// <summary>
    /// One item per weekday is the apparent layout; SortOrder orders items by this value, so Sunday
    /// sorts first as the enum's lowest member.
    /// </summary>
    private DayOfWeek fDayOfWeek;
    /// <summary>
    /// The Day of the Week the Rule applies to
    /// </summary>
    [EnumLookupEditor(typeof(DayOfWeek))]
    [EditorSequence(0)]
    public DayOfWeek DayOfWeek { get => GetValue(nameof(DayOfWeek), ref fDayOfWeek); set => SetValue(nameof(DayOfWeek), ref fDayOfWeek, value); }

    /// <summary>
    /// Held as a TimeSpan of worked time, not a clock time, even though the editor is a time-of-day
    /// editor.
    /// </summary>
    private TimeSpan fLunchThreshold;
    /// <summary>
    /// The Work Time where a lunch break occurs during the day.
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(1)]
    public TimeSpan LunchThreshold { get => GetValue(nameof(LunchThreshold), ref fLunchThreshold); set => SetValue(nameof(LunchThreshold), ref fLunchThreshold, value); }
    
    /// <summary>
    /// Like the threshold, this is a duration; a zero value leaves no break to substitute.
    /// </summary>
    private TimeSpan fLunchBreak;
    /// <summary>
    /// THe Duration to use in place of the lunch break.
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(2)]
    public TimeSpan LunchBreak { get => GetValue(nameof(LunchBreak), ref fLunchBreak); set => SetValue(nameof(LunchBreak), ref fLunchBreak, value); }
    

    /// <summary>
    /// The five tiers are fixed pairs of hours and multiplier; they are stored as separate fields
    /// rather than a list, so adding a tier means a new field pair, property and editor sequence.
    /// </summary>
    private TimeSpan fHours01;
    private double fMultiplier01;
    /// <summary>
    /// Each Hours value pairs only with the multiplier of the same number, and the editor sequences
    /// keep each pair adjacent.
    /// </summary>
    private TimeSpan fHours02;
    private double fMultiplier02;
    private TimeSpan fHours03;
    private double fMultiplier03;
    private TimeSpan fHours04;
    private double fMultiplier04;
    /// <summary>
    /// A zero multiplier on a tier pays nothing for those hours, and a default double is zero, so
    /// an unset tier carries no rate.
    /// </summary>
    private TimeSpan fHours05;
    private double fMultiplier05;

    /// <summary>
    /// The Number of Hours to pay the Multiplier01
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(3)]
    public TimeSpan Hours01 { get => GetValue(nameof(Hours01), ref fHours01); set => SetValue(nameof(Hours01), ref fHours01, value); }
    /// <summary>
    /// The Multiplier to pay for the Hours01 component of the shift
    /// </summary>
    [DoubleEditor]
    [EditorSequence(4)]
    public double Multiplier01 { get => GetValue(nameof(Multiplier01), ref fMultiplier01); set => SetValue(nameof(Multiplier01), ref fMultiplier01, value); }
    /// <summary>
    /// The Number of Hours to pay the Multiplier02
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(5)]
    public TimeSpan Hours02 { get => GetValue(nameof(Hours02), ref fHours02); set => SetValue(nameof(Hours02), ref fHours02, value); }
    /// <summary>
    /// The Multiplier to pay for the Hours02 component of the shift
    /// </summary>
    [DoubleEditor]
    [EditorSequence(6)] 
    public double Multiplier02 { get => GetValue(nameof(Multiplier02), ref fMultiplier02); set => SetValue(nameof(Multiplier02), ref fMultiplier02, value); }
    /// <summary>
    /// The Number of Hours to pay the Multiplier03
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(7)]
    public TimeSpan Hours03 { get => GetValue(nameof(Hours03), ref fHours03); set => SetValue(nameof(Hours03), ref fHours03, value); }
    /// <summary>
    /// The Multiplier to pay for the Hours03 component of the shift
    /// </summary>
    [DoubleEditor]
    [EditorSequence(8)]
    public double Multiplier03 { get => GetValue(nameof(Multiplier03), ref fMultiplier03); set => SetValue(nameof(Multiplier03), ref fMultiplier03, value); }
    /// <summary>
    /// The Number of Hours to pay the Multiplier04
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(9)]
    public TimeSpan Hours04 { get => GetValue(nameof(Hours04), ref fHours04); set => SetValue(nameof(Hours04), ref fHours04, value); }
    /// <summary>
    /// The Multiplier to pay for the Hours04 component of the shift
    /// </summary>
    [DoubleEditor]
    [EditorSequence(10)]
    public double Multiplier04 { get => GetValue(nameof(Multiplier04), ref fMultiplier04); set => SetValue(nameof(Multiplier04), ref fMultiplier04, value); }
    /// <summary>
    /// The Number of Hours to pay the Multiplier05
    /// </summary>
    [TimeOfDayEditor]
    [EditorSequence(11)]
    public TimeSpan Hours05 { get => GetValue(nameof(Hours05), ref fHours05); set => SetValue(nameof(Hours05), ref fHours05, value); }
    /// <summary>
    /// The Multiplier to pay for the Hours05 component of the shift
    /// </summary>
    [DoubleEditor]
    [EditorSequence(12)]
    public double Multiplier05 { get => GetValue(nameof(Multiplier05), ref fMultiplier05); set => SetValue(nameof(Multiplier05), ref fMultiplier05, value); }


    /// <summary>
    /// Creates a Sort Order bu DayOfWeek
    /// </summary>
    public static SortOrder<OvertimeRuleItem> SortOrder() => new(x => x.DayOfWeek, SortDirection.Forwards);
}
