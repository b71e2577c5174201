namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Any column of a dynamic grid, data or action; the sender of DynamicColumnEntityChangedEvent.
    /// </summary>
    public interface IDynamicColumnBase
    {
    }
}
