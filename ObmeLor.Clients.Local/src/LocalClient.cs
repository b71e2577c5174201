/*
 * Lets the program use the database in-process rather than over a network. LocalClient sends each
 * query, load, multi-query, save and delete straight to DbFactory, tagged with the ClientFactory
 * user, platform and version. Login checks look up the first User row that matches a filter and
 * build ValidationData from it, while 2FA, connection and ping checks always succeed. LocalPusher
 * stands for the one local session, so PushManager hands a push to ClientFactory.PushHandlers only
 * when it targets that session or everyone. Version, release notes and installer come from files
 * under the common app-data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

namespace ObmeLor.Clients;

/// <summary>
/// Knows exactly one session, ClientFactory.SessionID, which belongs to ClientFactory.UserGuid on
/// the Desktop platform.
/// </summary>
internal class LocalPusher : IPusher
{
    public IEnumerable<Guid> GetUserSessions(Guid userID)
    {
        // Any other user ID gets an empty sequence, so lookups for other users find no sessions.
        if (userID == ClientFactory.UserGuid)
            return [ClientFactory.SessionID];
        return [];
    }

    public IEnumerable<Guid> GetSessions(Platform platform)
    {
        // Only Desktop maps to the local session; every other platform gets none.
        if (platform == Platform.Desktop)
            return [ClientFactory.SessionID];
        return [];
    }

    public void PushToAll<TPush>(TPush push) where TPush : BaseObject
    {
        ClientFactory.PushHandlers.Push(typeof(TPush), push);
    }

    public void PushToSession<TPush>(Guid session, TPush push) where TPush : BaseObject
    {
        PushToSession(session, typeof(TPush), push);
    }

    public void PushToSession(Guid session, Type TPush, BaseObject push)
    {
        // A push addressed to any other session is dropped without notice.
        if (session == ClientFactory.SessionID)
        {
            ClientFactory.PushHandlers.Push(TPush, push);
        }
    }
}

/// <summary>
/// Implementation of <see cref="IClient{TEntity}"/> that accesses database directly
/// </summary>
/// <typeparam name="TEntity"></typeparam>
public class LocalClient<TEntity> : SyncBaseClient<TEntity> where TEntity : Entity, new()
{
    /// <summary>
    /// Each new client adds another LocalPusher to PushManager and then polls the local session.
    /// </summary>
    public LocalClient()
    {
        PushManager.AddPusher(new LocalPusher());
        PushManager.Poll(ClientFactory.SessionID);
    }

    protected override IValidationData DoValidate(string userid, string password, Guid session)
    {
        return DoValidate(
            Filter<User>.Where(x => x.UserID).IsEqualTo(userid)
                .And(x => x.Password).IsEqualTo(password),
            session);
    }

    protected override IValidationData DoValidate(string pin, Guid session)
    {
        return
            DoValidate(
                Filter<User>.Where(x => x.PIN).IsEqualTo(pin),
                session);
    }

    protected override IValidationData DoValidate(Guid session)
    {
        return
            DoValidate(
                new Filter<User>().None(),
                session);
    }

    /// <summary>
    /// The store is opened with Guid.Empty and an empty user ID because no user is logged in yet.
    /// Only the ID, UserID, security group and 2FA recipient columns are read, and the first row
    /// returned wins. If two users share a PIN, for example, whichever row the query returns first
    /// is validated.
    /// </summary>
    IValidationData DoValidate(Filter<User> filter, Guid session = default)
    {
        var row = DbFactory.FindStore<User>(Guid.Empty, "", ClientFactory.Platform, ClientFactory.Version, Logger.New())
            .Query(filter, Columns.None<User>()
                .Add(x => x.ID, x => x.UserID, x => x.SecurityGroup.ID, x => x.Recipient2FA)).Rows
            .FirstOrDefault();
        // On success the session slot is Guid.Empty and the expiry is DateTime.MinValue. Any miss,
        // including a PIN lookup, reports UserPassInvalid with empty IDs and a null 2FA recipient.
        if (row is not null)
            return new ValidationData(ValidationStatus.Success, row.Get<User, string>(x => x.UserID, true),
                row.Get<User, Guid>(x => x.ID, true), row.Get<User, Guid>(x => x.SecurityGroup.ID, true), Guid.Empty,
                row.Get<User, string>(x => x.Recipient2FA, true), DateTime.MinValue);
        return new ValidationData(ValidationStatus.UserPassInvalid, "", Guid.Empty, Guid.Empty, Guid.Empty, null, DateTime.MinValue);
    }

    protected override bool DoCheck2FA(string code, Guid? session)
    {
        return true; // no 2FA on local client
    }

    public override bool IsConnected()
    {
        return true;
    }

    protected override CoreTable DoQuery(Filter<TEntity> filter, Columns<TEntity> columns, SortOrder<TEntity>? sort = null, CoreRange? range = null)
    {
        return DbFactory.FindStore<TEntity>(ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New()).Query(filter, columns, sort, range);
    }

    protected override TEntity[] DoLoad(Filter<TEntity>? filter = null, SortOrder<TEntity>? sort = null, CoreRange? range = null)
    {
        // Queries with a null column list and turns each returned row into a TEntity.
        return DbFactory.FindStore<TEntity>(ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New()).Query(filter, null, sort, range).ToObjects<TEntity>().ToArray();
    }

    protected override Dictionary<string, CoreTable> DoQueryMultiple(Dictionary<string, IQueryDef> queries)
    {
        return DbFactory.QueryMultiple(queries, ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New());
    }

    protected override void DoSave(TEntity entity, string auditnote)
    {
        DbFactory.FindStore<TEntity>(ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New()).Save(entity, auditnote);
        // CommitChanges runs only after Save returns, so if Save throws, the entity's edits stay
        // pending.
        entity.CommitChanges();
    }

    protected override void DoSave(IEnumerable<TEntity> entities, string auditnote)
    {
        DbFactory.FindStore<TEntity>(ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New()).Save(entities, auditnote);
        // The same rule holds for a batch: if Save throws, no entity in it is committed.
        foreach (var entity in entities)
            entity.CommitChanges();
    }

    protected override void DoDelete(TEntity entity, string auditnote)
    {
        DbFactory.FindStore<TEntity>(ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New()).Delete(entity, auditnote);
    }

    protected override void DoDelete(IEnumerable<TEntity> entities, string auditnote)
    {
        DbFactory.FindStore<TEntity>(ClientFactory.UserGuid, ClientFactory.UserID, ClientFactory.Platform, ClientFactory.Version, Logger.New()).Delete(entities, auditnote);
    }
    
    protected override bool DoPing()
    {
        // nothing to ping for a Local client
        return true;
    }

    public override DatabaseInfo Info()
    {
        return new DatabaseInfo()
        {
            Version = CoreUtils.GetVersion(),
            ColorScheme = DbFactory.ColorScheme,
            Logo = DbFactory.Logo,
            DatabaseID = DbFactory.ID
        };
    }

    public override string Version()
    {
        // These three methods read from the update folder under the "PRSServer" common app-data
        // directory. A missing file makes the File read throw.
        return File.ReadAllText(Path.Combine(CoreUtils.GetCommonAppData("PRSServer"), "update/version.txt"));
    }

    public override string ReleaseNotes()
    {
        return File.ReadAllText(Path.Combine(CoreUtils.GetCommonAppData("PRSServer"), "update/Release Notes.txt"));
    }

    public override byte[] Installer()
    {
        return File.ReadAllBytes(Path.Combine(CoreUtils.GetCommonAppData("PRSServer"), "update/PrivaTorSetup.exe"));
    }

    public override IEnumerable<string> SupportedTypes()
    {
        return DbFactory.SupportedTypes();
    }
}
