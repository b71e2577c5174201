/*
 * Handles the server's REST requests: login and two-factor checks, server info, and query, save
 * and delete calls for entity types. Each data method first passes its request to ValidateRequest,
 * which gives back a guid and a user ID. An empty guid ends the call at once with InvalidUser.
 * Otherwise the method logs the call, uses DbFactory or a store from DbFactory.FindStore for the
 * work, and sets Success or Error on the response. Saves and deletes then call
 * CredentialsCache.Refresh. The static flags are shared by every call and change how Validate and
 * Info respond.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;

namespace ObmeLor.API;

/// <summary>
/// Entry points that are not tied to one entity type, plus the request check that every data method
/// in both classes runs first.
/// </summary>
public class RestService
{
    /// <summary>
    /// When false, Validate never reports PasswordExpired and returns DateTime.MinValue as the
    /// password expiration on every success path.
    /// </summary>
    public static bool CheckPasswordExpiration { get; set; } = true;
    /// <summary>
    /// Only read by Info, which reports it to the client in DatabaseInfo.
    /// </summary>
    public static bool IsHTTPS { get; set; } = false;
    
    protected static void GarbageCollection()
    {
    }
    
    /// <summary>
    /// Validates that the request came from a valid host.
    /// This doesn't neccessarily mean that the user credentials are correct...
    /// </summary>
    /// <param name="request"></param>
    /// <param name="userID"></param>
    /// <returns></returns>
    protected static Guid ValidateRequest(Request request, out string userID)
    {
        // The session guid from the credentials decides which of the three outcomes below applies.
        var session = request.Credentials.Session;
        
        if (session != Guid.Empty)  // Request has a valid session: this should be true in 99% of cases
        {
            // Only a non-empty result renews the session expiry, so a failed lookup does not
            // extend anything; the id found here is returned as-is.
            var id = CredentialsCache.Validate(session, out userID);
            if (id != Guid.Empty)
                CredentialsCache.RefreshSessionExpiry(session);
            return id;
        }
        
        // Case-specific bypass request: Odd one out, but necessary for full login automation/fault tolerance
        if (request.Credentials.UserID != null && request.Credentials.Password != null 
            && CredentialsCache.IsBypassed(request.Credentials.UserID, request.Credentials.Password))
        {
            // The bypass path gives an empty user ID, not null, and the all-ones guid, which
            // callers pass on to DbFactory like any other id.
            userID = "";
            return CoreUtils.FullGuid;
        }

        // Oh well...
        userID = null;
        // Guid.Empty is the one value callers check for to reject the request, and userID is left
        // null.
        return Guid.Empty;
    }

    #region Methods
    
    /// <summary>
    /// Runs several named queries in one call; isSecure decides whether entities marked ISecure may
    /// be read.
    /// </summary>
    public static MultiQueryResponse QueryMultiple(MultiQueryRequest request, bool isSecure, Logger logger)
    {
        // Start time of the call; the completion and failure logs subtract it and print whole
        // milliseconds padded to eight digits, so 42 ms shows as 00000042.
        var timeOut = DateTime.Now;
        var result = new MultiQueryResponse();

        var id = ValidateRequest(request, out var userID);
        if (id == Guid.Empty)
            return result.Status(StatusCode.InvalidUser);

        logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] QueryMultiple({request.Queries.Count})");

        try
        {
            var queries = new Dictionary<string, IQueryDef>();
            foreach (var (key, value) in request.Queries)
            {
                // The request names each entity type by a value that GetEntity turns into a
                // runtime Type.
                var type = value.Type.GetEntity();
                // A secure entity over an insecure channel is only logged and skipped, so its key
                // is left out of the dictionary passed to DbFactory while the other queries still
                // run.
                if (type.IsAssignableTo(typeof(ISecure)) && !isSecure)
                {
                    logger.Send(LogType.Warning, userID, $"{value.Type} is a secure entity. Request failed");
                    continue;
                }
                var query = new QueryDef(type, value.Filter, value.Columns, value.Sort, null);
                // Dictionary.Add throws on a duplicate key, but request.Queries is enumerated by
                // key, so each key is met once.
                queries.Add(key, query);
            }

            // The validated id, user ID, platform and version go to DbFactory along with the
            // queries.
            result.Tables = DbFactory.QueryMultiple(queries, id, userID, request.Credentials.Platform, request.Credentials.Version, logger);

            result.Status = StatusCode.Success;

            logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] QueryMultiple Complete");
        }
        catch (Exception caught)
        {
            // Any exception from building the queries or from DbFactory turns into an Error status
            // with the exception message added for the client.
            result.Status = StatusCode.Error;
            result.Messages.Add(caught.Message);
            logger.Send(LogType.Warning, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] QueryMultiple Failed: {caught.Message} ");
        }
        
        GarbageCollection();

        return result;
    }
    
    /// <summary>
    /// Logs a user in. A live session is tried first, then a PIN or a user ID and password. One
    /// ValidationStatus is chosen in a fixed order: Failed, PasswordExpired, Okay for an existing
    /// session, Okay with a new session, then Require2FA.
    /// </summary>
    public static ValidateResponse Validate(ValidateRequest request, Logger logger)
    {
        var result = new ValidateResponse();
        
        User user = null;
        var alreadyLoggedIn = false;
        
        #region Session Login
        
        // A session that still validates marks the user as already logged in, which later skips
        // the new-session and 2FA branches.
        if (request.Credentials.Session != Guid.Empty)
        {
            var session = request.Credentials.Session;
            user = CredentialsCache.Validate(session);
            if (user != null)
            {
                logger.Send(LogType.Message, "",  $"{session} re-logged in!");
                CredentialsCache.RefreshSessionExpiry(session);
                alreadyLoggedIn = true;
            }
        }
        
        #endregion
        
        #region New User / PIN Login
        
        if (user == null)
        {
            if (request.UsePIN)
            {
                logger.Send(LogType.Message, "", "Login request with PIN");
                user = CredentialsCache.ValidateUser(request.PIN);
            }
            else
            {
                // Values given directly on the request win over those in the credentials; if
                // either is still null the call ends with Error before any lookup.
                var userID = request.UserID ?? request.Credentials.UserID;
                var password = request.Password ?? request.Credentials.Password;
                if (userID == null || password == null)
                    return result.Status(StatusCode.Error);
                    
                user = CredentialsCache.ValidateUser(userID, password);
                // When the user lookup returns the all-ones guid, this login is not logged.
                if (user?.ID != CoreUtils.FullGuid)
                    logger.Send(LogType.Message, userID, "Login request for " + userID);
            }
        }
        
        #endregion
    
        #region Validate and Sessioning
        
        // Success only means the request was handled; whether the login worked is carried by
        // ValidationStatus, so a wrong password still returns Success with Failed.
        result.Status = StatusCode.Success;
        
        if (user == null)
        {
            logger.Send(LogType.Message, "", "Login failed!");
            result.ValidationStatus = ValidationStatus.Failed;
        }
        else if (CheckPasswordExpiration && !request.UsePIN && user.PasswordExpiration > DateTime.MinValue && user.PasswordExpiration < DateTime.Now)
        {
            logger.Send(LogType.Message, user.UserID, "Password for (" + user.UserID + ") has expired!");
            result.ValidationStatus = ValidationStatus.PasswordExpired;
        }
        else if (alreadyLoggedIn)
        {
            logger.Send(LogType.Message, user.UserID, "Login (" + user.UserID + ") success!");
            result.ValidationStatus = ValidationStatus.Okay;
            result.UserGuid = user.ID;
            result.UserID = user.UserID;
            result.SecurityID = user.SecurityGroup.ID;
            // The session already in use is returned unchanged rather than a new one being made.
            result.Session = request.Credentials.Session;
            result.PasswordExpiration = CheckPasswordExpiration ? user.PasswordExpiration : DateTime.MinValue;
        }
        else if (user.ID == CoreUtils.FullGuid || !user.Use2FA)
        {
            logger.Send(LogType.Message, user.UserID, "Login (" + user.UserID + ") success!");
            result.ValidationStatus = ValidationStatus.Okay;
            result.UserGuid = user.ID;
            result.UserID = user.UserID;
            result.SecurityID = user.SecurityGroup.ID;
            result.Session = user.ID == CoreUtils.FullGuid ? CredentialsCache.NewSession(user, true, DateTime.MaxValue) : CredentialsCache.NewSession(user, true);
            result.PasswordExpiration = CheckPasswordExpiration ? user.PasswordExpiration : DateTime.MinValue;
        }
        else
        {
            logger.Send(LogType.Message, user.UserID, "Login (" + user.UserID + ") requires 2FA. Sending code...");
            // SendCode returns a session only when the code was sent; the pattern match both tests
            // for null and names the value. That session is then the one Check2FA is called with.
            if (CredentialsCache.SendCode(user.ID, out var recipient2FA) is { } session)
            {
                result.ValidationStatus = ValidationStatus.Require2FA;
                result.UserGuid = user.ID;
                result.UserID = user.UserID;
                result.SecurityID = user.SecurityGroup.ID;
                result.Session = session;
                result.Recipient2FA = recipient2FA;
                result.PasswordExpiration = CheckPasswordExpiration ? user.PasswordExpiration : DateTime.MinValue;
            }
            else
            {
                // A failed send is reported as Error with a message, and no user data is put in
                // the response.
                result.Status = StatusCode.Error;
                result.Messages.Add("Code failed to send");
            }
        }
        
        #endregion
        
        return result;
    }

    /// <summary>
    /// Checks a 2FA code against the session from Validate's Require2FA result. Status is always
    /// Success; the outcome is only in Valid.
    /// </summary>
    public static Check2FAResponse Check2FA(Check2FARequest request, Logger logger)
    {
        var result = new Check2FAResponse();
        logger.Send(LogType.Message, "", $"2FA check for session {request.Credentials.Session}");
        result.Valid = CredentialsCache.ValidateCode(request.Credentials.Session, request.Code);
        result.Status = StatusCode.Success;
        return result;
    }
    
    /// <summary>
    /// Needs no credentials and reads only static settings, so clients can call it before logging
    /// in.
    /// </summary>
    public static InfoResponse Info(InfoRequest request, Logger logger)
    {
        var result = new InfoResponse(new DatabaseInfo(DbFactory.ColorScheme, DbFactory.Logo, CoreUtils.GetVersion(), IsHTTPS, DbFactory.RestPort, DbFactory.RPCPort, DbFactory.ID));
        result.Status = StatusCode.Success;
        return result;
    }
    
    #endregion
}

/// <summary>
/// Per-entity versions of list, save and delete, all built the same way on ValidateRequest and a
/// store from DbFactory.FindStore.
/// </summary>
public class RestService<TEntity> : RestService
    where TEntity : Entity, new()
{
    /// <summary>
    /// Keeps only the part after the last dot for the log lines, so "A.B" becomes "B".
    /// </summary>
    private static string SimpleName(Type t) => t.Name.Split('.').Last();
    
    #region Methods
    
    public static QueryResponse<TEntity> List(QueryRequest<TEntity> request, Logger logger)
    {
        
        var timeOut = DateTime.Now;
        var result = new QueryResponse<TEntity>();

        var id = ValidateRequest(request, out var userID);
        if (id == Guid.Empty)
            return result.Status(StatusCode.InvalidUser);

        // A missing filter or sort is logged as an empty pair of brackets; the sort is written in
        // OData form.
        logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] Query{SimpleName(typeof(TEntity))}: Filter=[{(request.Filter != null ? request.Filter.ToString() : "")}] Sort=[{(request.Sort != null ? request.Sort.AsOData() : "")}]");

        try
        {
            var store = DbFactory.FindStore<TEntity>(id, userID, request.Credentials.Platform, request.Credentials.Version, logger);
            
            // Filter, columns, sort and range are all passed to the store unchanged.
            result.Items = store.Query(request.Filter, request.Columns, request.Sort, request.Range);

            result.Status = StatusCode.Success;

            // The row and column counts come from the table the store returned.
            logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] Query{SimpleName(typeof(TEntity))} Complete: {result.Items.Rows.Count} records / {result.Items.Columns.Count} columns returned");
        }
        catch (Exception caught)
        {
            result.Status = StatusCode.Error;
            result.Messages.Add(caught.Message);
            logger.Send(LogType.Warning, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] Query{SimpleName(typeof(TEntity))} Failed: {caught.Message} ");
        }
        
        GarbageCollection();

        return result;
    }
    
    public static SaveResponse<TEntity> Save(SaveRequest<TEntity> request, Logger logger)
    {
        var timeOut = DateTime.Now;
        var result = new SaveResponse<TEntity>();

        var id = ValidateRequest(request, out var userID);
        if (id == Guid.Empty)
            return result.Status(StatusCode.InvalidUser);

        logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] Save{SimpleName(typeof(TEntity))}: Data=[{request.Item?.ToString() ?? "(null)"}]");

        try
        {
            var item = request.Item;
            // Snapshot of the original values before saving, used below to work out which fields
            // the save changed.
            var origValues = item.GetOriginalValues();

            var store = DbFactory.FindStore<TEntity>(id, userID, request.Credentials.Platform, request.Credentials.Version, logger);
            
            // The audit note goes to the store with the item.
            store.Save(item, request.AuditNote);
            
            // Compares the original-value map after the save with the snapshot taken before it. A
            // key whose stored value changed, or which was not in the snapshot, is sent back with
            // the item's current property value. So if only Name's entry changed, ChangedValues
            // holds just Name. Otherwise the whole item is returned.
            if(request.ReturnOnlyChanged)
            {
                foreach (var change in item.GetOriginalValues())
                {
                    if(origValues.TryGetValue(change.Key, out var orig))
                    {
                        if (!Equals(change.Value, orig))
                            result.ChangedValues.Add(change.Key, item.GetPropertyValue(change.Key));
                    }
                    else
                    {
                        result.ChangedValues.Add(change.Key, item.GetPropertyValue(change.Key));
                    }
                }
            }
            else
                result.Item = item;

            result.Status = StatusCode.Success;

            logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] Save{SimpleName(typeof(TEntity))} Data=[{request.Item}] Complete");

            // Runs only after a successful save; the flag is true only when the saved type is
            // User.
            CredentialsCache.Refresh(typeof(TEntity) == typeof(User));
        }
        catch (Exception caught)
        {
            result.Status = StatusCode.Error;
            result.Messages.Add(caught.Message);

            // Save failures also log the stack trace, unlike query failures.
            logger.Send(LogType.Warning, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] Save{SimpleName(typeof(TEntity))} Failed: {caught.Message}\n\n{caught.StackTrace} ");
        }
        
        GarbageCollection();

        return result;
    }
    
    public static MultiSaveResponse<TEntity> MultiSave(MultiSaveRequest<TEntity> request, Logger logger)
    {
        var timeOut = DateTime.Now;
        var result = new MultiSaveResponse<TEntity>();

        var id = ValidateRequest(request, out var userID);
        if (id == Guid.Empty)
            return result.Status(StatusCode.InvalidUser);

        // A null Items array is logged as "(null)" and as an empty count.
        logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] MultiSave{SimpleName(typeof(TEntity))}({request.Items?.Length}) Data=[{(request.Items!=null? string.Join(", ", request.Items.Select(x => x.ToString())):"(null)")}]");

        try
        {
            // Snapshots are keyed by the entity itself, so an item that appears twice in the array
            // shares one entry, taken from its last position.
            var origValues = new Dictionary<TEntity, Dictionary<string, object?>>();
            var items = request.Items;
            foreach (var item in items)
                origValues[item] = item.GetOriginalValues();
            
            var store = DbFactory.FindStore<TEntity>(id, userID, request.Credentials.Platform, request.Credentials.Version, logger);
            
            // All items go to the store in a single call with one audit note.
            store.Save(items, request.AuditNote);
            
            if(request.ReturnOnlyChanged)
            {
                // ChangedValues gets one map per item, in the same order as Items, so index i in
                // the response matches item i in the request. An item with no changed fields still
                // adds an empty map.
                for (var i = 0; i < items.Length; i++)
                {
                    var changes = new Dictionary<string, object?>();
                    var item = items[i];
                    var changedValues = item.GetOriginalValues();
                    var origValue = origValues[item];
                    foreach (var field in changedValues)
                    {
                        if (origValue.TryGetValue(field.Key, out var orig))
                        {
                            // Same test as in Save: a changed or new original-value entry means
                            // the field is reported with the item's current value.
                            if (!Equals(field.Value, orig))
                                changes[field.Key] = item.GetPropertyValue(field.Key);
                        }
                        else
                        {
                            changes[field.Key] = item.GetPropertyValue(field.Key);
                        }
                    }
                    result.ChangedValues.Add(changes);
                }
            }
            else
                result.Items = items;

            result.Status = StatusCode.Success;

            logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] MultiSave{SimpleName(typeof(TEntity))} Count=[{items.Length}] Complete");

            // As in Save, this refresh follows only a successful batch.
            CredentialsCache.Refresh(typeof(TEntity) == typeof(User));
        }
        catch (Exception caught)
        {
            result.Status = StatusCode.Error;
            result.Messages.Add(caught.Message);
            
            logger.Send(LogType.Warning, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] MultiSave{SimpleName(typeof(TEntity))} Failed: {caught.Message}\n\n{caught.StackTrace} ");
        }
        
        GarbageCollection();

        return result;
    }
    
    public static DeleteResponse<TEntity> Delete(DeleteRequest<TEntity> request, Logger logger)
    {
        var timeOut = DateTime.Now;
        var result = new DeleteResponse<TEntity>();

        var id = ValidateRequest(request, out var userID);
        if (id == Guid.Empty)
            return result.Status(StatusCode.InvalidUser);

        logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] Delete{SimpleName(typeof(TEntity))} Data=[{request.Item}]");

        try
        {
            var store = DbFactory.FindStore<TEntity>(id, userID, request.Credentials.Platform, request.Credentials.Version, logger);
            
            // The whole item is passed to the store for deletion, together with the audit note.
            store.Delete(request.Item, request.AuditNote);
            
            result.Status = StatusCode.Success;

            logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] Delete{SimpleName(typeof(TEntity))} Complete");

            // Runs after the delete succeeds, with true only for User, as after saves.
            CredentialsCache.Refresh(typeof(TEntity) == typeof(User));
        }
        catch (Exception caught)
        {
            result.Status = StatusCode.Error;
            result.Messages.Add(caught.Message);

            logger.Send(LogType.Warning, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] Delete{SimpleName(typeof(TEntity))} Failed: {caught.Message} ");
        }
        
        GarbageCollection();

        return result;
    }
    
    public static MultiDeleteResponse<TEntity> MultiDelete(MultiDeleteRequest<TEntity> request, Logger logger)
    {
        var timeOut = DateTime.Now;
        var result = new MultiDeleteResponse<TEntity>();

        var id = ValidateRequest(request, out var userID);
        if (id == Guid.Empty)
            return result.Status(StatusCode.InvalidUser);

        // The log lists every item's text, so its length grows with the batch.
        logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] MultiDelete{SimpleName(typeof(TEntity))}({request.Items?.Length}) Data=[{(request.Items!=null?  string.Join(", ", request.Items.Select(x => x.ToString())):"(null)")}]");

        try
        {
            var items = request.Items;

            var store = DbFactory.FindStore<TEntity>(id, userID, request.Credentials.Platform, request.Credentials.Version, logger);
            
            // The whole array is deleted in one store call; nothing is returned to the client but
            // the status.
            store.Delete(items, request.AuditNote);

            result.Status = StatusCode.Success;

            logger.Send(LogType.Message, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] MultiDelete{SimpleName(typeof(TEntity))} Count=[{request.Items.Length}] Complete");
            
            // Refreshed only after the batch delete succeeds, with the same User-only flag.
            CredentialsCache.Refresh(typeof(TEntity) == typeof(User));
        }
        catch (Exception caught)
        {
            result.Status = StatusCode.Error;
            result.Messages.Add(caught.Message);

            // Batch delete failures log the stack trace, as the save methods do.
            logger.Send(LogType.Warning, userID, $"[{request.Credentials.Platform} {request.Credentials.Version}] [{(int)DateTime.Now.Subtract(timeOut).TotalMilliseconds:D8}] MultiDelete{SimpleName(typeof(TEntity))} Failed: {caught.Message}\n\n{caught.StackTrace} ");
        }
        
        GarbageCollection();

        return result;
    }
    
    #endregion
}
