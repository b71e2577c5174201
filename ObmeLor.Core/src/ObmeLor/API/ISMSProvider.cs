/*
 * Defines an SMS sender. It reports its provider type and two-factor type, and sends a message to
 * a recipient, returning a bool.
 */
using ObmeLor.Core;

namespace ObmeLor.API;

public enum SMSProviderType
{
    Exchange, IMAP, ASPSMS, Twilio,
    ASP = ASPSMS
}

public interface ISMSProvider
{

    public SMSProviderType ProviderType { get; }

    public TwoFactorAuthenticationType TwoFactorAuthenticationType { get; }

    public bool SendMessage(string recipient, string message);

}
