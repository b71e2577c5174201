/*
 * Delivers a second-factor code as a plain-text email through IMAPMailer, which receives the host,
 * port and credentials as its SMTP settings. SendMessage builds a one-recipient message with a
 * fixed subject and sends it without a separate connect step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Mail;
using ObmeLor.Core;

namespace ObmeLor.API
{
    public class IMAPProvider : ISMSProvider
    {
        private IMAPMailer Mailer;

        public SMSProviderType ProviderType => SMSProviderType.IMAP;

        public TwoFactorAuthenticationType TwoFactorAuthenticationType => TwoFactorAuthenticationType.Email;

        public IMAPProvider(string host, int port, string username, string password)
        {
            Mailer = new IMAPMailer()
            {
                SMTPHost = host,
                SMTPPort = port,
                SMTPUserName = username,
                SMTPPassword = password
            };
        }

        public bool SendMessage(string recipient, string message)
        {
            try
            {
                var _message = Mailer.CreateMessage();
                _message.Subject = "Message from PRS";
                _message.Body = message;
                _message.IsHTML = false;
                _message.To = new List<string>() { recipient };
                Mailer.SendMessage(_message);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
