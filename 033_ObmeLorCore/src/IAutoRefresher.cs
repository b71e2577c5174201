namespace ObmeLor.Core;

public interface IAutoRefresher<TEntity>
{
    /// <summary>
    /// Decides per entity whether it must be posted again after it changes.
    /// </summary>
    bool ShouldRepost(TEntity entity);
}
