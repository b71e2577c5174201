using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeLor.Clients;

/// <summary>
/// Client contract for login, queries, saving and deleting; each blocking call has an async twin
/// taking a cancellation token.
/// </summary>
public interface IClient: ObmeLor.Core.IQueryProvider
{
    
    /// <summary>
    /// Checks the credentials provided against the server. Returns validation information.
    /// If successful, the validation information will cache an authentication token that will be used to authenticate future queries.
    /// </summary>
    /// <param name="userid"></param>
    /// <param name="password"></param>
    /// <param name="session">The session ID of a previous session; used to determine whether a user is setting up 2FA from a prior login session</param>
    /// <returns></returns>
    IValidationData Validate(string userid, string password, Guid session = default);
    
    /// <summary>
    /// Checks the credentials provided against the server asynchronously. Returns validation information.
    /// If successful, the validation information will cache an authentication token that will be used to authenticate future queries.
    /// </summary>
    /// <param name="userid"></param>
    /// <param name="password"></param>
    /// <param name="session">The session ID of a previous session; used to determine whether a user is setting up 2FA from a prior login session</param>
    /// <returns></returns>
    Task<IValidationData> ValidateAsync(string userid, string password, Guid session = default, CancellationToken ct = default);

    /// <summary>
    /// Validates a PIN. Returns validation information. 
    /// If successful, the validation information will cache an authentication token that will be used to authenticate future queries.
    /// </summary>
    /// <param name="pin"></param>
    /// <param name="session">The session ID of a previous session; used to determine whether a user is setting up 2FA from a prior login session</param>
    /// <returns></returns>
    IValidationData Validate(string pin, Guid session = default);

    /// <summary>
    /// Validates a PIN asynchronously. Returns validation information. 
    /// If successful, the validation information will cache an authentication token that will be used to authenticate future queries.
    /// </summary>
    /// <param name="pin"></param>
    /// <param name="session">The session ID of a previous session; used to determine whether a user is setting up 2FA from a prior login session</param>
    /// <returns></returns>
    Task<IValidationData> ValidateAsync(string pin, Guid session = default, CancellationToken ct = default);

    /// <summary>
    /// Validates a session ID. Returns validation information. 
    /// If successful, the validation information will cache an authentication token that will be used to authenticate future queries.
    /// </summary>
    /// <param name="session"></param>
    /// <returns></returns>
    IValidationData Validate(Guid session);

    /// <summary>
    /// Validates a session ID asynchronously. Returns validation information. 
    /// If successful, the validation information will cache an authentication token that will be used to authenticate future queries.
    /// </summary>
    /// <param name="session"></param>
    /// <returns></returns>
    Task<IValidationData> ValidateAsync(Guid session, CancellationToken ct = default);


    /// <summary>
    /// Verifies 2FA code against most recent Validate call and setups 2FA for passing.
    /// </summary>
    /// <param name="code"></param>
    /// <param name="session">The user session to ensure the same user is sending requests</param>
    /// <returns></returns>
    bool Check2FA(string code, Guid? session = null);

    /// <summary>
    /// Verifies 2FA code against most recent Validate call and setups 2FA for passing asynchronously.
    /// </summary>
    /// <param name="code"></param>
    /// <param name="session">The user session to ensure the same user is sending requests</param>
    /// <returns></returns>
    Task<bool> Check2FAAsync(string code, Guid? session = null, CancellationToken ct = default);

    /// <summary>
    /// Reports the current connection state without contacting the server, unlike Ping.
    /// </summary>
    bool IsConnected();

    /// <summary>
    /// All arguments are optional; passing none queries with no filter, default columns, no sort
    /// and no range.
    /// </summary>
    CoreTable Query(object filter = null, object columns = null, object sort = null, CoreRange range = null);

    Task<CoreTable> QueryAsync(object filter = null, object columns = null, object sort = null,
        CoreRange range = null, CancellationToken ct = default);

    /// <summary>
    /// Loads whole entities rather than a table of chosen columns.
    /// </summary>
    Entity[] Load(object filter = null, object sort = null, CoreRange range = null);

