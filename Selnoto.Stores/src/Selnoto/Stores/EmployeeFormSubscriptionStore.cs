/*
 * After each save or delete of a subscription, a log entry is written and
 * FormSubscriptionCache.Subscriptions is set to null, so the cached list does not outlive the
 * change.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Stores;

public class EmployeeFormSubscriptionStore: BaseStore<EmployeeFormSubscription>
{
    protected override void AfterSave(EmployeeFormSubscription? entity)
    {
        base.AfterSave(entity);
        Logger.Send(LogType.Information, UserID, "Resetting Form Subscription Cache");
        FormSubscriptionCache.Subscriptions = null;
    }

    protected override void AfterDelete(EmployeeFormSubscription? entity)
    {
        base.AfterDelete(entity);
        Logger.Send(LogType.Information, UserID, "Resetting Form Subscription Cache");
        FormSubscriptionCache.Subscriptions = null;
    }
}
