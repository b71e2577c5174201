/*
 * Provides a base for mail clients: each public ICoreMailer member forwards to an abstract typed
 * method that a subclass implements. Folder and message arguments are cast to the subclass's own
 * types, so passing an object from a different mailer throws InvalidCastException. Mailbox and
 * SMTP connection details are plain settable properties for the subclass to read when connecting.
 */
namespace ObmeLor.Mail;

using System;
using System.Collections.Generic;

public abstract class CoreMailer<TFolderType, TSummaryType, TMessageType> : ICoreMailer, IDisposable
    where TFolderType : ICoreMailFolder
    where TSummaryType : ICoreMailSummary
    where TMessageType : ICoreMailMessage
{
    /// <summary>
    /// Initialize runs from the base constructor, before a derived constructor's body, so it cannot
    /// rely on values set in that body.
    /// </summary>
    public CoreMailer()
    {
        Initialize();
    }

    protected abstract void Initialize();

    public abstract void Dispose();

    protected abstract bool DoConnect();

    protected abstract bool GetIsConnected();

    protected abstract TFolderType DoFindFolder(TFolderType folder, string name);

    protected abstract TFolderType GetInbox();

    protected abstract TFolderType GetSentItems();

    protected abstract TMessageType DoGetMessage(TFolderType folder, string id);

    protected abstract IEnumerable<TMessageType> DoGetMessages(TFolderType folder);

    /// <summary>
    /// The defaults min 0 and max int.MaxValue request the full range of messages.
    /// </summary>
    protected abstract IEnumerable<TSummaryType> DoListMessages(TFolderType folder, int min = 0, int max = int.MaxValue);

    protected abstract TMessageType DoCreateMessage();

    protected abstract bool DoMoveMessage(TMessageType message, TFolderType to);

    protected abstract bool DoSendMessage(TMessageType message);

    protected abstract bool DoSaveDraft(TMessageType message);

    public string MailboxHost { get; set; }
    public int MailboxPort { get; set; }
    public string MailboxDomain { get; set; }
    public string MailboxUserName { get; set; }
    public string MailboxPassword { get; set; }
    public bool MailboxUseSSL { get; set; }

    public string SMTPHost { get; set; }
    public int SMTPPort { get; set; }
    public string SMTPDomain { get; set; }
    public string SMTPUserName { get; set; }
    public string SMTPPassword { get; set; }

    public bool Connect()
    {
        return DoConnect();
    }

    public bool IsConnected => GetIsConnected();

    public ICoreMailMessage CreateMessage()
    {
        return DoCreateMessage();
    }

    public ICoreMailFolder FindFolder(ICoreMailFolder folder, string name)
    {
        return DoFindFolder((TFolderType)folder, name);
    }

    public ICoreMailFolder Inbox => GetInbox();

    public ICoreMailFolder SentItems => GetSentItems();

    public IEnumerable<ICoreMailMessage> GetMessages(ICoreMailFolder folder)
    {
        // This relies on IEnumerable covariance to view the typed messages as the interface type.
        // The as operator yields null instead of throwing if that conversion is not possible.
        return DoGetMessages((TFolderType)folder) as IEnumerable<ICoreMailMessage>;
    }

    public ICoreMailMessage GetMessage(ICoreMailFolder folder, string id)
    {
        return DoGetMessage((TFolderType)folder, id);
    }

    public IEnumerable<ICoreMailSummary> ListMessages(ICoreMailFolder folder, int min = 0, int max = int.MaxValue)
    {
        // This is the same covariant conversion as in GetMessages, applied to the summary type.
        return DoListMessages((TFolderType)folder, min, max) as IEnumerable<ICoreMailSummary>;
    }

    public bool MoveMessage(ICoreMailMessage message, ICoreMailFolder to)
    {
        return DoMoveMessage((TMessageType)message, (TFolderType)to);
    }

    public bool SendMessage(ICoreMailMessage message)
    {
        return DoSendMessage((TMessageType)message);
    }

    public bool SaveDraft(ICoreMailMessage message)
    {
        return DoSaveDraft((TMessageType)message);
    }
}
