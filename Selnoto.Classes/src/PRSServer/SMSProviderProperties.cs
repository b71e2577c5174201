/*
 * Stores the chosen SMS provider together with that provider's settings as one string, and turns
 * the pair back into a typed settings object. SMSProviderProperties holds ProviderType and
 * Properties. ToProperties picks the concrete class from the provider type, deserializes the
 * string into it, and falls back to a fresh instance when deserialization gives null. The four
 * concrete classes derive from the empty BaseSMSProviderProperties, which is the common return
 * type. Each class exposes its fields through the same compare, store and notify setter used
 * across these settings.
 */
namespace PRSServer;

using System;

using ObmeLor.API;
using ObmeLor.Core;

[AdministratorOnly]
public class SMSProviderProperties : BaseObject
{
    /// <summary>
    /// The selected provider decides which concrete class ToProperties builds from Properties.
    /// Changing it leaves Properties untouched, so the existing string is afterwards read as the
    /// newly selected type.
    /// </summary>
    private SMSProviderType _providerType;
    public SMSProviderType ProviderType
    {
        get => GetValue(ref _providerType, nameof(ProviderType));
        set
        {
            if (_providerType == value)
                return;
            var oldValue = ProviderType;
            SetValue(ref _providerType, nameof(ProviderType), value);
            OnPropertyChanged(nameof(ProviderType), oldValue, ProviderType);
        }
    }
    
    /// <summary>
    /// Holds the serialized settings for the selected provider, so this one string field can carry
    /// any of the four provider shapes.
    /// </summary>
    private string _properties;
    public string Properties
    {
        get => GetValue(ref _properties, nameof(Properties));
        set
        {
            // Because the comparison is ordinal, any difference in the serialized text, including
            // letter case or whitespace, counts as a change and raises a notification.
            if (string.Equals(_properties, value, StringComparison.Ordinal))
                return;
            var oldValue = Properties;
            SetValue(ref _properties, nameof(Properties), value);
            OnPropertyChanged(nameof(Properties), oldValue, Properties);
        }
    }

    /// <summary>
    /// Maps a provider type and its serialized settings to a typed object. For example, Twilio with
    /// a string that deserializes gives that TwilioProviderProperties. If Deserialize returns null,
    /// the result is a new TwilioProviderProperties whose strings are null. Any enum value outside
    /// the four cases returns null, so callers must handle null and cast to the concrete class.
    /// </summary>
    public static BaseSMSProviderProperties? ToProperties(SMSProviderType type, string properties)
    {
        // The ?? fallback covers only a null result from Deserialize; anything Deserialize throws
        // still propagates to the caller.
        return type switch
        {
            SMSProviderType.Exchange
                => Serialization.Deserialize<ExchangeProviderProperties>(properties) ?? new ExchangeProviderProperties(),
            SMSProviderType.IMAP
                => Serialization.Deserialize<IMAPProviderProperties>(properties) ?? new IMAPProviderProperties(),
            SMSProviderType.ASPSMS
                => Serialization.Deserialize<ASPSMSProviderProperties>(properties) ?? new ASPSMSProviderProperties(),
            SMSProviderType.Twilio
                => Serialization.Deserialize<TwilioProviderProperties>(properties) ?? new TwilioProviderProperties(),
            _ => null
        };
    }

    /// <summary>
    /// Reads the current ProviderType and Properties, so the result reflects whatever both hold at
    /// the moment of the call.
    /// </summary>
    public BaseSMSProviderProperties? ToProperties()
        => ToProperties(ProviderType, Properties);
}

/// <summary>
/// This base has no members; it serves as the shared return type of ToProperties, so callers must
/// cast to a concrete class to reach any field.
/// </summary>
public class BaseSMSProviderProperties: BaseObject;

/// <summary>
/// Settings for the Exchange provider type. No constructor sets defaults, so strings start null and
/// Port starts at 0; a fallback instance from ToProperties therefore has every field unset.
/// </summary>
public class ExchangeProviderProperties: BaseSMSProviderProperties
{
    private string _host;
    [TextBoxEditor]
    [EditorSequence(1)]
    public string Host
    {
        get => GetValue(ref _host, nameof(Host));
        set
        {
            if (string.Equals(_host, value, StringComparison.Ordinal))
                return;
            var oldValue = Host;
            SetValue(ref _host, nameof(Host), value);
            OnPropertyChanged(nameof(Host), oldValue, Host);
        }
    }
    
    private int _port;
    [IntegerEditor]
    [EditorSequence(2)]
    public int Port
    {
        get => GetValue(ref _port, nameof(Port));
        set
        {
            if (_port == value)
                return;
            var oldValue = Port;
            SetValue(ref _port, nameof(Port), value);
            OnPropertyChanged(nameof(Port), oldValue, Port);
        }
    }
    
    private string _emailAddress;
    [TextBoxEditor]
    [EditorSequence(3)]
    public string EmailAddress
    {
        get => GetValue(ref _emailAddress, nameof(EmailAddress));
        set
        {
            if (string.Equals(_emailAddress, value, StringComparison.Ordinal))
                return;
            var oldValue = EmailAddress;
            SetValue(ref _emailAddress, nameof(EmailAddress), value);
            OnPropertyChanged(nameof(EmailAddress), oldValue, EmailAddress);
        }
    }
    
