/*
 * Implements the core mailer over IMAP for reading, moving and storing messages, and over SMTP for
 * sending. Connect logs in once and keeps one ImapClient, which every later folder and message
 * call reuses. A null folder argument means the Inbox. Sent and Drafts are found through the
 * server's special-use folders when it advertises SPECIAL-USE or XLIST, with fallbacks otherwise.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using ObmeLor.Core;

namespace ObmeLor.Mail
{
    public class IMAPMailer : CoreMailer<IMAPMailFolder, IMAPMailSummary, IMAPMailMessage>
    {
        private ImapClient _client;

        protected override void Initialize()
        {
            _client = new ImapClient();
            // The server certificate is accepted only when validation reports no policy errors.
            _client.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;
        }

        public override void Dispose()
        {
            // A connected client sends a clean logout before it is disposed. The field is then
            // null, so the mailer cannot be used after Dispose.
            if (_client.IsConnected)
                _client.Disconnect(true);

            _client.Dispose();
            _client = null;
        }

        protected override bool DoConnect()
        {
            try
            {
                // A session that is already logged in is reused as is.
                if (_client.IsConnected && _client.IsAuthenticated)
                    return true;

                // A connection that exists but never authenticated is closed first, so Connect and
                // Authenticate always start on a fresh session.
                if (_client.IsConnected)
                    _client.Disconnect(true);

                var securityType = MailboxUseSSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None;
                
                // Port 0 means the default 993, whether or not SSL is switched on.
                _client.Connect(MailboxHost, MailboxPort == 0 ? 993 : MailboxPort, securityType);
                _client.Authenticate(MailboxUserName, MailboxPassword);
                return true;
            }
            catch (Exception ex)
            {
                // Any connect or login failure is logged and reported as false rather than thrown.
                Logger.Send(LogType.Error, "", "IMAPMailer.DoConnect failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        protected override bool GetIsConnected()
        {
            // Reports only the socket state, not whether the login succeeded.
            return _client.IsConnected;
        }

        protected override IMAPMailMessage DoCreateMessage()
        {
            // A new message has no folder and an Invalid UID, so the first Move or Save appends it
            // instead of moving it.
            return new IMAPMailMessage(null, UniqueId.Invalid, new MimeMessage());
        }

        protected override IMAPMailFolder DoFindFolder(IMAPMailFolder parent, string name)
        {
            // An empty name returns the parent itself; any other name is looked up as a direct
            // subfolder and opened by the wrapper.
            if (string.IsNullOrEmpty(name))
                return parent;
            else
            {
                var result = parent.Folder.GetSubfolder(name);
                return new IMAPMailFolder(result);
            }
        }

        protected override IMAPMailFolder GetInbox()
        {
            return new IMAPMailFolder(_client.Inbox);
        }

        protected override IMAPMailFolder GetSentItems()
        {
            if ((_client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
            {
                return new IMAPMailFolder(_client.GetFolder(SpecialFolder.Sent));
            }
            else
            {
                // Without special-use support, the top-level folders of the first personal
                // namespace are searched for any of these names, and the first match is used.
                string[] CommonSentFolderNames = new string[] { "Sent", "Sent Items", "Sent Mail", "Sent Messages" };
                
                var folder = _client.GetFolder(_client.PersonalNamespaces[0]).GetSubfolders(false).FirstOrDefault(x => CoreUtils.Contains(CommonSentFolderNames, x.Name));
                if (folder != null)
                    return new IMAPMailFolder(folder);
                else
                    throw new Exception("Cannot find Sent Items Folder!");
                
            }
        }

        protected override IMAPMailMessage DoGetMessage(IMAPMailFolder folder, string id)
        {
            var actual = folder?.Folder ?? _client.Inbox;
            if (!actual.IsOpen)
                actual.Open(FolderAccess.ReadWrite);

            var uniqueID = UniqueId.Parse(id);

            // Downloads the full MIME message, so the result can be edited and saved.
            var message = actual.GetMessage(uniqueID);
            return new IMAPMailMessage(actual, uniqueID, message);
        }

        protected override IEnumerable<IMAPMailMessage> DoGetMessages(IMAPMailFolder folder)
        {
            var result = new List<IMAPMailMessage>();
            var actual = folder?.Folder ?? _client.Inbox;
            if (!actual.IsOpen)
                actual.Open(FolderAccess.ReadWrite);
            // Fetching from 0 to -1 covers every message in the folder. Only flags and UIDs are
            // fetched here, and each message body then costs a separate download.
            foreach (var summary in actual.Fetch(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.UniqueId))
            {
                // Messages flagged Deleted but not yet expunged, such as originals replaced by
                // Save, are skipped.
                if (summary.Flags.HasValue && summary.Flags.Value.HasFlag(MessageFlags.Deleted))
                    continue;
                var message = actual.GetMessage(summary.UniqueId);
                result.Add(new IMAPMailMessage(actual, summary.UniqueId, message));
            }

            return result;
        }

        protected override IEnumerable<IMAPMailSummary> DoListMessages(IMAPMailFolder folder, int min = 0, int max = int.MaxValue)
        {
            var fld = folder?.Folder ?? _client.Inbox;
            if (!fld.IsOpen)
                fld.Open(FolderAccess.ReadWrite);

            // A max of int.MaxValue becomes -1, meaning through the last message. The fetch runs
            // now, but the filter and wrapping run only when the caller enumerates the result.
            var result = fld.Fetch(min, max == int.MaxValue ? -1 : max, MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.UniqueId)
                .Where(x => !x.Flags.Value.HasFlag(MessageFlags.Deleted))
                .Select(x => new IMAPMailSummary(fld, x));

            return result;
        }

        protected override bool DoMoveMessage(IMAPMailMessage message, IMAPMailFolder to)
        {
            //move the message to the destination folder
            message.Move(to?.Folder ?? _client.Inbox);

            //return
            return true;
        }

        private bool UsesSSL(int port)
        {
            switch (port)
            {
                case 25: return false;
                default: return true;
            }
        }

        /// <summary>
        /// Opens a fresh SMTP connection for each send. Port 0 becomes 587, and SSL on connect is
        /// requested only for port 465.
        /// </summary>
        protected override bool DoSendMessage(IMAPMailMessage message)
        {
            using (var smtp = new SmtpClient())
            {
                smtp.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;

                smtp.Connect(SMTPHost, SMTPPort == 0 ? 587 : SMTPPort, SMTPPort == 465);

                smtp.Authenticate(SMTPUserName, SMTPPassword);
                                
                //send the message as a message
                smtp.Send(message.Message);

                //if there is a sent folder, copy the message into it
                if ((_client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
                {
                    // A sent copy is stored only when the server exposes a special-use Sent
                    // folder. It is appended unflagged and then marked Seen.
                    var sent = _client.GetFolder(SpecialFolder.Sent);
                    sent.Open(FolderAccess.ReadWrite);
                    var id = sent.Append(message.Message, MessageFlags.None).Value;
                    sent.SetFlags(id, MessageFlags.Seen, true);
                }

                //disconnect
                smtp.Disconnect(true);
            }

            //return
            return true;
        }

        protected override bool DoSaveDraft(IMAPMailMessage message)
        {
            // Drafts come from the special-use folder when one is advertised. Otherwise a folder
            // named Drafts is created under the first personal namespace.
            var folder = (_client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0 ? _client.GetFolder(SpecialFolder.Drafts) : null;
            if (folder == null)
                folder = _client.GetFolder(_client.PersonalNamespaces[0]).Create(SpecialFolder.Drafts.ToString(), true);

            // Move puts a copy into Drafts: an unsaved message is appended, and a saved one is
            // moved. It also sets the message's Folder to Drafts, which Save relies on.
            message.Move(folder);

            if (!folder.IsOpen)
                folder.Open(FolderAccess.ReadWrite);
            // Save replaces that copy with the message as it now stands, so an edited draft keeps
            // its changes.
            message.Save();
            // Save has flagged the copy made by Move as Deleted and appended the current content
            // as a new UID. That UID gets the Draft flag, and Expunge then removes the flagged
            // copy, leaving one draft.
            folder.SetFlags(message.UniqueID, MessageFlags.Draft, true);
            folder.Expunge();

            return true;
        }
    }
}
