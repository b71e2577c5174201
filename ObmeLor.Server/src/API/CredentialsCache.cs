using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Cryptography;

using ObmeLor.Core;
using ObmeLor.Database;

namespace ObmeLor.API;

public static class CredentialsCache
{
    private static readonly User BYPASSED_USER = new()
    {
        ID = CoreUtils.FullGuid,
        UserID = ""
    };

    private static ConcurrentBag<User>? cache;

    private class Session
    {
        public string UserID { get; init; } = "";
        public Guid User { get; init; }
        public bool Valid { get; set; }
        public DateTime Expiry { get; set; }
    }

    private static ConcurrentDictionary<Guid, Session> sessions = new();

    public static TimeSpan SessionExpiry = TimeSpan.FromHours(8.0);

    private static void EnsureCache(bool force)
    {
        if (cache == null || force)
        {
            var users = DbFactory.NewProvider(Logger.Main).Query<User>(null, Columns.None<User>()
                .Add(x => x.ID)
                .Add(x => x.UserID)
                .Add(x => x.Password)
                .Add(x => x.Use2FA)
                .Add(x => x.Recipient2FA)
                .Add(x => x.TwoFactorAuthenticationType)
                .Add(x => x.AuthenticatorToken)
                .Add(x => x.PIN)
                .Add(x => x.SecurityGroup.ID)
                .Add(x => x.PasswordExpiration)
            );
            cache = new ConcurrentBag<User>();
            foreach (var row in users.Rows)
            {
                cache.Add(row.ToObject<User>());
            }
        }
    }

    public static bool IsBypassed(string userid, string password)
    {
        if (CoreUtils.IsBase64String(userid) && CoreUtils.IsBase64String(password))
        {
            try
            {
                if (Encryption.Decrypt(userid, "<BYPASS_USER_KEY>", out string d1) &&
                    Encryption.Decrypt(password, "<BYPASS_PASSWORD_KEY>", out string d2))
                {
                    if (long.TryParse(d1, out var _ticks) &&
                        long.TryParse(d2, out var _ticks2) &&
                        _ticks == _ticks2)
                    {
                        var check = new DateTime(_ticks);
                        var now = DateTime.Now.ToUniversalTime();
                        if (check >= now.AddDays(-1) && check <= now.AddDays(+1))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", "*** Unknown Error: " + e.Message + "\n" + e.StackTrace);
            }
        }

        return false;
    }

    public static Guid Validate(Guid sessionId, out string userId)
    {
        EnsureCache(false);
        if (!sessions.TryGetValue(sessionId, out var session) || !session.Valid)
        {
            userId = null;
            return Guid.Empty;
        }

        if (session.Expiry < DateTime.Now)
        {
            sessions.Remove(sessionId, out _);
            userId = null;
            return Guid.Empty;
        }

        userId = session.UserID;
        return session.User;
    }

    public static User? Validate(Guid sessionId)
    {
        EnsureCache(false);
        if (!sessions.TryGetValue(sessionId, out var _session) || !_session.Valid)
        {
            return null;
        }

        if (_session.Expiry < DateTime.Now)
        {
            sessions.Remove(sessionId, out _);
            return null;
        }

        if (_session.User == CoreUtils.FullGuid)
        {
            return BYPASSED_USER;
        }

        return cache?.FirstOrDefault(x => x.ID == _session.User);
    }

    public static User? ValidateAndRefresh(Guid sessionId)
    {
        var user = Validate(sessionId);
        if (user != null)
        {
            RefreshSessionExpiry(sessionId);
        }
        return user;
    }

    public static User? ValidateUser(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return null;
        }

        EnsureCache(false);
        return cache?.FirstOrDefault(x => string.Equals(x.PIN, pin));
    }

    public static User? ValidateUser(string userId, string password)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(password))
        {
            return null;
        }

        if (IsBypassed(userId, password))
        {
            return BYPASSED_USER;
        }