    private string _password;
    [PasswordEditor]
    [EditorSequence(4)]
    public string Password
    {
        get => GetValue(ref _password, nameof(Password));
        set
        {
            if (string.Equals(_password, value, StringComparison.Ordinal))
                return;
            var oldValue = Password;
            SetValue(ref _password, nameof(Password), value);
            OnPropertyChanged(nameof(Password), oldValue, Password);
        }
    }
}

/// <summary>
/// Settings for the IMAP provider type. Its four members match ExchangeProviderProperties one for
/// one, but it is a separate class that ToProperties selects only for SMSProviderType.IMAP.
/// </summary>
public class IMAPProviderProperties : BaseSMSProviderProperties
{
    private string _host;
    [TextBoxEditor]
    [EditorSequence(1)]
    public string Host
    {
        get => GetValue(ref _host, nameof(Host));
        set
        {
            if (string.Equals(_host, value, StringComparison.Ordinal))
                return;
            var oldValue = Host;
            SetValue(ref _host, nameof(Host), value);
            OnPropertyChanged(nameof(Host), oldValue, Host);
        }
    }
    
    private int _port;
    [IntegerEditor]
    [EditorSequence(2)]
    public int Port
    {
        get => GetValue(ref _port, nameof(Port));
        set
        {
            if (_port == value)
                return;
            var oldValue = Port;
            SetValue(ref _port, nameof(Port), value);
            OnPropertyChanged(nameof(Port), oldValue, Port);
        }
    }
    
    private string _emailAddress;
    [TextBoxEditor]
    [EditorSequence(3)]
    public string EmailAddress
    {
        get => GetValue(ref _emailAddress, nameof(EmailAddress));
        set
        {
            if (string.Equals(_emailAddress, value, StringComparison.Ordinal))
                return;
            var oldValue = EmailAddress;
            SetValue(ref _emailAddress, nameof(EmailAddress), value);
            OnPropertyChanged(nameof(EmailAddress), oldValue, EmailAddress);
        }
    }
    
    private string _password;
    [PasswordEditor]
    [EditorSequence(4)]
    public string Password
    {
        get => GetValue(ref _password, nameof(Password));
        set
        {
            if (string.Equals(_password, value, StringComparison.Ordinal))
                return;
            var oldValue = Password;
            SetValue(ref _password, nameof(Password), value);
            OnPropertyChanged(nameof(Password), oldValue, Password);
        }
    }
}

/// <summary>
/// Settings for the ASPSMS provider type: a user key and an API password, both strings that start
/// null.
/// </summary>
public class ASPSMSProviderProperties: BaseSMSProviderProperties
{
    private string _userkey;
    [TextBoxEditor]
    [EditorSequence(1)]
    public string Userkey
    {
        get => GetValue(ref _userkey, nameof(Userkey));
        set
        {
            if (string.Equals(_userkey, value, StringComparison.Ordinal))
                return;
            var oldValue = Userkey;
            SetValue(ref _userkey, nameof(Userkey), value);
            OnPropertyChanged(nameof(Userkey), oldValue, Userkey);
        }
    }
    
    private string _apiPassword;
    [PasswordEditor]
    [EditorSequence(2)]
    public string APIPassword
    {
        get => GetValue(ref _apiPassword, nameof(APIPassword));
        set
        {
            if (string.Equals(_apiPassword, value, StringComparison.Ordinal))
                return;
            var oldValue = APIPassword;
            SetValue(ref _apiPassword, nameof(APIPassword), value);
            OnPropertyChanged(nameof(APIPassword), oldValue, APIPassword);
        }
    }
}

/// <summary>
/// Settings for the Twilio provider type: an account SID, an auth token and a Number string, all
/// starting null because no constructor sets them. AuthToken uses PasswordEditor and the other two
/// use TextBoxEditor.
/// </summary>
public class TwilioProviderProperties : BaseSMSProviderProperties
{
    private string _accountSid;
    [TextBoxEditor]
    [EditorSequence(1)]
    public string AccountSID
    {
        get => GetValue(ref _accountSid, nameof(AccountSID));
        set
        {
            if (string.Equals(_accountSid, value, StringComparison.Ordinal))
                return;
            var oldValue = AccountSID;
            SetValue(ref _accountSid, nameof(AccountSID), value);
            OnPropertyChanged(nameof(AccountSID), oldValue, AccountSID);
        }
    }
    
    private string _authToken;
    [PasswordEditor]
    [EditorSequence(2)]
    public string AuthToken
    {
        get => GetValue(ref _authToken, nameof(AuthToken));
        set
        {
            if (string.Equals(_authToken, value, StringComparison.Ordinal))
                return;
            var oldValue = AuthToken;
            SetValue(ref _authToken, nameof(AuthToken), value);
            OnPropertyChanged(nameof(AuthToken), oldValue, AuthToken);
        }
    }
    
    private string _number;
    [TextBoxEditor]
    [EditorSequence(3)]
    public string Number
    {
        get => GetValue(ref _number, nameof(Number));
        set
        {
            if (string.Equals(_number, value, StringComparison.Ordinal))
                return;
            var oldValue = Number;
            SetValue(ref _number, nameof(Number), value);
            OnPropertyChanged(nameof(Number), oldValue, Number);
        }
    }
}
