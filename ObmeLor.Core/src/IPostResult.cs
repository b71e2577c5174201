/*
 * Describes the outcome of a posting run: every posted entity, plus fragments grouped by type,
 * with success and failure views filtered by each entity's PostedStatus. Entities with any other
 * status appear in neither view.
 */
namespace ObmeLor.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public interface IPostResult<TPostable>
        where TPostable: IPostable
    {
        IEnumerable<TPostable> PostedEntities { get; }
        IEnumerable<TPostable> SuccessfulEntities => PostedEntities.Where(x => x.PostedStatus == PostedStatus.Posted);
        IEnumerable<TPostable> FailedEntities => PostedEntities.Where(x => x.PostedStatus == PostedStatus.PostFailed);

        IEnumerable<KeyValuePair<Type, IEnumerable<IPostableFragment<TPostable>>>> Fragments { get; }
    }
}
