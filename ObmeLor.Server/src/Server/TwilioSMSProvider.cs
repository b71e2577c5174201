/*
 * Sends a text message through the Twilio REST API from one fixed sender number. The constructor
 * initializes the Twilio client with the account credentials. That setting is process-wide and
 * shared by all instances, so the most recently constructed provider's credentials apply to every
 * send.
 */
using System.Linq;
using ObmeLor.Core;
using ObmeLor.API;

using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace ObmeLor.Server
{
    public class TwilioSMSProvider : ISMSProvider
    {
        public SMSProviderType ProviderType => SMSProviderType.Twilio;
        public TwoFactorAuthenticationType TwoFactorAuthenticationType => TwoFactorAuthenticationType.SMS;


        private string AccountSID { get; set; }
        private string AuthToken { get; set; }
        private string Number { get; set; }

        public TwilioSMSProvider(string accountSID, string authToken, string number)
        {
            AccountSID = accountSID;
            AuthToken = authToken;
            Number = number;
            TwilioClient.Init(accountSID, authToken);
        }

        public bool SendMessage(string recipient, string message)
        {
            var body = message;
            var to = new PhoneNumber(recipient);
            var from = new PhoneNumber(Number);

            // The created message resource is not inspected. True is returned whenever Create
            // returns, and any exception it throws reaches the caller.
            var _message = MessageResource.Create(to, from: from, body:body);

            return true;
        }
    }
}