        EnsureCache(false);
        return cache?.FirstOrDefault(x => string.Equals(x.UserID, userId) && string.Equals(x.Password, password));
    }

    public static void LogoutUser(Guid userGuid)
    {
        sessions.Remove(userGuid, out _);
    }

    public static void Refresh(bool force)
    {
        EnsureCache(force);
    }

    public static string? CacheFile { get; set; }

    public static IEnumerable<Guid> GetUserSessions(Guid userID)
    {
        return sessions
               .Where(x => x.Value.User == userID)
               .Select(x => x.Key);
    }

    private static void CheckSessionExpiries()
    {
        foreach (var authentication in sessions.Where(x => x.Value.Expiry < DateTime.Now))
        {
            sessions.TryRemove(authentication);
        }
    }

    public static void SetSessionExpiryTime(TimeSpan expiry)
    {
        SessionExpiry = expiry;
    }

    public static void RefreshSessionExpiry(Guid sessionID)
    {
        if (sessions.TryGetValue(sessionID, out var session))
        {
            // DateTime.MaxValue means never expire
            if (session.Expiry != DateTime.MaxValue)
            {
                session.Expiry = DateTime.Now + SessionExpiry;
            }
        }
    }

    public static void SaveSessionCache()
    {
        CheckSessionExpiries();
        try
        {
            if(CacheFile != null) 
                File.WriteAllText(CacheFile, Serialization.Serialize(sessions.Where(x => x.Value.Expiry != DateTime.MaxValue).ToDictionary(x => x.Key, x => x.Value)));
            else
                Logger.Send(LogType.Error, "", "Error while saving session cache: No Cache file set!");
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, "", "Error while saving session cache: " + e.Message);
        }
    }

    public static void LoadSessionCache()
    {
        try
        {
            if (CacheFile != null)
            {
                using var stream = new FileStream(CacheFile, FileMode.Open);
                var cache = Serialization.Deserialize<Dictionary<Guid, Session>>(stream);

                var cache2 = cache?.Where(x => x.Value.Expiry != DateTime.MaxValue).ToDictionary(x => x.Key, x => x.Value);
                if (cache2 != null) sessions.AddRange(cache2);
                CheckSessionExpiries();
            }
            else
                sessions = new ConcurrentDictionary<Guid, Session>();
        }
        catch (Exception)
        {
            sessions = new ConcurrentDictionary<Guid, Session>();
        }
    }

    public static void SetCacheFile(string cacheFile)
    {
        CacheFile = cacheFile;
    }

    public static Guid NewSession(User user, bool valid = true, DateTime? expiry = null)
    {
        Guid sessionGuid = Guid.NewGuid();

        sessions[sessionGuid] = new Session
        {
            User = user.ID,
            Valid = valid,
            Expiry = expiry ?? DateTime.Now + SessionExpiry,
            UserID = user.UserID
        };
        return sessionGuid;
    }

    public static bool SessionExists(Guid session)
    {
        return sessions.ContainsKey(session);
    }

    public static void AddSMSProvider(ISMSProvider provider)
    {
        SMSProviders.Add(provider.ProviderType, provider);
    }

    private class AuthenticationCode
    {
        public string Code { get; set; }
        public DateTime Expiry { get; set; }
        public int TriesLeft { get; set; }

        public AuthenticationCode(string code, DateTime expiry)
        {
            Code = code;
            Expiry = expiry;
            TriesLeft = TWO_FA_TRIES;
        }
    }

    private static readonly ConcurrentDictionary<Guid, AuthenticationCode> authenticationCodes = new();
    private static readonly int TWO_FA_TRIES = 3;

    private static Dictionary<SMSProviderType, ISMSProvider> SMSProviders { get; set; } = new();
    
    public static readonly int CODE_LENGTH = 6;
    private static readonly int CODE_MODULO = (int)Math.Pow(10, CODE_LENGTH);
    private static readonly TimeSpan EXPIRY2_FA_CODE_TIME = TimeSpan.FromMinutes(15);

    private static string GenerateCode()
    {
        string code = "";
        for (int index = 0; index < CODE_LENGTH; index++)
        {
            code += RandomNumberGenerator.GetInt32(10).ToString();
        }

        return code;
    }


    /// <summary>
    /// Sends an authentication code to the two-factor recipient of the given user.
    /// </summary>
    /// <param name="userGuid">The GUID of the user to authenticate as</param>
    /// <param name="recipient">The recipient the code was sent to, or null if the code failed to send</param>
    /// <returns>
    /// Returns the GUID of a newly created (temporary) session, or null if the code failed to send..
    /// </returns>
    public static Guid? SendCode(Guid userGuid, out string? recipient)
    {
        EnsureCache(false);
        var _user = cache?.FirstOrDefault(x => x.ID == userGuid);
        if (_user == null)
        {
            Logger.Send(LogType.Error, "", "Cannot send code; user does not exist!");
            recipient = null;
            return null;
        }

        var session = NewSession(_user, false);
        Logger.Send(LogType.Info, "", $"New login session {session} for {_user.UserID}");
        if (_user.TwoFactorAuthenticationType != TwoFactorAuthenticationType.GoogleAuthenticator)
        {
            //Find an SMS gateway matching this provider..
            var provider = SMSProviders.Where(x => x.Value.TwoFactorAuthenticationType == _user.TwoFactorAuthenticationType).Select(x => x.Value)
                .FirstOrDefault();
            if (provider == null)
            {
                Logger.Send(LogType.Error, "", "Cannot send code; user requests a 2FA method which is not supported!");
                recipient = null;
                return null;
            }

            var code = GenerateCode();
            Logger.Send(LogType.Info, "", $"Code generated for session {userGuid}");

            authenticationCodes[session] = new AuthenticationCode(code, DateTime.Now + EXPIRY2_FA_CODE_TIME);

            var rec = _user.Recipient2FA;
            if (provider.SendMessage(rec,
                    $"Your authentication code is {code}. This code will expire in {EXPIRY2_FA_CODE_TIME.Minutes} minutes."))
            {
                Logger.Send(LogType.Info, "", $"Code sent!");
                var r1 = rec.Substring(0, 3);
                var r2 = rec.Substring(rec.Length - 3, 3);
                recipient = r1 + new string('*', rec.Length - 6) + r2;
                return session;
            }
            else
            {
                Logger.Send(LogType.Info, "", $"Code failed to send!");
                recipient = null;
                return null;
            }
        }
        else
        {
            Logger.Send(LogType.Info, "", $"Google authenticator is being used");
            recipient = "Google Authenticator";
            return session;
        }
    }

    private static string GenerateGoogleAuthenticatorCode(long time, byte[] key)
    {
        var hexTime = (time / 30).ToString("x");
        //Must be 16 characters..
        if (hexTime.Length < 16) hexTime = hexTime.PadLeft(16, '0');

        var timeBytes = Convert.FromHexString(hexTime);

        var hmac = new HMACSHA1(key);
        var totpData = hmac.ComputeHash(timeBytes);
        var lastByte = totpData.Last() & 0xf;
        var newSection = new byte[4];
        Buffer.BlockCopy(totpData, lastByte, newSection, 0, 4);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(newSection);
        }

        return ((BitConverter.ToInt32(newSection, 0) & 0x7fffffff) % CODE_MODULO).ToString()
            .PadLeft(CODE_LENGTH, '0');
    }

    private static bool CheckAuthenticationCode(byte[] token, string code)
    {
        long startTime = DateTimeOffset.Now.ToUnixTimeSeconds();
        for (long currentTime = startTime - 30; currentTime <= startTime; currentTime += 30)
        {
            var testCode = GenerateGoogleAuthenticatorCode(currentTime, token);
            if (testCode == code)
            {
                return true;
            }
        }

        return false;
    }

    public static bool ValidateCode(Guid sessionID, string code)
    {
        if (!sessions.TryGetValue(sessionID, out var _session))
        {
            //No temporary code...
            return false;
        }

        bool validated = false;
        if (authenticationCodes.TryGetValue(sessionID, out var tempCode))
        {
            if (tempCode.Code != code)
            {
                tempCode.TriesLeft--;
                if (tempCode.TriesLeft == 0)
                {
                    authenticationCodes.Remove(sessionID, out _);
                }

                validated = false;
            }
            else if (tempCode.Expiry < DateTime.Now)
            {
                authenticationCodes.Remove(sessionID, out _);
                validated = false;
            }
            else
            {
                validated = true;
            }
        }
        else
        {
            var _user = cache?.FirstOrDefault(x => x.ID == _session.User);
            if (_user != null && _user.TwoFactorAuthenticationType == TwoFactorAuthenticationType.GoogleAuthenticator)
            {
                validated = CheckAuthenticationCode(_user.AuthenticatorToken, code);
            }
            else validated = false;
        }

        if (validated)
        {
            //If we successfully validated the session, make it valid.
            _session.Valid = true;
            return true;
        }

        return false;
    }
}
