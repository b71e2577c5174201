/*
 * Describes a GPS tracker type entity with a description, power, battery formula, connectivity and
 * location type, plus a link class that copies those values alongside an ID and a lookup that
 * lists the entities. The entity and the link both implement IGPSTrackerType, and every property
 * goes through the base GetValue and SetValue helpers with its own backing field. The battery
 * formula is stored as expression text whose model exposes a single BatteryLevel value.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

public class GPSBatteryFormulaModel : IExpressionModel<double>
{
    public double BatteryLevel { get; set; }
}

/// <summary>
/// Viewing uses CanView&lt;GPSTracker&gt;, while editing and deleting both use
/// CanEdit&lt;GPSTracker&gt;, so the tracker rights govern this type.
/// </summary>
[EntitySecurity(
    CanView = typeof(CanView<GPSTracker>),
    CanEdit = typeof(CanEdit<GPSTracker>),
    CanDelete = typeof(CanEdit<GPSTracker>)
)]
[UserTracking(typeof(GPSTracker))]
public class GPSTrackerType : Entity, IRemotable, IPersistent, IGPSTrackerType, ILicense<GPSTrackerLicense>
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
        get => GetValue(ref myDescription);
        set => SetValue(ref myDescription, value);
    }

    [EditorSequence(2)]
    public GPSTrackerPowerTypeLink? Power
    {
        get => GetValue(ref myPower);
        set => SetValue(ref myPower, value);
    }
    
    /// <summary>
    /// Stored as text only; the expression is typed against GPSBatteryFormulaModel and its editor
    /// is hidden.
    /// </summary>
    [EditorSequence(3)]
    [ExpressionEditor(typeof(GPSBatteryFormulaModel), Visible = Visible.Hidden)]
    public string? BatteryFormula
    {
        get => GetValue(ref myBatteryFormula);
        set => SetValue(ref myBatteryFormula, value);
    }

    [EditorSequence(4)]
    public GPSTrackerConnectivityTypeLink? Connectivity
    {
        get => GetValue(ref myConnectivity);
        set => SetValue(ref myConnectivity, value);
    }
    
    [EditorSequence(5)]
    public GPSTrackerLocationTypeLink? LocationType
    {
        get => GetValue(ref myLocationType);
        set => SetValue(ref myLocationType, value);
    }
    
    /// <summary>
    /// Returns Description as is, so the result is null when no description is set.
    /// </summary>
    public override string? ToString() => Description;
}

/// <summary>
/// Implements IGPSTrackerType like the entity, so either can be passed where that interface is
/// expected.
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
        get => GetValue(ref myID);
        set => SetValue(ref myID, value);
    }
    
    /// <summary>
    /// Shown by default but with Editable.Hidden, unlike the entity's editable Description.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    public string? Description
    {
        get => GetValue(ref myDescription);
        set => SetValue(ref myDescription, value);
    }
    
    public GPSTrackerPowerTypeLink? Power
    {
        get => GetValue(ref myPower);
        set => SetValue(ref myPower, value);
    }
    
    public string? BatteryFormula
    {
        get => GetValue(ref myBatteryFormula);
        set => SetValue(ref myBatteryFormula, value);
    }
    
    public GPSTrackerConnectivityTypeLink? Connectivity
    {
        get => GetValue(ref myConnectivity);
        set => SetValue(ref myConnectivity, value);
    }
    
    public GPSTrackerLocationTypeLink? LocationType
    {
        get => GetValue(ref myLocationType);
        set => SetValue(ref myLocationType, value);
    }
}

public class GPSTrackerTypeLookups: EntityLookup<GPSTrackerType>
{
    public override Columns<GPSTrackerType> DefineColumns() => new(ColumnTypeFlags.Local | ColumnTypeFlags.IncludeID);

    /// <summary>
    /// A null filter is returned, and rows are sorted by Description below.
    /// </summary>
    public override Filter<GPSTrackerType>? DefineFilter() => null;

    public override SortOrder<GPSTrackerType>? DefineSortOrder() => new(x => x.Description);
}
