namespace ObmeLor.DynamicGrid;

/// <summary>
/// A grid made for one place only; DynamicGridUtils never picks it as the grid for its entity.
/// </summary>
public interface ISpecificGrid
{
}

/// <summary>
/// The grid DynamicGridUtils picks for its entity when several could serve.
/// </summary>
public interface IDefaultGrid
{
}

/// <summary>
/// An extra editor page that DynamicGridUtils adds to every editor of T.
/// </summary>
public interface IDynamicCustomEditorPage<T> : IDynamicEditorPage
{
}
