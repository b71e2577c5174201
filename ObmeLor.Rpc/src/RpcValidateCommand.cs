/*
 * Validates a user over RPC. The parameters carry a user id and password, an optional PIN, a
 * session id, the platform and a version string. The result returns the validation status with
 * user, security and session ids, a 2FA recipient and the password expiry. Both sides write their
 * fields in a fixed order that the readers mirror.
 */
using System;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcValidateCommand : IRpcCommand<RpcValidateParameters, RpcValidateResult>
{
    
}

public class RpcValidateParameters : IRpcCommandParameters
{
    public string UserID { get; set; }
    public string Password { get; set; }
    public string PIN { get; set; }
    public bool UsePIN { get; set; }
    public Guid SessionID { get; set; }
    public Platform Platform { get; set; }
    
    public string Version { get; set; }
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        // Null strings are written as empty, so they come back as empty strings.
        writer.Write(UserID ?? String.Empty);
        writer.Write(Password ?? String.Empty);
        writer.Write(PIN ?? String.Empty);
        writer.Write(UsePIN);
        writer.Write(SessionID);
        writer.WriteBinaryValue(Platform);
        writer.Write(Version ?? String.Empty);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        UserID = reader.ReadString();
        Password = reader.ReadString();
        PIN = reader.ReadString();
        UsePIN = reader.ReadBoolean();
        SessionID = reader.ReadGuid();
        Platform = reader.ReadBinaryValue<Platform>();
        Version = reader.ReadString();
    }

    public string FullDescription()
    {
        // The text depends only on whether SessionID is empty and UserID is blank. An empty
        // session with a blank user gives Validate(PIN); a set session with user id u1 gives
        // Validate(u1, {SessionID}).
        return (SessionID == Guid.Empty, String.IsNullOrWhiteSpace(UserID)) switch
        {
            (true, true) => "Validate(PIN)",
            (true, false) => $"Validate({UserID})",
            (false, true) => $"Validate(PIN, {SessionID})",
            (false, false) => $"Validate({UserID}, {SessionID})"
        };
    }

    public string ShortDescription() => FullDescription();
}

public class RpcValidateResult : IRpcCommandResult, IValidationData
{
    public ValidationStatus Status { get; set; }
    public Guid UserGuid { get; set; }
    public string UserID { get; set; } = "";
    
    public Guid SecurityID { get; set; }
    public Guid SessionID { get; set; }
    
    public string Recipient2FA { get; set; }

    public DateTime PasswordExpiration { get; set; }
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        // Status travels as its Int32 value.
        writer.Write((int)Status);
        writer.Write(UserGuid);
        writer.Write(UserID ?? String.Empty);
        writer.Write(SecurityID);
        writer.Write(SessionID);
        writer.Write(Recipient2FA ?? String.Empty);
        // The expiry crosses the wire as UTC ticks and is converted back to local time on reading,
        // so the two ends can be in different time zones.
        writer.Write(PasswordExpiration.ToUniversalTime().Ticks);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Status = (ValidationStatus)reader.ReadInt32();
        UserGuid = reader.ReadGuid();
        UserID = reader.ReadString();
        SecurityID = reader.ReadGuid();
        SessionID = reader.ReadGuid();
        Recipient2FA = reader.ReadString();
        PasswordExpiration = new DateTime(reader.ReadInt64(), DateTimeKind.Utc).ToLocalTime();
    }

    public string FullDescription() => Status.ToString();
}
