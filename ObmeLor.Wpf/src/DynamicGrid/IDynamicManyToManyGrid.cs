namespace ObmeLor.DynamicGrid;

/// <summary>
/// An editor page listing the TManyToMany links of a TThis; DynamicGridUtils finds hand-written
/// grids for a link through this interface.
/// </summary>
public interface IDynamicManyToManyGrid<TManyToMany, TThis> : IDynamicEditorPage
{
}
