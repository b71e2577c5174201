/*
 * Exposes the items produced by one pull, each for a TPostable entity.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IPullResult<TPostable>
    where TPostable : IPostable
{
    IEnumerable<PullResultItem<TPostable>> PulledEntities { get; }
}
