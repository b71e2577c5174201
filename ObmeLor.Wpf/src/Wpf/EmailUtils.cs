/*
 * Builds MailMessage objects, stores attachments as temp files, writes the message as an .eml file
 * in the temp folder and opens it with the shell's default handler. The CreateEMLFile overloads
 * run CreateMessage, then AddAttachment for each file, then OpenEmail, which serialises the
 * message at once, so it must be fully built first. The sender defaults to the current user's
 * stored address, read by TryGetAddressFromUser, which the other address helpers wrap.
 */
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Wpf;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Net.Mail;
using System.Diagnostics.CodeAnalysis;

public static class EmailUtils
{
    /// <summary>
    /// The attachment name doubles as the .eml name, so attaching "invoice.pdf" produces
    /// "invoice.eml" in the temp folder.
    /// </summary>
    public static void CreateEMLFile(string attachmentname, byte[] attachmentdata, string from = "", string subject = "", string body = "", string to = "", bool isHtml = false)
    {
        using var message = CreateMessage(from, subject, body, to, isHtml);
        AddAttachment(message, attachmentname, attachmentdata);
        OpenEmail(message, attachmentname);
    }

    public static void CreateEMLFile(Dictionary<string, byte[]> attachments, string from = "", string subject = "", string body = "", string to = "", bool isHtml = false)
    {
        using var message = CreateMessage(from, subject, body, to, isHtml);
        foreach (var attachmentname in attachments.Keys)
        {
            var attachmentdata = attachments[attachmentname];
            AddAttachment(message, attachmentname, attachmentdata);
        }

        // No name is passed, so each call writes a new GUID-named .eml file.
        OpenEmail(message);
    }

    public static void CreateEMLFile(string from, string subject, string body, bool isHtml = false)
    {
        var message = CreateMessage(from, subject, body, null, isHtml);
        OpenEmail(message, "Message from " + message.From.Address);
    }

    /// <summary>
    /// Open the specified email message in the default mail program
    /// </summary>
    /// <param name="message">Email message that we want to open</param>
    /// <param name="name">optional name for the temp file - if provided, the email app will reference an attachment with the same name if it already exists</param>
    public static void OpenEmail(MailMessage message, string? name = null)
    {
        // A blank name becomes a GUID. ChangeExtension replaces any existing extension, so
        // "report.pdf" becomes "report.eml". FileMode.Create overwrites an older file with that
        // name.
        var fileName = Path.Combine(Path.GetTempPath(), Path.ChangeExtension((string.IsNullOrWhiteSpace(name)) ? Guid.NewGuid().ToString() : name, ".eml"));
        // The using block closes the file before Process.Start runs, so the opening application
        // sees the complete file.
        using (var filestream = File.Open(fileName, FileMode.Create))
        {
            // The X-Unsent header goes ahead of the MIME content, so clients that recognise it
            // open the file as an unsent draft.
            new BinaryWriter(filestream).Write(System.Text.Encoding.UTF8.GetBytes("X-Unsent: 1" + Environment.NewLine));
            // MailWriter and the Send overload used below are non-public, so they are reached by
            // reflection, and the parameter lists given must match the runtime's internal
            // signatures exactly.
            var assembly = typeof(SmtpClient).Assembly;
            var mailwriterType = assembly.GetType("System.Net.Mail.MailWriter");

            // Get reflection info for MailWriter contructor
            var mailwriterContructor = mailwriterType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Stream), typeof(Boolean) }, null);

            // Construct MailWriter object with our FileStream
            var mailWriter = mailwriterContructor.Invoke(new Object[] { filestream, true });

            // Get reflection info for Send() method on MailMessage
            var sendMethod = typeof(MailMessage).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);

            // Call method passing in MailWriter
            sendMethod.Invoke(message, BindingFlags.Instance | BindingFlags.NonPublic, null, new Object[] { mailWriter, true, true }, null);

            // Finally get reflection info for Close() method on our MailWriter
            var closeMethod = mailWriter.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);

            // Call close method
            closeMethod.Invoke(mailWriter, BindingFlags.Instance | BindingFlags.NonPublic, null, new Object[] { }, null);

        }
        //Open the temp .eml file using the default application.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName) { UseShellExecute = true });

    }

    /// <summary>
    /// GetAddressFromUser is evaluated as an argument before NotWhiteSpaceOr runs, so the user
    /// query, and possibly its error message, happen on every call even when from is supplied.
    /// Sender and recipient both fall back to the same fixed placeholder address.
    /// </summary>
    public static MailMessage CreateMessage(string? from = null, string? subject = null, string? body = null, string? to = null, bool isHtml = false)
    {
        return new MailMessage(
                from.NotWhiteSpaceOr(GetAddressFromUser()).NotWhiteSpaceOr("example@outlook.com.au"),

                to.NotWhiteSpaceOr("example@outlook.com.au"),
                subject.NotWhiteSpaceOr("Enter subject"),
                body.NotWhiteSpaceOr("Enter message")
            )
        {IsBodyHtml = isHtml};
    }

    /// <summary>
    /// On failure it shows an error message that tells the user where to enter an address, then
    /// returns an empty string so that callers such as CreateMessage apply their own fallback.
    /// </summary>
    public static string GetAddressFromUser()
    {
        if (TryGetAddressFromUser(out var address))
        {
            return address; 
        }
        MessageWindow.ShowMessage("Current User Email Address is blank - please fill in (Human Resources -> User Accounts -> Choose your User -> Email Settings -> Email Address", "Error");
        return "";
    }

    /// <summary>
    /// The success flag is ignored, and the out value is null when no address is stored.
    /// </summary>
    public static string? GetAddressFromUserOrNull()
    {
        TryGetAddressFromUser(out var address);
        return address; 
    }

    public static bool TryGetAddressFromUser([NotNullWhen(true)] out string? address)
    {
        // Looks up the user whose ID equals ClientFactory.UserGuid and loads only EmailAddress. If
        // no user matches, FirstOrDefault gives null.
        var user = Clients.Client.Query<User>(
            FilterBuilder.IsEqualTo(Filter<User>.Where(x => x.ID), Clients.ClientFactory.UserGuid),
            Columns.None<User>()
                .Add(x => x.EmailAddress)
        ).ToObjects<User>().FirstOrDefault();
        
        // The null-conditional covers a missing user. The null check then yields the return value
        // that backs the NotNullWhen contract.
        address = user?.EmailAddress.NotWhiteSpaceOr(null);
        return address != null;
    }

    public static MailMessage AddAttachment(this MailMessage message, string attachmentname, byte[] attachmentdata)
    {
        // A name without an extension gets .pdf, so "invoice" is written as "invoice.pdf" in the
        // temp folder, overwriting any file with that name. The Attachment references that path.
        var filename = Path.Combine(Path.GetTempPath(), String.IsNullOrWhiteSpace(Path.GetExtension(attachmentname)) ? Path.ChangeExtension(attachmentname, ".pdf") : attachmentname);
        File.WriteAllBytes(filename, attachmentdata);
        message.Attachments.Add(new Attachment(filename));
        return message;
    }
}
