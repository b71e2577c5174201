using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace ObmeLor.Mail
{
    /// <summary>
    /// A light view over one listed message, without its body or attachments.
    /// </summary>
    public class ExchangeMailSummary : ICoreMailSummary
    {
        private ExchangeMailSummary()
        {
        }

        public ExchangeMailSummary(Microsoft.Exchange.WebServices.Data.EmailMessage message)
        {
            Message = message;
        }

        public Microsoft.Exchange.WebServices.Data.EmailMessage Message { get; }

        /// <summary>
        /// This unique id is what DoGetMessage binds back.
        /// </summary>
        public string ID => Message.Id.UniqueId;

        public DateTime Date => Message.DateTimeReceived;

        public string From
        {
            // A message without a sender reports an empty string, as IMAPMailSummary does.
            get { return Message.From?.Address ?? ""; }
            set { Message.From = new EmailAddress(value); }
        }

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public IEnumerable<string> To
        {
            get { return Message.ToRecipients.Select(x => x.Address); }
            set
            {
                Message.ToRecipients.Clear();
                Message.ToRecipients.AddRange(value);
            }
        }
    }
}
