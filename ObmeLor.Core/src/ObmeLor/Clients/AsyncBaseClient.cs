/*
 * Adapts a client whose work is written as asynchronous methods to the synchronous BaseClient
 * surface. Each synchronous override blocks on the matching ...Async call and returns its result.
 * Validation, 2FA checks, queries, loads, saves, deletes, ping and the server info calls all
 * follow this one pattern. The protected Do members pass CancellationToken.None, so a blocked call
 * cannot be cancelled from here.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// Every override is sealed, so a derived client can supply behaviour only through the async
/// methods and cannot add a separate synchronous path.
/// </summary>
public abstract class AsyncBaseClient<TEntity> : BaseClient<TEntity> where TEntity: Entity, new()
{
    /// <summary>
    /// GetAwaiter().GetResult() waits for the task and rethrows its exception directly rather than
    /// wrapped in an AggregateException, so synchronous callers see the same exception type as
    /// async callers.
    /// </summary>
    protected sealed override IValidationData DoValidate(string userid, string password, Guid session = default)
        => DoValidateAsync(userid, password, session, CancellationToken.None).GetAwaiter().GetResult();

    protected sealed override IValidationData DoValidate(string pin, Guid session = default)
        => DoValidateAsync(pin, session, CancellationToken.None).GetAwaiter().GetResult();

    protected sealed override IValidationData DoValidate(Guid session = default)
        => DoValidateAsync(session, CancellationToken.None).GetAwaiter().GetResult();
    
    protected sealed override bool DoCheck2FA(string code, Guid? session)
        => DoCheck2FAAsync(code, session, CancellationToken.None).GetAwaiter().GetResult();

    protected sealed override CoreTable DoQuery(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity> sort = null, CoreRange range = null)
        => DoQueryAsync(filter, columns, sort, range, CancellationToken.None).GetAwaiter().GetResult();

    protected sealed override TEntity[] DoLoad(Filter<TEntity> filter = null, SortOrder<TEntity> sort = null, CoreRange range = null)
        => DoLoadAsync(filter, sort, range, CancellationToken.None).GetAwaiter().GetResult();

    protected sealed override Dictionary<string, CoreTable> DoQueryMultiple(Dictionary<string, IQueryDef> queries)
        => DoQueryMultipleAsync(queries, CancellationToken.None).GetAwaiter().GetResult();
    
    protected sealed override void DoSave(TEntity entity, string auditnote)
        => DoSaveAsync(entity, auditnote, CancellationToken.None).GetAwaiter().GetResult();
    
    
    protected sealed override void DoSave(IEnumerable<TEntity> entities, string auditnote)
        => DoSaveAsync(entities, auditnote, CancellationToken.None).GetAwaiter().GetResult();
    
    
    protected sealed override void DoDelete(TEntity entity, string auditnote)
        => DoDeleteAsync(entity, auditnote, CancellationToken.None).GetAwaiter().GetResult();
    
    
    protected sealed override void DoDelete(IEnumerable<TEntity> entities, string auditnote)
        => DoDeleteAsync(entities, auditnote, CancellationToken.None).GetAwaiter().GetResult();


    protected sealed override bool DoPing()
        => DoPingAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// These four public members call their async forms without any token argument, unlike the
    /// protected Do members above.
    /// </summary>
    public sealed override DatabaseInfo Info()
        => InfoAsync().GetAwaiter().GetResult();

    public sealed override string Version()
        => VersionAsync().GetAwaiter().GetResult();

    public sealed override string ReleaseNotes()
        => ReleaseNotesAsync().GetAwaiter().GetResult();

    public sealed override byte[] Installer()
        => InstallerAsync().GetAwaiter().GetResult();
}
