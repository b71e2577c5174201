namespace ObmeLor.Core;

public interface IAutoRefresher<TEntity>
{
    /// <summary>
    /// Decides per entity whether it must be posted again after it changes.
    /// </summary>
    bool ShouldRepost(TEntity entity);
}

/// <summary>
/// A poster of TEntity whose posted entities are checked by a TRefresher after they change.
/// </summary>
public interface IAutoRefreshPoster<TEntity, TRefresher>
{
}
