/*
 * A pull engine returns its pulled TPostable items as one IPullResult.
 */
namespace ObmeLor.Core;

public interface IPullerEngine<TPostable>
    where TPostable: Entity, IPostable, IRemotable, IPersistent, new()
{
    IPullResult<TPostable> Pull();
}
