/*
 * Lets GlobalSettingsStore call settings handlers without knowing their settings type. The
 * non-generic interface takes BaseObject, and the generic one forwards each call to its typed
 * method by casting.
 */
using ObmeLor.Core;

namespace ObmeLor.Database.Stores;

public interface ISettingsStoreEventHandler
{

    IStore Parent { set; }

    void BeforeSave(BaseObject entity);

    void AfterSave(BaseObject entity);

    void BeforeDelete(BaseObject entity);

    void AfterDelete(BaseObject entity);

}

public interface ISettingsStoreEventHandler<T>: ISettingsStoreEventHandler where T : BaseObject
{
    
    void BeforeSave(T entity);

    void AfterSave(T entity);

    void BeforeDelete(T entity);

    void AfterDelete(T entity);
    
    /// <summary>
    /// The cast throws InvalidCastException if the object is not a T.
    /// </summary>
    void ISettingsStoreEventHandler.BeforeSave(BaseObject entity) => BeforeSave((T)entity);

    void ISettingsStoreEventHandler.AfterSave(BaseObject entity) => AfterSave((T)entity);

    void ISettingsStoreEventHandler.BeforeDelete(BaseObject entity) => BeforeDelete((T)entity);

    void ISettingsStoreEventHandler.AfterDelete(BaseObject entity) => AfterDelete((T)entity);

}
