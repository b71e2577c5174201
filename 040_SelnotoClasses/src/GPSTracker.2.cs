using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Variables an expression in BatteryFormula may use; BatteryLevel is the one value it sees.
/// </summary>
public class GPSBatteryFormulaModel : IExpressionModel<double>
{
    public double BatteryLevel { get; set; }
}

/// <summary>
/// Rights come from the GPSTracker checks, so anyone who may edit trackers may also delete their
/// types.
/// </summary>
[EntitySecurity(
    CanView = typeof(CanView<GPSTracker>),
    CanEdit = typeof(CanEdit<GPSTracker>),
    CanDelete = typeof(CanEdit<GPSTracker>)
)]
[UserTracking(typeof(GPSTracker))]
public class GPSTrackerType : Entity, IGPSTrackerType, ILicense<GPSTrackerLicense>
{
    private string? myDescription;
    private GPSTrackerPowerTypeLink? myPower;
    private string? myBatteryFormula;
    private GPSTrackerConnectivityTypeLink? myConnectivity;
    private GPSTrackerLocationTypeLink? myLocationType;

    [EditorSequence(1)]
    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    public string? Description
    {
        get => GetValue(ref myDescription, x => x.Description);
        set => SetValue(ref myDescription, value, x => x.Description);
    }

    [EditorSequence(2)]
    public GPSTrackerPowerTypeLink? Power
    {
        get => GetValue(ref myPower, x => x.Power);
        set => SetValue(ref myPower, value, x => x.Power);
    }
    
    /// <summary>
    /// The formula is written against GPSBatteryFormulaModel and turns a raw reading into a battery
    /// level. It stays hidden from the default grid but keeps its place in the editor order.
    /// </summary>
    [EditorSequence(3)]
    [ExpressionEditor(typeof(GPSBatteryFormulaModel), Visible = Visible.Hidden)]
    public string? BatteryFormula
    {
        get => GetValue(ref myBatteryFormula, x => x.BatteryFormula);
        set => SetValue(ref myBatteryFormula, value, x => x.BatteryFormula);
    }

    [EditorSequence(4)]
    public GPSTrackerConnectivityTypeLink? Connectivity
    {
        get => GetValue(ref myConnectivity, x => x.Connectivity);
        set => SetValue(ref myConnectivity, value, x => x.Connectivity);
    }
    
    [EditorSequence(5)]
    public GPSTrackerLocationTypeLink? LocationType
    {
        get => GetValue(ref myLocationType, x => x.LocationType);
        set => SetValue(ref myLocationType, value, x => x.LocationType);
    }
    
    /// <summary>
    /// Returns null when no description has been set.
    /// </summary>
    public override string? ToString() => Description;
}

/// <summary>
/// Link to a tracker type that copies every IGPSTrackerType field, so a tracker can read them
/// without loading the type. The description is shown but cannot be edited here.
/// </summary>
public class GPSTrackerTypeLink : EntityLink<GPSTrackerType>, IGPSTrackerType
{
    private Guid myID;
    private string? myDescription;
    private GPSTrackerPowerTypeLink? myPower;
    private string? myBatteryFormula;
    private GPSTrackerConnectivityTypeLink? myConnectivity;
    private GPSTrackerLocationTypeLink? myLocationType;

    [PopupEditor(typeof(GPSTrackerType), CanAdd = true)]
    public override Guid ID
    {
        get => GetValue(ref myID, x => x.ID);
        set => SetValue(ref myID, value, x => x.ID);
    }
    
    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    public string? Description
    {
        get => GetValue(ref myDescription, x => x.Description);
        set => SetValue(ref myDescription, value, x => x.Description);
    }
    
    public GPSTrackerPowerTypeLink? Power
    {
        get => GetValue(ref myPower, x => x.Power);
        set => SetValue(ref myPower, value, x => x.Power);
    }
    
    public string? BatteryFormula
    {
        get => GetValue(ref myBatteryFormula, x => x.BatteryFormula);
        set => SetValue(ref myBatteryFormula, value, x => x.BatteryFormula);
    }
    
    public GPSTrackerConnectivityTypeLink? Connectivity
    {
        get => GetValue(ref myConnectivity, x => x.Connectivity);
        set => SetValue(ref myConnectivity, value, x => x.Connectivity);
    }
    
    public GPSTrackerLocationTypeLink? LocationType
    {
        get => GetValue(ref myLocationType, x => x.LocationType);
        set => SetValue(ref myLocationType, value, x => x.LocationType);
    }
}

public class GPSTrackerTypeLookups: EntityLookup<GPSTrackerType>
{
    /// <summary>
    /// Lookups load only plain fields and the primary key, not nested links.
    /// </summary>
    public override Columns<GPSTrackerType> DefineColumns() => new(ColumnTypeFlags.Field | ColumnTypeFlags.Primary);

    /// <summary>
    /// No filter, so every type is offered.
    /// </summary>
    public override Filter<GPSTrackerType>? DefineFilter() => null;

    public override SortOrder<GPSTrackerType>? DefineSortOrder() => new(x => x.Description);
}
