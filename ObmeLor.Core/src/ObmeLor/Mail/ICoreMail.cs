/*
 * Abstracts a mail account for reading and sending. Folders report a name and a count, summaries
 * carry sender, recipients, subject and date, and full messages add body, copies, attachments and
 * Save. The mailer holds separate host, port, domain and credentials for the mailbox and for SMTP;
 * Connect returns a success flag and IsConnected reports the state. Folders are found by name
 * under a parent, and messages are listed, fetched, moved, and sent after being built with
 * CreateMessage.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Mail
{
    public interface ICoreMailFolder
    {
        String Name { get; }
        Int32 Count { get; }
    }

    public interface ICoreMailMessage: ICoreMailSummary
    {

        /// <summary>
        /// Each attachment is a string paired with its raw bytes.
        /// </summary>
        IEnumerable<Tuple<string, Byte[]>> Attachments { get; set; }
        IEnumerable<String> BCC { get; set; }
        String Body { get; set; }
        Boolean IsHTML { get; set; }
        IEnumerable<String> CC { get; set; }

        void Save();
    }

    public interface ICoreMailSummary
    {
        string ID { get; }
        DateTime Date { get; }
        string From { get; set; }
        string Subject { get; set; }
        IEnumerable<string> To { get; set; }

    }


    public interface ICoreMailer 
    {
        String MailboxDomain { get; set; }
        String MailboxHost { get; set; }
        String MailboxPassword { get; set; }
        Int32 MailboxPort { get; set; }
        String MailboxUserName { get; set; }
        String SMTPDomain { get; set; }
        String SMTPHost { get; set; }
        String SMTPPassword { get; set; }
        Int32 SMTPPort { get; set; }
        String SMTPUserName { get; set; }
        /// <summary>
        /// This SSL flag has no matching setting on the SMTP side.
        /// </summary>
        bool MailboxUseSSL { get; set; }

        bool IsConnected { get; }

        ICoreMailFolder Inbox { get; }
        ICoreMailFolder SentItems { get; }

        Boolean Connect();

        ICoreMailMessage CreateMessage();
        ICoreMailFolder FindFolder(ICoreMailFolder folder, String name);
        /// <summary>
        /// With min and max left at 0 and Int32.MaxValue, no narrower range is requested.
        /// </summary>
        IEnumerable<ICoreMailSummary> ListMessages(ICoreMailFolder folder, int min = 0, int max = Int32.MaxValue);
        IEnumerable<ICoreMailMessage> GetMessages(ICoreMailFolder folder);
        ICoreMailMessage GetMessage(ICoreMailFolder folder, String id);
        Boolean MoveMessage(ICoreMailMessage message, ICoreMailFolder to);

        Boolean SendMessage(ICoreMailMessage message);
    }
}
