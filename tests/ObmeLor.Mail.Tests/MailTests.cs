using MimeKit;
using Xunit;

namespace ObmeLor.Mail.Tests;

public class MailTests
{
    [Fact]
    public void IMAPMailerBuildsTheMimeMessageOfANewMail()
    {
        ICoreMailer mailer = new IMAPMailer();
        var message = mailer.CreateMessage();
        message.To = ["fred@example.com"];
        message.CC = ["jane@example.com"];
        message.Subject = "Invoice 42";
        message.Attachments = [Tuple.Create("Invoice 42.pdf", new byte[] { 1, 2, 3 })];
        message.Body = "Please find the invoice attached.";
        message.IsHTML = false;

        var mime = ((IMAPMailMessage)message).Message;
        Assert.Equal("fred@example.com", mime.To.Mailboxes.Single().Address);
        Assert.Equal("jane@example.com", mime.Cc.Mailboxes.Single().Address);
        Assert.Equal("Invoice 42", mime.Subject);
        Assert.Equal("Please find the invoice attached.", mime.TextBody);
        var attachment = (MimePart)mime.Attachments.Single();
        Assert.Equal("Invoice 42.pdf", attachment.FileName);
        var content = new MemoryStream();
        attachment.Content.DecodeTo(content);
        Assert.Equal(new byte[] { 1, 2, 3 }, content.ToArray());

        // Switching to HTML rebuilds the body from the same text and keeps the attachment.
        message.IsHTML = true;
        Assert.Equal(("Please find the invoice attached.", null), (mime.HtmlBody, mime.TextBody));
        Assert.Single(mime.Attachments);
    }

    [Fact]
    public void IMAPMailReadFromTheServerKeepsItsTextAndAttachmentsWhenEdited()
    {
        var builder = new BodyBuilder { TextBody = "Please find the invoice attached." };
        builder.Attachments.Add("Invoice 42.pdf", new byte[] { 1, 2, 3 });
        var mime = new MimeMessage { Body = builder.ToMessageBody() };
        var message = new IMAPMailMessage(null!, MailKit.UniqueId.Invalid, mime);
        Assert.Equal(("Please find the invoice attached.", false), (message.Body, message.IsHTML));

        message.Body = "Invoice 42 attached.";
        Assert.Equal("Invoice 42 attached.", mime.TextBody);
        Assert.Equal("Invoice 42.pdf", ((MimePart)mime.Attachments.Single()).FileName);
    }

    [Fact]
    public void ExchangeMailerFillsANewMailAndReportsWhatTheServerRefuses()
    {
        // No Exchange server can be reached here: the sign-in check fails, and so does a send.
        Assert.False(new ExchangeMailer { MailboxHost = "localhost", MailboxUserName = "fred", MailboxPassword = "secret" }.Connect());
        Assert.False(new ExchangeMailer().Connect());
        ICoreMailer mailer = new ExchangeMailer { MailboxHost = "localhost", MailboxDomain = "example", MailboxUserName = "fred" };
        Assert.True(mailer.Connect());
        var message = mailer.CreateMessage();
        message.From = "fred@example.com";
        message.IsHTML = true;
        Assert.Equal(("fred@example.com", true), (message.From, message.IsHTML));
        message.To = ["jane@example.com"];
        message.Body = "Please find the invoice attached.";
        Assert.True(message.IsHTML);
        Assert.ThrowsAny<Exception>(() => mailer.SendMessage(message));
        Assert.ThrowsAny<Exception>(() => message.Save());

        // A message read from the mailbox holds its attachments itself.
        var received = new Microsoft.Exchange.WebServices.Data.EmailMessage(null);
        received.Attachments.AddFileAttachment("Invoice 42.pdf", [1, 2, 3]);
        Assert.Equal("Invoice 42.pdf", new ExchangeMailMessage(received).Attachments.Single().Item1);
    }
}
