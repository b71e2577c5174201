namespace ObmeLor.DynamicGrid;

/// <summary>
/// A column's summary row definition; the UI components turn each kind into their own summary.
/// </summary>
public interface IDynamicGridSummary
{
}
