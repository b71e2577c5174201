/*
 * Defines status flags for the error objects. The aliases below reuse existing values, so they add
 * no new bits.
 */
namespace ObmeLor.Integration.Logikal;

using System;

[Flags]
public enum LogikalStatus
{
    Ok = 1,
    NotRunning = 2,
    CannotConnect = 4,
    Disconnected = 8,
    Restricted = 16,
    Error = 32,
    Failed = 64,
    Unknown = 128,
    NoProjectCenter = 256,
    NotLoggedIn = 512,
    InvalidProjectID = 1024,
    InvalidElevationID = 2048,
    InvalidPhaseID = 4096,
    /// <summary>
    /// Covers every bit except Ok's, including ElevationNotFound declared after it. As an int its
    /// value is -2.
    /// </summary>
    IsError = ~Ok,
    ElevationNotFound = 8192,

    // The names the desktop and the PRSLogikal server use
    Exception = Error,
    ExecutableNotFound = NotRunning,
    ConnectFailure = CannotConnect,
    BadRequest = Failed,
    NOT_CONNECTED = Disconnected,
    CONNECT_FAILED = CannotConnect,
    NO_USER = NotLoggedIn,
    LOGIN_FAILED = Failed,
    RESTRICTED = Restricted,
    ERROR = Error,
    NOT_JOB = InvalidProjectID,
    NOT_PHASE = InvalidPhaseID,
    NOT_ELEVATION = InvalidElevationID
}
