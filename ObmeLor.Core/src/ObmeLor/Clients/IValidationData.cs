using System;
using System.Runtime;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// Result of a login attempt; only VALID means the caller is authenticated.
/// </summary>
public enum ValidationStatus
{
    // Valid request
    VALID,
        
    // No username and password combination found matching the provided credentials 
    INVALID,
        
    // 2FA required, recipient set
    REQUIRE_2FA,
        
    // Password expired, configurable experiation
    PASSWORD_EXPIRED,

    Valid = VALID, Success = VALID, Okay = VALID,
    Invalid = INVALID, Failed = INVALID, Failure = INVALID, UserPassInvalid = INVALID, Unknown_User = INVALID,
    Require2FA = REQUIRE_2FA, Verify2FA = REQUIRE_2FA,
    PasswordExpired = PASSWORD_EXPIRED, Expired = PASSWORD_EXPIRED,
}

public interface IValidationData
{
    ValidationStatus Status { get; set; }
    string UserID { get; set; }
    Guid UserGuid { get; set; }
    Guid SecurityID { get; set; }
    Guid SessionID { get; set; }
    string Recipient2FA { get; set; }
    /// <summary>
    /// Only meaningful when Status is PASSWORD_EXPIRED or when expiry is configured.
    /// </summary>
    DateTime PasswordExpiration { get; set; }
}
