/*
 * A change-tracking contract: check, commit or cancel changes, and switch the observing of changes
 * on or off.
 */
namespace ObmeLor.Core;

public interface IBaseObject
{
    bool IsChanged();
    void CancelChanges();
    void CommitChanges();

    bool IsObserving();
    void SetObserving(bool active);
}
