using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace ObmeLor.Mail
{
    public class ExchangeMailMessage : ICoreMailMessage, ICoreMailSummary
    {
        /// <summary>
        /// Keeps the attachments as last given; the getter returns this copy when set, else what the
        /// message holds.
        /// </summary>
        private Tuple<string, byte[]>[] _attachments = new Tuple<string, byte[]>[] { };

        private ExchangeMailMessage()
        {
            
        }

        public ExchangeMailMessage(Microsoft.Exchange.WebServices.Data.EmailMessage message)
        {
            Message = message;
        }

        public Microsoft.Exchange.WebServices.Data.EmailMessage Message { get; }

        public void Save()
        {
            // The save is waited for, so a failure is raised instead of returning as if stored.
            Message.Save().GetAwaiter().GetResult();
        }

        public string ID
        {
            get
            {
                return (Message.Id.UniqueId);
            }
        }

        public DateTime Date
        {
            get
            {
                return Message.DateTimeReceived;
            }
        }

        public string From
        {
            get { return Message.From.Address; }
            // Sets the sender to a new address object, so it works when the message has no sender yet.
            set { Message.From = new EmailAddress(value); }
        }

        public IEnumerable<string> To
        {
            get { return Message.ToRecipients.Select(x => x.Address); }
            set
            {
                // Clearing before adding makes the setter replace the list; a null value throws
                // after the clear.
                Message.ToRecipients.Clear();
                Message.ToRecipients.AddRange(value);
            }
        }

        public IEnumerable<string> CC
        {
            get { return Message.CcRecipients.Select(x => x.Address); }
            set
            {
                Message.CcRecipients.Clear();
                Message.CcRecipients.AddRange(value);
            }
        }

        public IEnumerable<string> BCC
        {
            get { return Message.BccRecipients.Select(x => x.Address); }
            set
            {
                Message.BccRecipients.Clear();
                Message.BccRecipients.AddRange(value);
            }
        }

        public string Subject
        {
            get { return Message.Subject; }
            set { Message.Subject = value; }
        }

        public string Body
        {
            // Converts the MessageBody to a string on read, and a string becomes a body on write,
            // keeping the body type already set.
            get { return Message.Body; }
            set { Message.Body = new MessageBody(Message.Body?.BodyType ?? BodyType.Text, value); }
        }

        public IEnumerable<Tuple<string, byte[]>> Attachments
        {
            get
            {
                if (_attachments.Length > 0)
                    return _attachments;
                return Message.Attachments.Select(a => Tuple.Create(a.Name, a.Content)).ToArray();
            }
            set
            {
                // The list is copied first, so later changes to the caller's sequence do not alter
                // the getter's result.
                _attachments = value.ToArray();
                Message.Attachments.Clear();
                foreach (Tuple<string,byte[]> attachment in value)
                {
                    // Each pair is added as a file attachment, with Item1 as the name and Item2 as
                    // the content.
                    Message.Attachments.AddFileAttachment(attachment.Item1, attachment.Item2);
                }
            }
        }

        public bool IsHTML
        {
            get
            {
                return (Message.Body.BodyType == BodyType.HTML);
            }
            set
            {
                // Changes only the body type flag; the body text is kept as it is.
                if (Message.Body == null)
                    Message.Body = new MessageBody(BodyType.Text, string.Empty);
                Message.Body.BodyType = (value ? BodyType.HTML : BodyType.Text);
            }
        }
    }
}
