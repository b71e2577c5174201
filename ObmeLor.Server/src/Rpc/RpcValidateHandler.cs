/*
 * Logs a client in and records the result on the connection's session. A non-empty session ID from
 * an earlier login is tried first. If the cache no longer knows it, the PIN, or the user ID and
 * password, are checked instead. A successful login can still end as Expired, when the password is
 * past its expiry on a non-PIN login, or as Verify2FA, when a code is sent and its session ID
 * returned. Otherwise a new or resumed session ID is returned and stored on the session.
 */
namespace ObmeLor.Rpc
{
    using Core;
    using ObmeLor.API;
    using ObmeLor.Clients;
    using ObmeLor.Database;

    public class RpcValidateHandler : RpcCommandHandler<IRpcServer, RpcValidateCommand, RpcValidateParameters, RpcValidateResult>
    {
        protected override RpcValidateResult Execute(IRpcSession session, RpcValidateParameters parameters, Logger logger)
        {
            if (parameters == null)
            {
                return new RpcValidateResult
                {
                    Status = ValidationStatus.Failed
                };
            }
            // Platform and version are stored even when the login then fails, so the base
            // handler's later log lines carry them.
            session.Platform = parameters.Platform;
            session.Version = parameters.Version;
            User? user = null;
            var retry = false;
            if (parameters.SessionID != Guid.Empty)
            {
                user = CredentialsCache.Validate(parameters.SessionID);
                if (user != null)
                {
                    logger.Send(LogType.Information,"",$"{parameters.SessionID} re-logged in!");
                    CredentialsCache.RefreshSessionExpiry(parameters.SessionID);
                    // retry marks a resumed session: it skips the 2FA step, and the client's own
                    // session ID is kept instead of a new one being created.
                    retry = true;
                }
                else
                {
                    logger.Send(LogType.Information,"", $"{parameters.SessionID} re-logging failed!");
                }
            }
            if (user == null)
            {
                if (parameters.UsePIN)
                {
                    logger.Send(LogType.Information, "", "Login request by PIN");
                    // The null-forgiving reads assume the client filled in the fields that match
                    // UsePIN.
                    user = CredentialsCache.ValidateUser(parameters.PIN!);
                }
                else
                {
                    var userId = parameters.UserID!;
                    var password = parameters.Password!;
                    user = CredentialsCache.ValidateUser(userId, password);
                    // A login request is logged for every user except the one whose ID is
                    // CoreUtils.FullGuid; a failed lookup gives null, which also differs from
                    // FullGuid and is logged.
                    if (user?.ID != CoreUtils.FullGuid)
                    {
                        logger.Send(LogType.Information, userId,"Login request for " + userId);
                    }
                    
                }
            }
            if (user == null)
            {
                logger.Send(LogType.Information,"","Login failed!");
                return new RpcValidateResult
                {
                    Status = ValidationStatus.Failed
                };
            }

            Guid? sessionId = null;
            // PasswordExpiration is sent as DateTime.MinValue unless
            // UserStore.PasswordExpirationTime is greater than zero.
            var result = new RpcValidateResult
            {
                Status = ValidationStatus.Success,
                UserGuid = user.ID,
                UserID = user.UserID,
                SecurityID = user.SecurityGroup.ID,
                PasswordExpiration = UserStore.PasswordExpirationTime > TimeSpan.Zero ? user.PasswordExpiration : DateTime.MinValue
            };

            // The user whose ID is CoreUtils.FullGuid skips the expiry and 2FA checks and gets a
            // session that expires at DateTime.MaxValue.
            if (user.ID != CoreUtils.FullGuid)
            {
                // Example: with a nonzero expiration time, a password that expired yesterday and a
                // password login, the status becomes Expired and the method returns before any
                // session is created, leaving session.ID unchanged.
                if (UserStore.PasswordExpirationTime != TimeSpan.Zero &&
                    user.PasswordExpiration > DateTime.MinValue &&
                    user.PasswordExpiration < DateTime.Now && 
                    !parameters.UsePIN)
                {
                    logger.Send(LogType.Information, user.UserID, $"Password for ({user.UserID}) has expired!");
                    result.Status = ValidationStatus.Expired;
                    return result;
                }
                else if (retry)
                {
                    logger.Send(LogType.Information,user.UserID, $"Login ({user.UserID}) success!");
                }
                else if (user.Use2FA)
                {
                    logger.Send(LogType.Information,user.UserID, $"Login ({user.UserID}) requires 2FA. Sending code...");
                    // SendCode returns the session ID that RpcCheck2FAHandler later validates
                    // against, and gives out the recipient shown to the client; an empty result
                    // means the code was not sent.
                    sessionId = CredentialsCache.SendCode(user.ID, out var recipient2FA);
                    if (!sessionId.HasValue)
                    {
                        // A plain Exception here reaches the client as RpcError.Unknown through
                        // the base handler.
                        throw new Exception("Code failed to send!");
                    }
                    result.Status = ValidationStatus.Verify2FA;
                    result.Recipient2FA = recipient2FA;
                }
            }
            // The session ID is chosen in this order: the 2FA session ID first, then the resumed
            // client ID, then a non-expiring session for the FullGuid user, and otherwise a new
            // session with the cache's default settings.
            result.SessionID = sessionId ?? (retry
                ? parameters.SessionID
                : user.ID == CoreUtils.FullGuid
                    ? CredentialsCache.NewSession(user, true, DateTime.MaxValue)
                    : CredentialsCache.NewSession(user));

            // Later handlers pass this ID to CredentialsCache.ValidateAndRefresh to find the user.
            session.ID = result.SessionID;
            session.UserID = user?.UserID ?? "";
            logger.Send(LogType.Information,user?.UserID ?? "",  $"Validation Status is {result.Status}");

            return result;
        }

        public RpcValidateHandler(IRpcServer sender)
            : base(sender)
        {
        }
    }
}
