using MailKit;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Mail
{
    /// <summary>
    /// A UniqueID of Invalid marks a message that does not yet exist on the server.
    /// </summary>
    public class IMAPMailMessage : ICoreMailMessage, ICoreMailSummary
    {
        private bool _ishtml;
        private Tuple<string, byte[]>[] _attachments = new Tuple<string, byte[]>[0];
        private string _body = "";

        private IMAPMailMessage()
        {
        }

        public IMAPMailMessage(IMailFolder folder, UniqueId uniqueid, MimeMessage message)
        {
            Folder = folder;
            UniqueID = uniqueid;
            Message = message;
            Summary = null;
            // The body starts from the HTML part when present, else the text part; IsHTML and the
            // attachments are kept so the next UpdateMessage rebuilds the same content; an unnamed
            // attachment gets a plain name, since the rebuild cannot add one without.
            _ishtml = message.HtmlBody != null;
            _body = message.HtmlBody ?? message.TextBody ?? "";
            _attachments = message.Attachments.OfType<MimePart>().Select(p =>
            {
                using (var stream = new MemoryStream())
                {
                    p.Content.DecodeTo(stream);
                    return Tuple.Create(string.IsNullOrEmpty(p.FileName) ? "attachment" : p.FileName, stream.ToArray());
                }
            }).ToArray();
        }

        public IMAPMailMessage(IMailFolder folder, UniqueId uniqueid, IMessageSummary summary)
        {
            Folder = folder;
            UniqueID = uniqueid;
            // Built from a summary alone, Message is null and every header property would throw.
            Message = null;
            Summary = summary;
        }

        public IMailFolder Folder { set; get; }
        public UniqueId UniqueID { get; private set; }

        public MimeMessage Message { get; }
        public IMessageSummary Summary { get; }

        /// <summary>
        /// Saving replaces the server copy: flag the old UID Deleted, append anew, and record the
        /// new UID.
        /// </summary>
        public void Save()
        {
            //if this is a move, delete the original
            if (UniqueID != UniqueId.Invalid)
                Folder.SetFlags(UniqueID, MessageFlags.Deleted, true);

            //add the new message
            UniqueID = Folder.Append(Message).Value;

            //mark it as seen
            Folder.SetFlags(UniqueID, MessageFlags.Seen, true);
        }

        public string ID {
            get { return Message.MessageId; }
            set { Message.MessageId = value;  }
        }

        public DateTime Date 
        {
            get { return Message.Date.DateTime; }
            set { Message.Date = new DateTimeOffset(value); }
        }

        public string From
        {
            // Throws when there is no sender, unlike IMAPMailSummary.From, which returns an empty
            // string.
            get { return ((Message.From.First()) as MailboxAddress).Address; }
            set
            {
                Message.From.Clear();
                Message.From.Add(InternetAddress.Parse(value));
            }
        }

        public IEnumerable<string> To
        {
            get { return Message.To.Select(x => (x as MailboxAddress).Address); }
            set
            {
                Message.To.Clear();
                Message.To.AddRange(value.Select(x => InternetAddress.Parse(x)));
            }
        }

        public IEnumerable<string> CC
        {
            get { return Message.Cc.Select(x => (x as MailboxAddress).Address); }
            set
            {
                Message.Cc.Clear();
                Message.Cc.AddRange(value.Select(x => InternetAddress.Parse(x)));
            }
        }

        public IEnumerable<string> BCC
    {
        get { return Message.Bcc.Select(x => (x as MailboxAddress).Address); }
        set
        {
            Message.Bcc.Clear();
            Message.Bcc.AddRange(value.Select(x => InternetAddress.Parse(x)));
        }
    }

    public string Subject
    {
        get { return Message.Subject; }
        set { Message.Subject = value; }
    }

        /// <summary>
        /// Each pair is a file name and its content bytes.
        /// </summary>
        public IEnumerable<Tuple<string,byte[]>> Attachments {
            get { return _attachments;  }
            set
            {
                // Copied to an array so later changes to the caller's sequence have no effect.
                _attachments = value.ToArray();
                UpdateMessage();
            }
        }

        /// <summary>
        /// Setting Body, IsHTML or Attachments rebuilds the entire MIME body from all three fields.
        /// </summary>
        public string Body {
            get { return _body; }
            set
            {
                _body = value;
                UpdateMessage();
            }
        }

        public bool IsHTML {
            get { return _ishtml; }
            set
            {
                _ishtml = value;
                UpdateMessage();
            }
        }

        /// <summary>
        /// Folder must already be set for a saved message, because MoveTo runs on the source
        /// folder.
        /// </summary>
        public void Move(IMailFolder to)
        {
            //Move the email to this folder, before it's saved

            if (UniqueID == UniqueId.Invalid)
                //this hasn't been saved, so just add it to the dest folder
                UniqueID = to.Append(Message).Value;
            else
                //this has been saved, so move it
                UniqueID = Folder.MoveTo(UniqueID, to).Value;

            //update the folder
            Folder = to;
        }

        private void UpdateMessage()
        {
            var builder = new BodyBuilder();
            if (_ishtml)
                builder.HtmlBody = _body;
            else
                builder.TextBody = _body;
            // Attachments are null only when set to an empty source whose conversion gives null;
            // normally an empty array.
            if (_attachments != null)
                foreach (var pair in _attachments)
            {
                    builder.Attachments.Add(pair.Item1, pair.Item2);
            }
            Message.Body = builder.ToMessageBody();
        }
    }
}
