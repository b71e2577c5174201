using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ObmeLor.Core;
using ObmeLor.Mail;

namespace ObmeLor.Clients;

/// <summary>
/// A session wrapper around the Client which is used to let a Client bypass security restrictions.
///
/// This is useful for processes which run in the background, in an unsupervised manner.
///
/// For the lifetime of the session, the client will bypass all security checks.
///
/// Use as such:
///
/// using (var session = new BypassSession())
/// {
///     // The client may bypass any/all security restrictions from here
///     
///     Client.Save(...);
/// }
/// </summary>
public class BypassSession : IDisposable
{
    /// <summary>
    /// Creates a new BypassSession
    /// 
    /// Any client which is not itself a bypass client will instead become a bypass client
    /// </summary>
    public BypassSession()
    {
        // Bypass begins when the session is constructed and lasts until Dispose, so the session
        // must be disposed, usually with using, or the bypass stays on.
        ClientFactory.SetBypass();
    }

    /// <summary>
    /// Ends a bypass session, removing the bypass client status from the client, if applicable
    /// </summary>
    public void Dispose()
    {
        ClientFactory.UnsetBypass();
    }
}

/// <summary>
/// Process-wide cache of generated arrays with no expiry; entries stay until they are cleared
/// explicitly.
/// </summary>
public static class ClientDataCache
{
    /// <summary>
    /// The element type is part of the key, so the same key can hold separate arrays for different
    /// T. Every access to this Dictionary is made under a lock on it.
    /// </summary>
    private static Dictionary<(object, Type), object> _cache = new();
    
    public static T[] Get<T>(object category, object key, Func<T[]> generate)
    {
        return Get<T>((category, key), generate);
    }

    public static T[] Get<T>(object key, Func<T[]> generate)
    {
        // A generated null is stored too, so a null result is cached and generate is not called
        // again for that key.
        lock (_cache)
        {
            if (!_cache.TryGetValue((key, typeof(T)), out var value))
            {
                value = generate();
                _cache[(key, typeof(T))] = value;
            }

            // If the stored object is not a T[], the result is null instead of an exception.
            return value as T[];
        }
    }

    public static void Clear<T>(object category, object key)
    {
        // Must use the same category, key and T as the Get call, because the tuple and the type
        // together form the cache key.
        Clear<T>((category, key));
    }

    public static void Clear<T>(object key)
    {
        lock (_cache)
        {
            _cache.Remove((key, typeof(T)));
        }
    }

    public static void Clear()
    {
        lock (_cache)
        {
            _cache.Clear();
        }
    }
    
}

/// <summary>
/// Makes the clients that reach the database, and holds the signed-in user. SetClientType picks the
/// client class, an open generic such as RestClient&lt;&gt;, which is closed over each entity type
/// and built with the parameters given to SetClientType.
/// </summary>
public static class ClientFactory
{
    public static Type? ClientType { get; private set; }
    public static object[]? Parameters { get; private set; }
    public static Platform Platform { get; private set; }
    public static string Version { get; private set; } = "";

    public static string UserID { get; private set; } = "";
    public static Guid UserGuid { get; private set; }
    public static Guid UserSecurityID { get; private set; }
    public static Guid SessionID { get; private set; }
    public static DateTime PasswordExpiration { get; private set; }
    public static Guid DatabaseID { get; set; }
    public static int PINLength { get; set; } = 4;

    public static PushHandlers PushHandlers { get; } = new();

    /// <summary>
    /// Raised with the entries that every client made writes to its own log.
    /// </summary>
    public static event LogEvent? OnLog;

    /// <summary>
    /// Raised when a request to the server fails, before the exception reaches the caller.
    /// </summary>
    public static event Action<RequestException>? OnRequestError;

    private static int _bypass;

    private static readonly Dictionary<EmailType, Type> _mailers = new();

    public static void SetClientType(Type clientType, Platform platform, string version, params object[] parameters)
    {
        ClientType = clientType;
        Platform = platform;
        Version = version;
        Parameters = parameters;
    }

    public static IClient CreateClient(Type entityType)
    {
        if (ClientType == null)
            throw new Exception("No client type has been set");
        var client = (IClient)Activator.CreateInstance(ClientType.MakeGenericType(entityType), Parameters)!;
        client.OnLog += (type, userid, message, transaction) => OnLog?.Invoke(type, userid, message, transaction);
        return client;
    }

