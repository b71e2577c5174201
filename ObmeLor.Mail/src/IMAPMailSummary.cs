/*
 * Exposes the envelope data of one fetched IMAP message summary (sender, recipients, subject, date
 * and UID) without downloading the message itself.
 */
using MailKit;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Mail
{
    public class IMAPMailSummary : ICoreMailSummary
    {
        private IMAPMailSummary()
        {
        }

        public IMAPMailSummary(IMailFolder folder, IMessageSummary summary)
        {
            Folder = folder;
            Summary = summary;
        }

        public IMailFolder Folder { get; }
        public IMessageSummary Summary { get; }

        /// <summary>
        /// The UID's string form is what IMAPMailer.DoGetMessage parses back with UniqueId.Parse,
        /// so summaries and full messages share one ID format.
        /// </summary>
        public string ID { get { return Summary.UniqueId.ToString(); } }

        public DateTime Date
        {
            get
            {
                // A missing envelope date yields DateTime.MinValue rather than an exception; a
                // present one is converted to local time.
                if (Summary.Envelope.Date.HasValue)
                    return Summary.Envelope.Date.Value.LocalDateTime;
                else
                    return DateTime.MinValue;
            }
        }

        public string From
        {
            get
            {
                // Only the first sender is reported, and an empty From list gives "" instead of
                // throwing on First().
                if (Summary.Envelope.From.Any())
                    return ((MailboxAddress)Summary.Envelope.From.First()).Address;
                else
                    return "";
            }
            set
            {
                // The setters change only the Envelope object held in memory; nothing in this
                // class writes it back to the server.
                Summary.Envelope.From.Clear();
                Summary.Envelope.From.Add(MailboxAddress.Parse(value));
            }
        }

        public string Subject
        {
            get { return Summary.Envelope.Subject; }
            set { Summary.Envelope.Subject = value; }
        }

        public IEnumerable<string> To
        {
            get
            {
                return Summary.Envelope.To.Select(x => ((MailboxAddress)x).Address);
            }
            set
            {
                Summary.Envelope.To.Clear();
                Summary.Envelope.To.AddRange(value.Select(x => MailboxAddress.Parse(x)));
            }
        }
    }
}
