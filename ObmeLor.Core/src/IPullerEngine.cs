/*
 * Gives engines that implement DoPull a default Pull that calls it. The known pull exceptions pass
 * through untouched, and any other exception is logged before it is rethrown.
 */
using System;

namespace ObmeLor.Core
{
    public interface IPullerEngine<TPostable, TPoster> : IPullerEngine<TPostable>
            where TPostable: Entity, IPostable, IRemotable, IPersistent, new()
    {
        IPullResult<TPostable> DoPull();
        
        IPullResult<TPostable> IPullerEngine<TPostable>.Pull()
        {
            try
            {
                return DoPull();
            }
            catch (Postable.PullCancelledException)
            {
                throw;
            }
            catch (Postable.MissingSettingException)
            {
                throw;
            }
            catch (Postable.PullFailedMessageException)
            {
                throw;
            }
            catch (Exception exc)
            {
                Logger.Send(LogType.Error, "", $"Post Failed: {CoreUtils.FormatException(exc)}");
                throw;
            }
        }
    }
}
