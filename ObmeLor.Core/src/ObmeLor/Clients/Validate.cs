using ObmeLor.Core;

namespace ObmeLor.Clients;


/// <summary>
/// Class for sending a Login (Validate) Request to the RemoteServer
/// represents raw LoginInfo Data
/// </summary>
public class ValidateRequest : Request, ISerializeBinary
{
    
    /// <summary>
    /// Username (or email address) for Login
    /// </summary>
    public string UserID { get; set; }
    /// <summary>
    /// Encrypted password - must be retrieved through IClient.Hash(string), too avoid storing/transmitting
    /// clear-text password.
    /// </summary>
    public string Password { get; set; }
    /// <summary>
    /// Pin Code for alternate login
    /// </summary>
    public string PIN { get; set; }
    /// <summary>
    /// True if we will be using PIN Authentication
    /// </summary>
    public bool UsePIN { get; set; }

    public override RequestMethod GetMethod() =>  RequestMethod.Validate;


    /// <summary>
    /// Null strings are written as empty, so after a round trip they read back as "" rather than
    /// null.
    /// </summary>
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(UserID ?? string.Empty);
        writer.Write(Password ?? string.Empty);
        writer.Write(PIN ?? string.Empty);
        writer.Write(UsePIN);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        UserID = reader.ReadString();
        Password = reader.ReadString();
        PIN = reader.ReadString();
        UsePIN = reader.ReadBoolean();
    }
}

/// <summary>
/// The Response to Validate Request
/// Contains user-validation information
/// </summary>
public class ValidateResponse : Response, ISerializeBinary
{
    /// <summary>
    /// The result code for validation
    /// </summary>
    public ValidationStatus ValidationStatus { get; set; }
    /// <summary>
    /// The unique ID of the currently-logged-in user - empty guid if unable to log in
    /// </summary>
    public Guid UserGuid { get; set; }
    /// <summary>
    /// User ID of the currently-logged-in user - if unable to log in, will be whatever was sent in the Request
    /// </summary>
    public string UserID { get; set; }
    /// <summary>
    /// Security ID for the currently-logged-in user - empty guid if unable to log in
    /// </summary>
    public Guid SecurityID { get; set; }
    /// <summary>
    /// Session for logged in session (used internally, ignore)
    /// </summary>
    public Guid Session { get; set; }
    /// <summary>
    /// Email Address/Mobile Phone number for 2-factor authentication
    /// </summary>
    public string Recipient2FA { get; set; }

    /// <summary>
    /// The date when the password will expire
    /// </summary>
    public DateTime PasswordExpiration { get; set; }
    
    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write((int)ValidationStatus);
        writer.Write(UserGuid);
        writer.Write(UserID ?? string.Empty);
        writer.Write(SecurityID);
        writer.Write(Session);
        writer.Write(Recipient2FA ?? string.Empty);
        // Stored as UTC ticks and turned back into local time on read. An unspecified-kind value
        // is treated as local when converted.
        writer.Write(PasswordExpiration.ToUniversalTime().Ticks);
    }

    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        ValidationStatus = (ValidationStatus)reader.ReadInt32();
        UserGuid = SerializationUtils.ReadGuid(reader);
        UserID = reader.ReadString();
        SecurityID = SerializationUtils.ReadGuid(reader);
        Session = SerializationUtils.ReadGuid(reader);
        Recipient2FA = reader.ReadString();
        PasswordExpiration = new DateTime(reader.ReadInt64(), DateTimeKind.Utc).ToLocalTime();
    }
}
