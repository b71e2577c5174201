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
}
