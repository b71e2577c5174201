// Stand-in for the Exchange Web Services managed API's mail items (the package is not served here
// and no Exchange server can be had): a message's addresses, subject, body and attachments are
// kept in memory; binding, saving, sending and moving fail as an unreachable server does; see
// ExchangeService.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Exchange.WebServices.Data;

public enum BodyType
{
    HTML,
    Text
}

public class ItemId
{
    public ItemId(string uniqueId)
    {
        UniqueId = uniqueId;
    }

    public string UniqueId { get; }
}

public class EmailAddress
{
    public EmailAddress(string address)
    {
        Address = address;
    }

    public string Address { get; set; }
}

public class EmailAddressCollection : List<EmailAddress>
{
    public void AddRange(IEnumerable<string> addresses) => AddRange(addresses.Select(x => new EmailAddress(x)));
}

public class MessageBody
{
    public MessageBody(BodyType bodyType, string text)
    {
        BodyType = bodyType;
        Text = text;
    }

    public BodyType BodyType { get; set; }
    public string Text { get; set; }

    public static implicit operator string(MessageBody body) => body?.Text;

    public static implicit operator MessageBody(string text) => new(BodyType.Text, text);
}

public record FileAttachment(string Name, byte[] Content);

public class AttachmentCollection : List<FileAttachment>
{
    public FileAttachment AddFileAttachment(string name, byte[] content)
    {
        var attachment = new FileAttachment(name, content);
        Add(attachment);
        return attachment;
    }
}

public class Item
{
    /// <summary>
    /// Always null here; in EWS a saved or bound item has an id.
    /// </summary>
    public ItemId Id { get; }
}

public class EmailMessage : Item
{
    /// <summary>
    /// The service is ignored here; EWS keeps it for later calls.
    /// </summary>
    public EmailMessage(ExchangeService service)
    {
    }

    public DateTime DateTimeReceived { get; }
    public EmailAddress From { get; set; }
    public EmailAddressCollection ToRecipients { get; } = new();
    public EmailAddressCollection CcRecipients { get; } = new();
    public EmailAddressCollection BccRecipients { get; } = new();
    public string Subject { get; set; }
    public MessageBody Body { get; set; }
    public AttachmentCollection Attachments { get; } = new();

    public static Task<EmailMessage> Bind(ExchangeService service, ItemId id) =>
        ServiceRequestException.Failed<EmailMessage>();

    public Task Save() => ServiceRequestException.Failed();

    public Task Save(WellKnownFolderName parentFolderName) => ServiceRequestException.Failed();

    public Task SendAndSaveCopy() => ServiceRequestException.Failed();

    public Task Move(FolderId destinationFolderId) => ServiceRequestException.Failed();
}