    Task<Entity[]> LoadAsync(object filter = null, object sort = null, CoreRange range = null, CancellationToken ct = default);

    /// <summary>
    /// Runs several named queries together; results come back keyed by the same names used in the
    /// request.
    /// </summary>
    Dictionary<string, CoreTable> QueryMultiple(Dictionary<string, IQueryDef> queries);

    /// <summary>
    ///     Schedule a multiple query request.
    ///     Call the callback on completion.
    /// </summary>
    /// <param name="callback"></param>
    /// <param name="queries"></param>
    void QueryMultiple(Action<Dictionary<string, CoreTable>, Exception> callback, Dictionary<string, IQueryDef> queries);

    /// <summary>
    /// Async form of the multiple query; results are keyed by the names in the request.
    /// </summary>
    Task<Dictionary<string, CoreTable>> QueryMultipleAsync(Dictionary<string, IQueryDef> queries, CancellationToken ct = default);

    /// <summary>
    /// The audit note is recorded with the change.
    /// </summary>
    void Save(Object entity, String auditnote);
    Task SaveAsync(Object entity, String auditnote, CancellationToken ct = default);

    // Multiple save command
    void Save(IEnumerable<Object> entities, String auditnote);
    /// <summary>
    /// Saves several entities in one call, all sharing the same audit note.
    /// </summary>
    Task SaveAsync(IEnumerable<Object> entities, String auditnote, CancellationToken ct = default);

    void Delete(Object entity, String auditnote);
    /// <summary>
    /// Async delete of a single entity, with an audit note recorded against it.
    /// </summary>
    Task DeleteAsync(Object entity, String auditnote, CancellationToken ct = default);


    // Multiple delete command
    void Delete(IEnumerable<Object> entities, String auditnote);
    /// <summary>
    /// Deletes several entities in one call, all sharing the same audit note.
    /// </summary>
    Task DeleteAsync(IEnumerable<Object> entities, String auditnote, CancellationToken ct = default);

    // Ping the system to see if it's online
    Boolean Ping();
    /// <summary>
    /// Async check of whether the server is online.
    /// </summary>
    Task<Boolean> PingAsync(CancellationToken ct = default);

    // Gets Database info (Version, and various flags set on the database)
    DatabaseInfo Info();
    /// <summary>
    /// Async form of Info, returning the database version and flags.
    /// </summary>
    Task<DatabaseInfo> InfoAsync(CancellationToken ct = default);

    // Gets the server version number in text format
    String Version();
    /// <summary>
    /// Async form of Version, returning the server version as text.
    /// </summary>
    Task<String> VersionAsync(CancellationToken ct = default);

    // Gets the server release notes in HTML format
    string ReleaseNotes();

    /// <summary>
    /// Async form of ReleaseNotes, returning HTML.
    /// </summary>
    Task<string> ReleaseNotesAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the whole installer in memory; InstallerStream avoids holding it all at once.
    /// </summary>
    byte[] Installer();
    Task<byte[]> InstallerAsync(CancellationToken ct = default);
    /// <summary>
    /// The caller owns the returned stream and should dispose it.
    /// </summary>
    Stream InstallerStream();

    /// <summary>
    /// Provides the list of entities supported by this client
    /// </summary>
    /// <returns></returns>
    public IEnumerable<string> SupportedTypes();

    /// <summary>
    /// Raised when the client writes a log entry.
    /// </summary>
    event LogEvent OnLog;
}

/// <summary>
/// Typed client that adds strongly typed filters and sort orders for one entity type.
/// </summary>
public interface IClient<TEntity>: IClient, IQueryProvider<TEntity> where TEntity: Entity, new()
{
    TEntity[] Load(Filter<TEntity> filter = null, SortOrder<TEntity> sort = null, CoreRange range = null);
    Task<TEntity[]> LoadAsync(Filter<TEntity> filter = null, SortOrder<TEntity> sort = null, CoreRange range = null, CancellationToken ct = default);
    
    /// <summary>
    /// Callback form: the callback receives the results on success or an exception on failure.
    /// </summary>
    void Load(Filter<TEntity> filter, SortOrder<TEntity> sort, CoreRange range, Action<TEntity[], Exception> callback);
    
}
