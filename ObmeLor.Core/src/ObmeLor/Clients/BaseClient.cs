/*
 * Defines an abstract generic client whose public API covers validation, querying, loading,
 * saving, deleting and server info. Almost every public call goes to a matching protected abstract
 * Do* method that a concrete subclass implements. Overloads that take object or non-generic
 * interfaces first cast their arguments to the TEntity-typed forms, so a wrong runtime type fails
 * with an InvalidCastException before subclass code runs. Callback overloads run the Do* work on
 * the thread pool and report back through the callback with either the result or the caught
 * exception. Log messages leave through the OnLog event, which only RaiseLogEvent fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Expressive;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// TEntity must derive from Entity and have a parameterless constructor; the Entity constraint is
/// what lets the object-based Load overloads widen results to Entity[].
/// </summary>
public abstract class BaseClient<TEntity> : IClient<TEntity>
    where TEntity : Entity, new()
{
    public bool ExcludeCustomProperties { get; set; }
    
    #region Validation

    /// <summary>
    /// Three credential forms are validated: user id with password, PIN, and session alone. Each
    /// form has a sync and an async public entry that forwards to its own abstract hook. A session
    /// defaulted with new() is Guid.Empty.
    /// </summary>
    protected abstract IValidationData DoValidate(string userid, string password, Guid session = new());
    /// <summary>
    /// Unlike the hook, this public overload gives session no default, so callers must pass one,
    /// even if it is Guid.Empty.
    /// </summary>
    public virtual IValidationData Validate(string userid, string password, Guid session)
    {
        return DoValidate(userid, password, session);
    }

    /// <summary>
    /// Forwards straight to the async hook, so cancellation behaviour depends entirely on how the
    /// subclass uses ct.
    /// </summary>
    public virtual Task<IValidationData> ValidateAsync(
        string userid, 
        string password, 
        Guid session = new(),
        CancellationToken ct = default)
    {
        return DoValidateAsync(userid, password, session, ct);
    }

    protected abstract Task<IValidationData> DoValidateAsync(
        string userid, 
        string password, 
        Guid session,
        CancellationToken ct
        );

    protected abstract IValidationData DoValidate(string pin, Guid session = new());
    public virtual IValidationData Validate(string pin, Guid session)
    {
        return DoValidate(pin, session);
    }

    public virtual Task<IValidationData> ValidateAsync(
        string pin, 
        Guid session = new(), 
        CancellationToken ct = default)
    {
        return DoValidateAsync(pin, session, ct);
    }

    protected abstract Task<IValidationData> DoValidateAsync(
        string pin, 
        Guid session,
        CancellationToken ct);

    protected abstract IValidationData DoValidate(Guid session = new());
    public virtual IValidationData Validate(Guid session)
    {
        return DoValidate(session);
    }

    public virtual Task<IValidationData> ValidateAsync(
        Guid session, 
        CancellationToken ct = default)
    {
        return DoValidateAsync(session, ct);
    }

    protected abstract Task<IValidationData> DoValidateAsync(Guid session, CancellationToken ct);

    /// <summary>
    /// Here session is nullable, unlike the Validate hooks, so callers can pass null instead of a
    /// Guid.
    /// </summary>
    protected abstract Boolean DoCheck2FA(String code, Guid? session);

    /// <summary>
    /// Not virtual, so subclasses change the sync 2FA path only through DoCheck2FA, whereas the
    /// async entry can itself be overridden.
    /// </summary>
    public Boolean Check2FA(string code, Guid? session)
    {
        return DoCheck2FA(code, session);
    }

    public virtual Task<Boolean> Check2FAAsync(String code, Guid? session = null, CancellationToken ct = default)
    {
        return DoCheck2FAAsync(code, session, ct);
    }

    protected abstract Task<Boolean> DoCheck2FAAsync(String code, Guid? session, CancellationToken ct);

    #endregion
    
    #region Query
    
    #region Sync

    public abstract bool IsConnected();

    protected abstract CoreTable DoQuery(Filter<TEntity> filter, Columns<TEntity> columns,
        SortOrder<TEntity>? sort = null, CoreRange? range = null);

    /// <summary>
    /// Casts each object argument to its TEntity-typed form. A null passes through as null, while
    /// an argument of another type throws InvalidCastException here rather than inside DoQuery.
    /// </summary>
    public CoreTable Query(object? filter = null, object? columns = null, object? sort = null, CoreRange? range = null)
    {
        return DoQuery((Filter<TEntity>?)filter, (Columns<TEntity>)columns, (SortOrder<TEntity>?)sort, range);
    }

    /// <summary>
    /// Uses the same cast route for the non-generic interfaces, so a filter, column set or sort
    /// order built for another entity type fails the cast.
    /// </summary>
    public CoreTable Query(IFilter? filter = null, IColumns? columns = null, ISortOrder? sort = null,
        CoreRange? range = null)
    {
        return DoQuery((Filter<TEntity>?)filter, (Columns<TEntity>?)columns, (SortOrder<TEntity>?)sort, range);
    }

    public CoreTable Query(Filter<TEntity>? filter = null, Columns<TEntity>? columns = null,
        SortOrder<TEntity>? sort = null, CoreRange? range = null)
    {
        return DoQuery(filter, columns, sort, range);
    }

    /// <summary>
    /// DoQuery runs on a thread-pool thread and this method returns at once. The callback runs from
    /// the finally block on that pool thread. The Task from Task.Run is discarded, so an exception
    /// thrown by the callback itself reaches no caller.
    /// </summary>
    public void Query(Filter<TEntity>? filter, Columns<TEntity>? columns, SortOrder<TEntity>? sort,
        CoreRange? range, Action<CoreTable, Exception?> callback)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            CoreTable? result = null;
            try
            {
                result = DoQuery(filter, columns, sort, range);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                // When DoQuery threw, result is still null; the ! only silences the nullable
                // warning, so callbacks must check the exception before using the table.
                callback(result!, Error);
            }
        });
    }

    #endregion
    
    #region Async

    protected abstract Task<CoreTable> DoQueryAsync(Filter<TEntity>? filter, Columns<TEntity>? columns,
        SortOrder<TEntity>? sort, CoreRange? range, CancellationToken ct);
    
    /// <summary>
    /// Not declared async, so a bad cast throws synchronously at the call instead of faulting the
    /// returned Task.
    /// </summary>
    public virtual Task<CoreTable> QueryAsync(object? filter = null, object? columns = null, object? sort = null, CoreRange? range = null,
        CancellationToken ct = default)
    {
        return DoQueryAsync((Filter<TEntity>?)filter, (Columns<TEntity>?)columns, (SortOrder<TEntity>?)sort, range, ct);
    }

    public virtual Task<CoreTable> QueryAsync(Filter<TEntity>? filter = null, Columns<TEntity>? columns = null, SortOrder<TEntity>? sort = null,
        CoreRange? range = null, CancellationToken ct = default)
    {
        return DoQueryAsync(filter, columns, sort, range, ct);
    }

    #endregion
    
    #endregion

    #region Load

    #region Sync

    protected abstract TEntity[] DoLoad(
        Filter<TEntity>? filter = null,
        SortOrder<TEntity>? sort = null,
        CoreRange? range = null);

    /// <summary>
    /// OfType widens TEntity[] to Entity[] and also drops any null elements the hook returned, so
    /// the result can be shorter than DoLoad's array.
    /// </summary>
    public Entity[] Load(object? filter = null, object? sort = null, CoreRange? range = null)
    {
        return DoLoad((Filter<TEntity>?)filter, (SortOrder<TEntity>?)sort, range).OfType<Entity>().ToArray();
    }

    public TEntity[] Load(Filter<TEntity>? filter = null, SortOrder<TEntity>? sort = null, CoreRange? range = null)
    {
        return DoLoad(filter, sort, range);
    }

    /// <summary>
    /// Uses the same thread-pool and callback pattern as the callback Query: the array is null
    /// whenever the exception is set.
    /// </summary>
    public void Load(Filter<TEntity>? filter, SortOrder<TEntity>? sort, CoreRange? range, Action<TEntity[], Exception?> callback)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            TEntity[]? result = null;
            try
            {
                result = DoLoad(filter, sort, range);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                callback(result!, Error);
            }
        });
    }

    #endregion
    
    #region Async

    protected abstract Task<TEntity[]> DoLoadAsync(
        Filter<TEntity>? filter, 
        SortOrder<TEntity>? sort, 
        CoreRange? range, 
        CancellationToken ct);
    
    /// <summary>
    /// This method is declared async, so unlike the other object overloads an invalid cast faults
    /// the returned Task instead of throwing at the call. ConfigureAwait(false) lets the OfType
    /// step run without returning to the caller's synchronization context.
    /// </summary>
    public virtual async Task<Entity[]> LoadAsync(object? filter = null, object? sort = null, CoreRange? range = null,
        CancellationToken ct = default)
    {
        var result = await DoLoadAsync((Filter<TEntity>?)filter, (SortOrder<TEntity>?)sort, range, ct).ConfigureAwait(false);
        return result.OfType<Entity>().ToArray();
    }

    public virtual Task<TEntity[]> LoadAsync(Filter<TEntity>? filter = null, SortOrder<TEntity>? sort = null, CoreRange? range = null,
        CancellationToken ct = default)
    {
        return DoLoadAsync(filter, sort, range, ct);
    }
    
    #endregion

    #endregion

    #region QueryMultiple

    #region Sync

    protected abstract Dictionary<string, CoreTable> DoQueryMultiple(Dictionary<string, IQueryDef> queries);
    
    /// <summary>
    /// An empty dictionary returns a new empty result without calling DoQueryMultiple, so the hook
    /// never receives zero queries from here. A null dictionary throws on Count.
    /// </summary>
    public Dictionary<string, CoreTable> QueryMultiple(Dictionary<string, IQueryDef> queries)
    {
        if (queries.Count == 0) return new Dictionary<string, CoreTable>();
        return DoQueryMultiple(queries);
    }

    /// <summary>
    /// Calls the public QueryMultiple rather than the hook, so the empty-input shortcut applies
    /// here too. Unlike the other callback overloads, the callback comes first in the parameter
    /// list.
    /// </summary>
    public void QueryMultiple(Action<Dictionary<string, CoreTable>, Exception?> callback, Dictionary<string, IQueryDef> queries)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            Dictionary<string, CoreTable>? result = null;
            try
            {
                result = QueryMultiple(queries);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                callback(result!, Error);
            }
        });
    }

    #endregion

    #region Async

    protected abstract Task<Dictionary<string, CoreTable>> DoQueryMultipleAsync(
        Dictionary<string, IQueryDef> queries, 
        CancellationToken ct);
    
    public virtual Task<Dictionary<string, CoreTable>> QueryMultipleAsync(Dictionary<string, IQueryDef> queries, CancellationToken ct = default)
    {
        // Empty input yields an already-completed task holding a new empty dictionary, matching
        // the sync shortcut.
        if (queries.Count == 0) return Task.FromResult(new Dictionary<string, CoreTable>());
        return DoQueryMultipleAsync(queries, ct);
    }
    #endregion
    #endregion
    
    #region Save

    #region Sync

    protected abstract void DoSave(TEntity entity, string auditnote);

    protected abstract void DoSave(IEnumerable<TEntity> entities, string auditnote);
    
    /// <summary>
    /// The ! only silences the nullable warning: a null argument casts to a null TEntity and goes
    /// to DoSave as it is.
    /// </summary>
    public void Save(object? entity, string auditnote)
    {
        var value = (TEntity)entity!;
        DoSave(value, auditnote);
    }

    public void Save(TEntity entity, string auditnote)
    {
        DoSave(entity, auditnote);
    }

    /// <summary>
    /// The callback receives the same entity instance that was passed in, after DoSave ran or
    /// failed, together with any exception.
    /// </summary>
    public void Save(TEntity entity, string auditnote, Action<TEntity, Exception?> callback)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            try
            {
                DoSave(entity, auditnote);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                callback(entity, Error);
            }
        });
    }

    /// <summary>
    /// Select is lazy, so each cast to TEntity happens only as DoSave enumerates. A wrong element
    /// type therefore throws from inside the hook, and every extra enumeration repeats the casts.
    /// </summary>
    public void Save(IEnumerable<object?> entities, string auditnote)
    {
        var values = entities.Select( x => (TEntity)x!);
        DoSave(values, auditnote);

    }

    /// <summary>
    /// The nullable element type is only an annotation; null elements reach DoSave unchanged.
    /// </summary>
    public void Save(IEnumerable<TEntity?> entities, string auditnote)
    {
        DoSave(entities, auditnote);

    }

    /// <summary>
    /// The AsArray value is computed once and handed to both DoSave and the callback. AsArray runs
    /// before the try block, so if it throws the callback is not called.
    /// </summary>
    public void Save(IEnumerable<TEntity?> entities, string auditnote, Action<IEnumerable<TEntity?>, Exception?> callback)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            var result = entities.AsArray();
            try
            {
                DoSave(result, auditnote);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                callback(result, Error);
            }
        });
    }

    #endregion
    
    #region Async

    protected abstract Task DoSaveAsync(TEntity entity, string auditnote, CancellationToken ct);

    protected abstract Task DoSaveAsync(IEnumerable<TEntity> entities, string auditnote, CancellationToken ct);

    /// <summary>
    /// The cast runs before the hook is called, so a wrong type throws at the call rather than
    /// faulting the task.
    /// </summary>
    public virtual Task SaveAsync(object? entity, string auditnote, CancellationToken ct = default)
    {
        return DoSaveAsync((TEntity)entity!, auditnote, ct);
    }

    public virtual Task SaveAsync(TEntity entity, string auditnote, CancellationToken ct = default)
    {
        return DoSaveAsync(entity, auditnote, ct);
    }
    
    /// <summary>
    /// The Select is deferred, so the casts run whenever DoSaveAsync enumerates, possibly after
    /// this method has returned.
    /// </summary>
    public virtual Task SaveAsync(IEnumerable<object?> entities, string auditnote, CancellationToken ct = default)
    {
        return DoSaveAsync(entities.Select( x => (TEntity)x! ), auditnote, ct);
    }

    public virtual Task SaveAsync(IEnumerable<TEntity?> entities, string auditnote, CancellationToken ct = default)
    {
        return DoSaveAsync(entities, auditnote, ct);
    }
    
    #endregion

    #endregion

    #region Delete

    #region Sync
    
    protected abstract void DoDelete(TEntity entity, string auditnote);

    protected abstract void DoDelete(IEnumerable<TEntity> entities, string auditnote);
    
    public void Delete(object? entity, string auditnote)
    {
        DoDelete((TEntity)entity!, auditnote);
    }

    public void Delete(TEntity entity, string auditnote)
    {
        DoDelete(entity, auditnote);
    }

    public void Delete(TEntity entity, string auditnote, Action<TEntity, Exception?> callback)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            try
            {
                DoDelete(entity, auditnote);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                callback(entity, Error);
            }
        });
    }

    /// <summary>
    /// Unlike the Save counterpart, ToList forces every cast up front. A wrong element type throws
    /// here before DoDelete is called, and the hook gets a list it can enumerate more than once.
    /// </summary>
    public void Delete(IEnumerable<object?> entities, string auditnote)
    {
        var value = entities.Select(x => (TEntity)x!).ToList();
        
        DoDelete(value, auditnote);
    }

    public void Delete(IEnumerable<TEntity?> entities, string auditnote)
    {
        DoDelete(entities, auditnote);

    }

    /// <summary>
    /// ToArray snapshots the input on the pool thread, outside the try block, so if enumeration
    /// throws the callback is not called. The array serves as the IList passed to the callback.
    /// </summary>
    public void Delete(IEnumerable<TEntity?> entities, string auditnote, Action<IList<TEntity?>, Exception?> callback)
    {
        Task.Run(() =>
        {
            Exception? Error = null;
            var result = entities.ToArray();
            try
            {
                DoDelete(result, auditnote);
            }
            catch (Exception exception)
            {
                Error = exception;
            }
            finally
            {
                callback(result, Error);
            }
        });
    }

    #endregion

    #region Async
    
    protected abstract Task DoDeleteAsync(TEntity entity, string auditnote, CancellationToken ct);

    protected abstract Task DoDeleteAsync(IEnumerable<TEntity> entities, string auditnote, CancellationToken ct);

    public virtual Task DeleteAsync(object? entity, string auditnote, CancellationToken ct = default)
    {
        return DoDeleteAsync((TEntity)entity!, auditnote, ct);
    }
    
    public virtual Task DeleteAsync(TEntity entity, string auditnote, CancellationToken ct = default)
    {
        return DoDeleteAsync(entity, auditnote, ct);
    }
    
    public virtual Task DeleteAsync(IEnumerable<object?> entities, string auditnote, CancellationToken ct = default)
    {
        // Casts are deferred here as in SaveAsync, not forced eagerly as in the sync Delete.
        return DoDeleteAsync(entities.Select(x => (TEntity)x!), auditnote, ct);
    }
    
    public virtual Task DeleteAsync(IEnumerable<TEntity?> entities, string auditnote, CancellationToken ct = default)
    {
        return DoDeleteAsync(entities, auditnote, ct);
    }
    
    #endregion

    #endregion

    #region Info
    
    public abstract DatabaseInfo Info();
    public abstract Task<DatabaseInfo> InfoAsync(CancellationToken ct = default);
    public abstract String Version();
    public abstract Task<string> VersionAsync(CancellationToken ct = default);
    public abstract String ReleaseNotes();
    public abstract Task<string> ReleaseNotesAsync(CancellationToken ct = default);
    public abstract Byte[] Installer();
    public abstract Task<byte[]> InstallerAsync(CancellationToken ct = default);
    public abstract IEnumerable<String> SupportedTypes();

    /// <summary>
    /// A field-like event can only be invoked inside the declaring class, so subclasses raise it
    /// through RaiseLogEvent.
    /// </summary>
    public event LogEvent? OnLog;

    /// <summary>
    /// Defaults to one minute (0 hours, 1 minute, 0 seconds).
    /// </summary>
    public TimeSpan Timeout { get; set; } = new(0, 1, 0);

    #endregion
    
    #region Misc

    protected abstract bool DoPing();
    public bool Ping()
    {
        return DoPing();
    }

    protected abstract Task<bool> DoPingAsync(CancellationToken ct);
    public virtual Task<bool> PingAsync(CancellationToken ct = default)
    {
        return DoPingAsync(ct);
    }
    
    /// <summary>
    /// Returns null when Installer gives null, otherwise a MemoryStream over that byte array; the
    /// caller owns the stream.
    /// </summary>
    public virtual Stream? InstallerStream()
    {
        var installer = Installer();
        return installer == null ? null : new MemoryStream(installer);
    }
    #endregion

    #region Internal

    /// <summary>
    /// The null-conditional invoke makes this a no-op when nothing is subscribed. The format
    /// argument is forwarded as given, with no formatting applied here.
    /// </summary>
    protected void RaiseLogEvent(LogType type, string userid, string format, Guid transaction)
    {
        OnLog?.Invoke(type, userid, format, transaction);
    }

    #endregion
}