    public static IClient<TEntity> CreateClient<TEntity>() where TEntity : Entity, new()
        => (IClient<TEntity>)CreateClient(typeof(TEntity));

    public static ValidationStatus Validate(string userid, string password, Guid session = default)
        => SetUser(Client.Validate(userid, password, session));

    public static ValidationStatus Validate(string pin, Guid session = default)
        => SetUser(Client.Validate(pin, session));

    public static ValidationStatus Validate(Guid session)
        => SetUser(Client.Validate(session));

    /// <summary>
    /// A login that needs a second factor keeps its session, so Check2FA can finish it; any other
    /// failure signs the user out.
    /// </summary>
    private static ValidationStatus SetUser(IValidationData data)
    {
        if (data.Status != ValidationStatus.VALID && data.Status != ValidationStatus.REQUIRE_2FA)
        {
            InvalidateUser();
            return data.Status;
        }
        UserID = data.UserID;
        UserGuid = data.UserGuid;
        UserSecurityID = data.SecurityID;
        SessionID = data.SessionID;
        PasswordExpiration = data.PasswordExpiration;
        return data.Status;
    }

    public static void InvalidateUser()
    {
        UserID = "";
        UserGuid = Guid.Empty;
        UserSecurityID = Guid.Empty;
        SessionID = Guid.Empty;
        PasswordExpiration = DateTime.MinValue;
    }

    /// <summary>
    /// Each call signs the client in as the bypass user: the current UTC ticks under the two keys
    /// that the server's CredentialsCache.IsBypassed checks. The server keeps a session per
    /// connection, so Engine.CheckConnection's call after a reconnect signs the new connection in
    /// again. The count only records the open bypass sessions: UnsetBypass leaves the sign-in as it
    /// is (nothing in the program ends a bypass session).
    /// </summary>
    public static void SetBypass()
    {
        Interlocked.Increment(ref _bypass);
        var ticks = DateTime.UtcNow.Ticks.ToString();
        Validate(Encryption.Encrypt(ticks, "<BYPASS_USER_KEY>", true), Encryption.Encrypt(ticks, "<BYPASS_PASSWORD_KEY>", true));
    }

    public static void UnsetBypass() => Interlocked.Decrement(ref _bypass);

    public static void RaiseRequestError(RequestException e) => OnRequestError?.Invoke(e);

    public static void RegisterMailer(EmailType type, Type mailer) => _mailers[type] = mailer;

    /// <summary>
    /// Builds a mailer of the type registered for the signed-in user's email settings; null when the
    /// user has none or no mailer is registered for their kind of mailbox.
    /// </summary>
    public static ICoreMailer? CreateMailer()
    {
        var user = new Client<User>().Load(Filter<User>.Where(x => x.ID).IsEqualTo(UserGuid)).FirstOrDefault();
        if (user == null || !_mailers.TryGetValue(user.EmailType, out var type))
            return null;
        var mailer = (ICoreMailer)Activator.CreateInstance(type)!;
        mailer.MailboxHost = user.EmailHost;
        mailer.MailboxPort = user.EmailPort;
        mailer.MailboxDomain = user.EmailDomain;
        mailer.MailboxUseSSL = user.UseSSL;
        mailer.MailboxUserName = user.EmailUserID;
        mailer.MailboxPassword = user.EmailPassword;
        mailer.SMTPHost = user.SMTPHost;
        mailer.SMTPPort = user.SMPTPort;
        mailer.SMTPUserName = user.SMTPUserName;
        mailer.SMTPPassword = user.SMTPPassword;
        return mailer;
    }

    /// <summary>
    /// Runs both queries in one request; the callback gets their tables in the same order.
    /// </summary>
    public static void MultiQuery(IQueryDef first, IQueryDef second, Action<CoreTable[]> callback)
    {
        Client.QueryMultiple((results, e) =>
        {
            if (results != null)
                callback(new[] { results["0"], results["1"] });
        }, new Dictionary<string, IQueryDef> { ["0"] = first, ["1"] = second });
    }
}
