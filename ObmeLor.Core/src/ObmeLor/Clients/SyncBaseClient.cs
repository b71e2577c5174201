/*
 * Lets a client be written with blocking methods only. Each async member of the base client is
 * sealed here and runs the matching synchronous method, such as DoValidate, DoQuery, DoSave or
 * Info, on a thread-pool task. Subclasses supply the synchronous methods, and the sealing stops
 * them from replacing the async ones.
 */
using System.Text.Json;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Clients;

public abstract class SyncBaseClient<TEntity> : BaseClient<TEntity> where TEntity : Entity, new()
{
    /// <summary>
    /// The token given to Task.Run cancels the work only if it fires before the task starts. Once
    /// the synchronous call is running it runs to completion, because it never receives the token.
    /// </summary>
    protected sealed override Task<IValidationData> DoValidateAsync(string userid, string password, Guid session, CancellationToken ct) => Task.Run(() => DoValidate(userid, password, session), ct);
    
    protected sealed override Task<IValidationData> DoValidateAsync(string pin, Guid session, CancellationToken ct) => Task.Run(() => DoValidate(pin, session), ct);

    protected sealed override Task<IValidationData> DoValidateAsync(Guid session, CancellationToken ct) => Task.Run(() => DoValidate(session), ct);

    protected sealed override Task<bool> DoCheck2FAAsync(string code, Guid? session, CancellationToken ct) => Task.Run(() => DoCheck2FA(code, session), ct);

    protected sealed override Task<CoreTable> DoQueryAsync(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity> sort, CoreRange range, CancellationToken ct) => Task.Run(() => DoQuery(filter, columns, sort, range), ct);

    protected sealed override Task<TEntity[]> DoLoadAsync(Filter<TEntity> filter, SortOrder<TEntity> sort, CoreRange range, CancellationToken ct) => Task.Run(() => DoLoad(filter, sort, range), ct);

    /// <summary>
    /// The whole dictionary of query definitions goes to DoQueryMultiple in one call, and its
    /// result dictionary becomes the task's result.
    /// </summary>
    protected sealed override Task<Dictionary<string, CoreTable>> DoQueryMultipleAsync(Dictionary<string, IQueryDef> queries, CancellationToken ct) => Task.Run(() => DoQueryMultiple(queries), ct);

    protected sealed override Task DoSaveAsync(TEntity entity, string auditnote, CancellationToken ct) => Task.Run(() => DoSave(entity, auditnote), ct);
    
    protected sealed override Task DoSaveAsync(IEnumerable<TEntity> entities, string auditnote, CancellationToken ct) => Task.Run(() => DoSave(entities, auditnote), ct);
    
    protected sealed override Task DoDeleteAsync(TEntity entity, string auditnote, CancellationToken ct) => Task.Run(() => DoDelete(entity, auditnote), ct);

    protected sealed override Task DoDeleteAsync(IEnumerable<TEntity> entities, string auditnote, CancellationToken ct) => Task.Run(() => DoDelete(entities, auditnote), ct);

    protected sealed override Task<bool> DoPingAsync(CancellationToken ct) => Task.Run(() => DoPing(), ct);

    /// <summary>
    /// Info, version, release notes and installer are public, unlike the protected Do methods, but
    /// they wrap their synchronous counterparts in the same way.
    /// </summary>
    public sealed override Task<DatabaseInfo> InfoAsync(CancellationToken ct = default) => Task.Run(() => Info(), ct);

    public sealed override Task<string> VersionAsync(CancellationToken ct = default) => Task.Run(() => Version(), ct);

    public sealed override Task<string> ReleaseNotesAsync(CancellationToken ct = default) => Task.Run(() => ReleaseNotes(), ct);

    public sealed override Task<byte[]> InstallerAsync(CancellationToken ct = default) => Task.Run(() => Installer(), ct);
}
