/*
 * Holds the outcome of a login validation: status, user IDs, security and session IDs, the 2FA
 * recipient and the password expiry. The constructor fills every field, and each property stays
 * writable afterwards.
 */
namespace ObmeLor.Clients;

public class ValidationData : IValidationData
{
    public ValidationStatus Status { get; set; }
    public string UserID { get; set; }
    public Guid UserGuid { get; set; }
    public Guid SecurityID { get; set; }
    public Guid SessionID { get; set; }
    public string Recipient2FA { get; set; }
    public DateTime PasswordExpiration { get; set; }

    public ValidationData(ValidationStatus status, string userID, Guid userGuid, Guid securityID, Guid sessionID, string recipient2FA, DateTime passwordExpiration)
    {
        Status = status;
        UserID = userID;
        UserGuid = userGuid;
        SecurityID = securityID;
        SessionID = sessionID;
        Recipient2FA = recipient2FA;
        PasswordExpiration = passwordExpiration;
    }
}
