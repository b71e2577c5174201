/*
 * Delivers a second-factor code as a plain-text email through an Exchange mailbox, reporting the
 * Email two-factor type although it implements the SMS provider interface. The constructor only
 * stores the mailbox settings, and each SendMessage call connects first and sends only when that
 * succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Mail;
using ObmeLor.Core;
namespace ObmeLor.API
{
    public class ExchangeProvider : ISMSProvider
    {
        private ExchangeMailer Mailer;

        public SMSProviderType ProviderType => SMSProviderType.Exchange;

        public TwoFactorAuthenticationType TwoFactorAuthenticationType => TwoFactorAuthenticationType.Email;

        public ExchangeProvider(string host, int port, string username, string password)
        {
            Mailer = new ExchangeMailer()
            {
                MailboxHost = host,
                MailboxPort = port,
                MailboxUserName = username,
                MailboxPassword = password
            };
        }

        public bool SendMessage(string recipient, string message)
        {
            // A failed connection returns false without sending, while exceptions thrown by
            // sending are not caught here and reach the caller.
            if (Mailer.Connect())
            {
                var _message = Mailer.CreateMessage();
                _message.Subject = "Message from PRS";
                _message.Body = message;
                _message.IsHTML = false;
                _message.To = new List<string>() { recipient };
                Mailer.SendMessage(_message);
                return true;
            }
            return false;
        }
    }
}
