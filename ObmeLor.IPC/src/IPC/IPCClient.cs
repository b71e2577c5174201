/*
 * Implements the synchronous entity client over the shared pipe transport: each operation builds a
 * request, fills credentials in PrepareRequest, sends it as an IPCMessage and maps the reply's
 * StatusCode to a result or an IPCException. A successful validation caches the password and PIN
 * flag in LocalCache, which PrepareRequest uses to log in again once the transport reports a
 * disconnect. Saves copy the server's changed values back into the entities. Ping, Info, Version,
 * ReleaseNotes and Installer catch exceptions and return fallback values.
 */
using ObmeLor.Client.IPC;
using ObmeLor.Clients;
using ObmeLor.Client;
using ObmeLor.Core;
using ObmeLor.Formatters;

namespace ObmeLor.IPC;

/// <summary>
/// Static and non-generic, so it is shared by every IPCClient whatever its TEntity; Password holds
/// the password or the PIN of the last successful validation.
/// </summary>
internal static class LocalCache
{
    public static string Password { get; set; }
    public static bool UsePIN { get; set; }
}

public class IPCClient<TEntity> : SyncBaseClient<TEntity>
    where TEntity : Entity, new()
{
    private IPCClientTransport _pipe;

    public IPCClient(string pipeName)
    {
        // Clients with the same pipe name share one transport, and with it one Disconnected flag
        // and one reply table.
        _pipe = IPCClientFactory.GetClient(pipeName);
        // 300 s, matching the transport default; Send turns it into 300000 ms unless a call passes
        // its own timeout.
        Timeout = TimeSpan.FromSeconds(300);
    }

    private void PrepareRequest(Request request, bool doCredentials = true)
    {
        // ValidateRequest is excluded because the re-login below goes through Validate, which
        // calls PrepareRequest again with a ValidateRequest; without this check a disconnected
        // pipe would recurse.
        if (request is not ValidateRequest)
        {
            if (_pipe.Disconnected)
            {
                // After a pipe loss, every request first logs in again with the cached password,
                // or with the cached PIN when that is what signed in.
                if (LocalCache.UsePIN)
                    ClientFactory.Validate(LocalCache.Password, default(Guid));
                else
                    ClientFactory.Validate(ClientFactory.UserID, LocalCache.Password, default(Guid));
            }    
        }
        
        // Validate, Info, Version, ReleaseNotes and Installer pass false; Validate sets Platform
        // and Version itself and sets a session only when one is given.
        if (doCredentials)
        {
            request.Credentials.Platform = ClientFactory.Platform;
            request.Credentials.Version = ClientFactory.Version;
            request.Credentials.Session = ClientFactory.SessionID;
        }

        // The global hook sees the request after credentials are filled and just before it is
        // sent.
        Request.BeforeRequest?.Invoke(request);
    }
    
    private IPCMessage Send(IPCMessage request, int? timeout = null)
    {
        // An explicit timeout wins; otherwise Timeout is used, e.g. 300 s becomes 300000 ms.
        return _pipe.Send(request, timeout ?? Convert.ToInt32(Timeout.TotalMilliseconds));
    }
    
    /// <summary>
    /// Validate the credentials
    /// </summary>
    protected override IValidationData DoValidate(string userid, string password, Guid session)
    {
        return Validate(userid, password, false, session);
    }

    protected override IValidationData DoValidate(string pin, Guid session)
    {
        // The PIN travels in the password argument, so LocalCache.Password holds the PIN after a
        // PIN login.
        return Validate(null, pin, true, session);
    }

    protected override IValidationData DoValidate(Guid session)
    {
        // Session-only validation sends no user id or password; on success LocalCache.Password
        // becomes null.
        return Validate(null, null, false, session);
    }

    private IValidationData Validate(string? userid, string? password, bool usePin, Guid session = default)
    {
        // Current UTC time in ticks as a decimal string; for PIN logins it is encrypted into both
        // UserID and Password in place of real credentials.
        var now = DateTime.Now.ToUniversalTime().Ticks.ToString();
        var request = new ValidateRequest
        {
            UsePIN = usePin
        };
        if (usePin)
        {
            request.UserID = Encryption.Encrypt(now, "<PIN_USERID_KEY>", true);
            request.Password = Encryption.Encrypt(now, "<PIN_PASSWORD_KEY>", true);
            request.PIN = password;
        }
        else
        {
            request.UserID = userid;
            request.Password = password;
        }

        request.Credentials.Platform = ClientFactory.Platform;
        request.Credentials.Version = ClientFactory.Version;
        // PrepareRequest leaves the session untouched here; it is set only when a non-empty
        // session is supplied below.
        PrepareRequest(request, false);

        if (session != Guid.Empty)
        {
            request.Credentials.Session = session;
        }

        // Validation uses a fixed 10 s timeout instead of Timeout.
        var responseError = Send(IPCMessage.Validate(request), timeout: 10000);
        var response = responseError.GetResponse<ValidateResponse>();
        if (response is not null)
        {
            if (response.Status.Equals(StatusCode.OK))
            {
                // Cached only on OK, so a failed attempt leaves the earlier credentials in place
                // for the re-login in PrepareRequest.
                LocalCache.Password = password;
                LocalCache.UsePIN = usePin;
                
                return new ValidationData(response.ValidationStatus, response.UserID, response.UserGuid,
                    response.SecurityID, response.Session, response.Recipient2FA, response.PasswordExpiration);
            }
            if (response.Status == StatusCode.Error)
            {
                throw new IPCException(response.Messages);
            }
        }

        // Any status other than OK or Error ends here as Invalid with empty ids, not as an
        // exception; a timeout or disconnect comes back as Error.
        return new ValidationData(ValidationStatus.Invalid, "", Guid.Empty, Guid.Empty, Guid.Empty,
            default(string), DateTime.MinValue);
    }

    protected override bool DoCheck2FA(string code, Guid? session)
    {
        var request = new Check2FARequest(code);
        PrepareRequest(request);

        var responseError = Send(IPCMessage.Check2FA(request));
        var response = responseError?.GetResponse<Check2FAResponse>();

        if (response is not null)
        {
            // InvalidSession counts as a failed check rather than an error; any other non-OK
            // status throws.
            switch (response.Status)
            {
                case StatusCode.OK:
                    return response.Valid;
                case StatusCode.InvalidSession:
                    return false;
                default:
                    throw new IPCException(response.Messages);
            }
        }

        return false;
    }

    public override bool IsConnected() 
    { 
        // False both when the transport reports a disconnect and when _pipe is null.
        return (_pipe?.Disconnected == false); 
    }

    protected override CoreTable DoQuery(Filter<TEntity>? filter, Columns<TEntity>? columns, SortOrder<TEntity>? sort = null, CoreRange? range = null)
    {
        var request = new QueryRequest<TEntity>(filter, columns, sort, range);
        PrepareRequest(request);

        var response = Send(IPCMessage.Query<TEntity>(request)).GetResponse<QueryResponse<TEntity>>();
        // DoQuery and DoLoad keep InvalidSession as the exception's Status so callers can tell it
        // apart; the multi-query, save and delete methods below throw it without a status.
        switch (response.Status)
        {
            case StatusCode.OK:
                return response.Items!;
            case StatusCode.InvalidSession:
                throw new IPCException("Client not authenticated", StatusCode.InvalidSession);
            default:
                throw new IPCException(response.Messages);
        }
    }

    protected override TEntity[] DoLoad(Filter<TEntity>? filter = null, SortOrder<TEntity>? sort = null, CoreRange? range = null)
    {
        var request = new QueryRequest<TEntity>(filter, null, sort, range);
        PrepareRequest(request);

        var result = Send(IPCMessage.Query<TEntity>(request)).GetResponse<QueryResponse<TEntity>>();
        // As in DoQuery, a failed status throws; an OK reply without items yields an empty array.
        switch (result.Status)
        {
            case StatusCode.OK:
                break;
            case StatusCode.InvalidSession:
                throw new IPCException("Client not authenticated", StatusCode.InvalidSession);
            default:
                throw new IPCException(result.Messages);
        }
        if (result.Items != null)
            return result.Items.ToArray<TEntity>();
        return System.Array.Empty<TEntity>();
    }

    protected override Dictionary<string, CoreTable> DoQueryMultiple(Dictionary<string, IQueryDef> queries)
    {
        var request = new MultiQueryRequest();
        foreach (var (name, query) in queries)
        {
            request.AddQuery(name, query);
        }
        PrepareRequest(request);
        var response = Send(IPCMessage.QueryMultiple(request)).GetResponse<MultiQueryResponse>();
        if (response is not null)
        {
            switch (response.Status)
            {
                case StatusCode.OK:
                    return response.Tables;
                case StatusCode.InvalidSession:
                    throw new IPCException("Client not authenticated");
                default:
                    throw new IPCException(response.Messages);
            }
        }

        // Reached when GetResponse yields null.
        return null;
    }

    protected override void DoSave(TEntity entity, string auditnote)
    {
        // ReturnOnlyChanged asks for just the values the server changed, which are then written
        // back into the entity.
        SaveRequest<TEntity> request = new(entity, auditnote) { ReturnOnlyChanged = true };

        PrepareRequest(request);

        var response = Send(IPCMessage.Save<TEntity>(request)).GetResponse<SaveResponse<TEntity>>();
        
        switch (response.Status)
        {            
            case StatusCode.OK:
                // Observation is paused while the server's values are copied in and committed,
                // then resumed.
                entity.SetObserving(false);
                foreach (var (key, value) in response.ChangedValues)
                {
                    // Keys that are not properties of TEntity are skipped; each value is converted
                    // to the property's type before it is set.
                    if (CoreUtils.TryGetProperty<TEntity>(key, out var prop))
                    {
                        CoreUtils.SetPropertyValue(entity, key, CoreUtils.ChangeType(value, prop.PropertyType));
                    }
                }
                entity.CommitChanges();
                entity.SetObserving(true);
                return;
            case StatusCode.InvalidSession:
                throw new IPCException("Client not authenticated");
            default:
                throw new IPCException(response.Messages);
        }
        
        
    }

    protected override void DoSave(IEnumerable<TEntity> entities, string auditnote)
    {
        // Materialised once so that the same array is sent and then matched against the reply.
        var result = entities.ToArray();

        MultiSaveRequest<TEntity> request = new(result, auditnote) { ReturnOnlyChanged = true };

        PrepareRequest(request);
        var response = Send(IPCMessage.MultiSave<TEntity>(request)).GetResponse<MultiSaveResponse<TEntity>>();
        switch (response.Status)
        {
            case StatusCode.OK:
                
                for(var i= 0; i < result.Length; i += 1)
                {
                    var entity = result[i];
                    // ChangedValues is matched to entities by position: entry i belongs to
                    // result[i].
                    var changedValues = response.ChangedValues[i];
                    entity.SetObserving(false);
                    foreach (var (key, value) in changedValues)
                    {
                        if (CoreUtils.TryGetProperty<TEntity>(key, out var prop))
                        {
                            CoreUtils.SetPropertyValue(entity, key, CoreUtils.ChangeType(value, prop.PropertyType));
                        }
                    }
                    entity.CommitChanges();
                    entity.SetObserving(true);
                }
                return;
            case StatusCode.InvalidSession:
                throw new IPCException("Client not authenticated");
            default:
                throw new IPCException(response.Messages);
        }
    }

    protected override void DoDelete(TEntity entity, string auditnote)
    {
        DeleteRequest<TEntity> request = new(entity, auditnote);
        PrepareRequest(request);

        var response = Send(IPCMessage.Delete<TEntity>(request)).GetResponse<DeleteResponse<TEntity>>();
        switch (response.Status)
        {
            case StatusCode.OK:
                break;
            case StatusCode.InvalidSession:
                throw new IPCException("Client not authenticated");
            default:
                throw new IPCException(response.Messages);
        }
    }

    protected override void DoDelete(IEnumerable<TEntity> entities, string auditnote)
    {
        MultiDeleteRequest<TEntity> request = new(entities.AsArray(), auditnote);
        PrepareRequest(request);

        var response = Send(IPCMessage.MultiDelete<TEntity>(request)).GetResponse<MultiDeleteResponse<TEntity>>();

        switch (response.Status)
        {
            case StatusCode.OK:
                break;
            case StatusCode.InvalidSession:
                throw new IPCException("Client not authenticated");
            default:
                throw new IPCException(response.Messages);
        }
    }

    protected override bool DoPing()
    {
        try
        {
            var request = new PingRequest();
            PrepareRequest(request);

            // A 100 second timeout; a timeout or disconnect reply comes back as Error, so it
            // counts as unreachable.
            var resultdata = Send(IPCMessage.Ping(request), 100000)?.GetResponse<PingResponse>();
            if (resultdata is not null)
            {
                // Only Incomplete, ServerError and Error count as failure; their exception is
                // caught below and turned into false, and any other status returns true.
                switch (resultdata.Status)
                {
                    case StatusCode.Incomplete:
                    case StatusCode.ServerError:
                    case StatusCode.Error:
                        throw new IPCException(resultdata.Messages);
                    default:
                        return true;
                }
            }

        }
        catch (Exception)
        {
        }
        // Also reached when the reply carries no PingResponse.
        return false;
    }

    public override DatabaseInfo Info()
    {
        try
        {
            var request = new InfoRequest();
            PrepareRequest(request, false);

            // Sent without credentials and with a 5 s timeout; a missing reply gives null, while
            // an exception gives an empty DatabaseInfo.
            var resultdata = Send(IPCMessage.Info(request), 5000)?.GetResponse<InfoResponse>();
            return resultdata?.Info;
        }
        catch (Exception)
        {
            return new DatabaseInfo();
        }
    }

    public override string Version()
    {
        try
        {
            var request = new VersionRequest();
            PrepareRequest(request, false);

            // Uses the default Timeout; any exception on the way gives an empty string.
            var result = Send(IPCMessage.Version(request)).GetResponse<VersionResponse>();
            return result.Version;
        }
        catch (Exception)
        {
            return "";
        }
    }

    public override string ReleaseNotes()
    {
        try
        {
            var request = new ReleaseNotesRequest();
            PrepareRequest(request, false);

            var result = Send(IPCMessage.ReleaseNotes(request)).GetResponse<ReleaseNotesResponse>();
            return result.ReleaseNotes;
        }
        catch (Exception)
        {
            return "";
        }
    }

    public override byte[]? Installer()
    {
        try
        {
            var request = new InstallerRequest();
            PrepareRequest(request, false);

            // Any exception gives null.
            var result = Send(IPCMessage.Installer(request)).GetResponse<InstallerResponse>();
            return result.Installer;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Static fields exist once per closed generic type, so each TEntity computes and caches its
    /// own copy, though the list does not depend on TEntity.
    /// </summary>
    private static string[] _types;
    public override string[] SupportedTypes()
    {
        if (_types is null)
        {
            // Entity types implementing IPersistent, by entity name with dots replaced by
            // underscores, e.g. A.B becomes A_B.
            _types =  CoreUtils.Entities
                .Where(x => x.GetInterfaces().Contains(typeof(IPersistent)))
                .Select(x => CoreUtils.EntityName(x).Replace(".", "_"))
                .ToArray(); 
        }
        return _types;
    }
}
