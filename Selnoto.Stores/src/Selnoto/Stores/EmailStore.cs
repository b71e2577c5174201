using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Mail;

namespace Selnoto.Stores;


internal class EmailStore : BaseStore<Email>
{
    /// <summary>
    /// Sends the e-mail through the current user's own mailbox before the save; when the user has
    /// no mail settings or an unsupported type, nothing is sent and no error is raised.
    /// </summary>
    protected override void BeforeSave(Email? entity)
    {
        base.BeforeSave(entity);
        
        // Retrieve User record containing the email settings relevant for this user.
        var user = FindSubStore<User>()
            .Query(
                Filter<User>.Where(x => x.UserID).IsEqualTo(UserID), 
                Columns<User>.None()
                    .Add(x => x.EmailType)
                    .Add(x => x.EmailHost)
                    .Add(x => x.EmailPort)
                    .Add(x => x.EmailDomain)
                    .Add(x => x.UseSSL)
                    .Add(x => x.EmailUserID)
                    .Add(x => x.EmailPassword)
                    .Add(x => x.SMTPHost)
                    .Add(x => x.SMPTPort)
                    .Add(x => x.SMTPUserName)
                    .Add(x => x.SMTPPassword)
            )
            .ToObjects<User>()
            .FirstOrDefault();
        
        // EmailType.None means the user has not configured a mailbox.
        if (user == null || user.EmailType == EmailType.None)
            return;
        
        ICoreMailer? mailer = user.EmailType switch
        {
            EmailType.Exchange => new ExchangeMailer(),
            EmailType.IMAP => new IMAPMailer(),
            _ => null
        };
        
        if (mailer == null)
            return;

        mailer.MailboxHost = user.EmailHost;
        mailer.MailboxPort = user.EmailPort;
        mailer.MailboxDomain = user.EmailDomain;
        mailer.MailboxUseSSL = user.UseSSL;
        mailer.MailboxUserName = user.EmailUserID;
        mailer.MailboxPassword = user.EmailPassword;
        
        // Some mailboxes (Microsoft Exchange, for example) don't provide an SMTP service,
        // instead they use their own service (Exchange Web Services) as the means to send emails. 
        // IMAP mailboxes *do* come with SMTP service built-in, hence we need to provide additional
        // settings here for that.
        mailer.SMTPHost = user.SMTPHost;
        mailer.SMTPPort = user.SMPTPort;
        mailer.SMTPUserName = user.SMTPUserName;
        mailer.SMTPPassword = user.SMTPPassword;

        // When the connection fails an error is raised so the save does not report success.
        if (mailer.Connect())
        {
            var msg = mailer.CreateMessage();
            msg.To = entity.To;
            msg.CC = entity.CC;
            msg.BCC = entity.BCC;
            msg.Subject = entity.Subject;
            msg.Body = entity.Message;

            mailer.SendMessage(msg);
        }
        else
        {
            throw new InvalidOperationException("Unable to connect to the mailbox; the e-mail was not sent.");
        }
    }

    /// <summary>
    /// Email records are never written to the database; saving one only triggers the send in
    /// BeforeSave.
    /// </summary>
    protected override void OnSave(Email? entity, ref string? auditnote)
    {
        // do nothing - but prevent base save method from being called.
    }

    protected override void OnSave(Email[] entities, ref string? auditnote)
    {
        // do nothing - but prevent base save method from being called.
    }
}
