/*
 * Implements the CoreMailer operations over Exchange Web Services through one shared
 * ExchangeService held in a field. Initialize picks the schema version, DoConnect builds the
 * service from it and chooses credentials and endpoint from the mailbox settings, and the later
 * calls use that service. GetIsConnected reports connected while the field is non-null, and
 * DoConnect clears it again when connecting fails. Every server call blocks on its async task with
 * Result or GetAwaiter().GetResult(), so the methods are synchronous. EWS trace output is passed
 * to the program's logger at debug level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ObmeLor.Core;
using Microsoft.Exchange.WebServices.Data;

namespace ObmeLor.Mail
{
    /// <summary>
    /// Passes each EWS trace entry to the logger at debug level, with the trace type as the second
    /// argument; DoConnect attaches it with every trace flag on.
    /// </summary>
    class ExchangeTraceListener : ITraceListener
    {
        public void Trace(string traceType, string traceMessage)
        {
            Logger.Send(LogType.Debug, traceType, traceMessage);
        }
    }
    
    public class ExchangeMailer : CoreMailer<ExchangeMailFolder, ExchangeMailSummary, ExchangeMailMessage>
    {
        /// <summary>
        /// Set by DoConnect and reset to null when connecting fails or on Dispose; GetIsConnected
        /// treats its being non-null as connected.
        /// </summary>
        private ExchangeService Service;
        /// <summary>
        /// DoConnect passes this to the ExchangeService constructor, so Initialize is expected to
        /// set it first.
        /// </summary>
        private ExchangeVersion Version;

        /// <summary>
        /// Builds a new list on each call holding the name of every ExchangeVersion member, in enum
        /// order.
        /// </summary>
        public IEnumerable<string> Versions()
        {
            List<string> result = new List<string>();
            foreach (ExchangeVersion version in Enum.GetValues(typeof(ExchangeVersion)).Cast<ExchangeVersion>())
            {
                result.Add(version.ToString());
            }
            return result;
        }
        
        protected override void Initialize()
        {
            // A server certificate passes only when the TLS check reported no policy errors; the
            // callback is set on the process-wide ServicePointManager, so other requests that use
            // it are affected as well.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // Takes the lowest-valued member of the ExchangeVersion enum.
            Version = Enum.GetValues(typeof(ExchangeVersion)).Cast<ExchangeVersion>().Min();

        }

        /// <summary>
        /// Drops only the reference to the service, so GetIsConnected reports false afterwards.
        /// </summary>
        public override void Dispose()
        {
            if (Service != null)
            {
                Service = null;
            }
        }

        /// <summary>
        /// Autodiscover may redirect; a redirect URL is accepted only when its scheme is https, so
        /// an http redirect is refused, and an unparsable URL makes the Uri constructor throw.
        /// </summary>
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            bool result = false;
            Uri redirectionUri = new Uri(redirectionUrl);
            if (redirectionUri.Scheme == "https")
                result = true; 
            return result;
        }
        
        protected override bool DoConnect()
        {
            try
            {
                // Timeout is in milliseconds, so 10 * 1000 gives ten seconds per request.
                Service = new ExchangeService(Version)
                {
                    Timeout = 10 * 1000,
                    TraceListener = new ExchangeTraceListener(),
                    TraceFlags = TraceFlags.All,
                    TraceEnabled = true
                };
                // The credentials depend on the settings: with neither domain nor user name, the
                // default credentials are used; with a user name but no domain, user name and
                // password are used; and with a domain, the domain is added to them.
                if (string.IsNullOrWhiteSpace(MailboxDomain))
                {
                    if (string.IsNullOrWhiteSpace(MailboxUserName))
                    {
                        // With neither domain nor user name given, the process's own Windows
                        // identity is used at the configured host; binding the inbox checks it.
                        Service.UseDefaultCredentials = true;
                        // Port 0 falls back to 443, while any other port, such as 8443, is kept;
                        // with no host, no Url is set here at all.
                        if (!string.IsNullOrWhiteSpace(MailboxHost))
                            Service.Url = new Uri($"https://{MailboxHost}:{(MailboxPort == 0 ? 443 : MailboxPort)}/EWS/Exchange.asmx");
                        Folder.Bind(Service, WellKnownFolderName.Inbox).GetAwaiter().GetResult();
                    }
                    else
                    {
                        Service.Credentials = new WebCredentials(MailboxUserName, MailboxPassword);
                        // With no host, the endpoint is found by autodiscover from the user name,
                        // which AutodiscoverUrl treats as an e-mail address.
                        if (string.IsNullOrWhiteSpace(MailboxHost))
                            Service.AutodiscoverUrl(MailboxUserName, RedirectionUrlValidationCallback);
                        else
                            Service.Url = new Uri($"https://{MailboxHost}:{(MailboxPort == 0 ? 443 : MailboxPort)}/EWS/Exchange.asmx");
                        // Binds the inbox as a check of the credentials and waits for it, so a
                        // failure there reaches the catch below.
                        Folder.Bind(Service, WellKnownFolderName.Inbox).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    // This branch makes no folder call, so reaching the return below does not
                    // confirm the credentials; a problem with them shows up on the first later
                    // request.
                    Service.Credentials = new WebCredentials(MailboxUserName, MailboxPassword, MailboxDomain);
                    if (MailboxHost.IsNullOrWhiteSpace())
                        Service.AutodiscoverUrl(MailboxUserName, RedirectionUrlValidationCallback);
                    else 
                        Service.Url = new Uri($"https://{MailboxHost}:{(MailboxPort == 0 ? 443 : MailboxPort)}/EWS/Exchange.asmx");
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from building the URL, from autodiscover or from the inbox bind is
                // logged here, and the service is cleared so the mailer reads as not connected.
                CoreUtils.LogException("", exception, null, null);
                Service = null;
                return false;
            }
        }

        protected override bool GetIsConnected()
        {
            return (Service != null);
        }

        /// <summary>
        /// Calls that go through here throw a plain Exception with the text Not Connected until
        /// DoConnect has succeeded.
        /// </summary>
        private ExchangeService GetService()
        {
            return Service ?? throw new Exception("Not Connected");
        }
        
        /// <summary>
        /// Copies the wrapper's recipients, subject, body and attachments onto a new EmailMessage
        /// instead of sending the wrapped one, and returns false without raising when not
        /// connected; SendAndSaveCopy also stores a copy in Sent Items.
        /// </summary>
        protected override bool DoSendMessage(ExchangeMailMessage message)
        {
            bool success = false;
            if (IsConnected)
            {
                EmailMessage msg = new EmailMessage(Service);

                // A null recipient list is skipped, and each address string becomes an
                // EmailAddress.
                if (message.To != null)
                    msg.ToRecipients.AddRange(message.To.Select(x => new EmailAddress(x)));
                if (message.CC != null)
                    msg.CcRecipients.AddRange(message.CC.Select(x => new EmailAddress(x)));       
                if (message.BCC != null)
                    msg.BccRecipients.AddRange(message.BCC.Select(x => new EmailAddress(x)));

                msg.Subject = message.Subject;
                // The body type follows IsHTML, so HTML text with IsHTML false is sent as plain
                // text.
                msg.Body = new MessageBody(message.IsHTML ? BodyType.HTML : BodyType.Text, message.Body);
                foreach (Tuple<string, byte[]> attachment in message.Attachments)
                    msg.Attachments.AddFileAttachment(attachment.Item1, attachment.Item2);
                // The send is waited for, so a failure is raised instead of returning true.
                msg.SendAndSaveCopy().GetAwaiter().GetResult();
                success = true;
            }
            return success;
        }

        private void MessageSent(Task task)
        {
            
        }
        
        /// <summary>
        /// Searches only the direct children of parent, or of the inbox when parent is null; the
        /// name must match exactly and with the same case, and the first match is taken when
        /// several folders share a name.
        /// </summary>
        protected override ExchangeMailFolder DoFindFolder(ExchangeMailFolder parent, string name)
        {
            FindFoldersResults result = null;
            if (parent == null)
            {
                // Result blocks until the search ends, and a failure comes wrapped in an
                // AggregateException.
                result = GetService().FindFolders(WellKnownFolderName.Inbox, new FolderView(int.MaxValue)).Result;
            }
            else
            {
                result = GetService().FindFolders(parent.Folder.Id, new FolderView(int.MaxValue)).Result;
            }

            // When no folder matches, null is returned.
            Folder found = result.FirstOrDefault(x => x.DisplayName.Equals(name));
            return found != null ? new ExchangeMailFolder(found) : null;
        }

        /// <summary>
        /// Binds the well-known folder again on each call, so its Count reflects the server at that
        /// moment.
        /// </summary>
        protected override ExchangeMailFolder GetInbox()
        {
            return new ExchangeMailFolder(Folder.Bind(Service, WellKnownFolderName.Inbox).Result);
        }

        protected override ExchangeMailFolder GetSentItems()
        {
            return new ExchangeMailFolder(Folder.Bind(Service, WellKnownFolderName.SentItems).Result);
        }

        /// <summary>
        /// Lists every item in the folder and then binds each one by id to load the whole message;
        /// an item whose bind fails is logged and skipped, so the list can be shorter than the
        /// folder.
        /// </summary>
        protected override IEnumerable<ExchangeMailMessage> DoGetMessages(ExchangeMailFolder folder)
        {
            // With no folder given, this reads the inbox itself.
            Folder f = (folder != null ? folder.Folder : Folder.Bind(GetService(), WellKnownFolderName.Inbox).Result);
            // Null here means the wrapper held no folder, and then null is returned rather than an
            // empty list.
            if (f != null)
            {
                FindItemsResults<Item> items = f.FindItems(new ItemView(Int32.MaxValue)).Result;
                List<ExchangeMailMessage> result = new List<ExchangeMailMessage>();
                foreach (Item item in items)
                {
                    try
                    {
                        EmailMessage msg = EmailMessage.Bind(Service, item.Id).Result;
                        result.Add(new ExchangeMailMessage(msg));
                    }
                    catch (Exception exception)
                    {
                        CoreUtils.LogException("", exception, null, null);
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// The id is an item's unique id, as ExchangeMailSummary.ID gives it; it names the item in
        /// the whole mailbox, so the folder is not needed.
        /// </summary>
        protected override ExchangeMailMessage DoGetMessage(ExchangeMailFolder folder, string id)
        {
            return new ExchangeMailMessage(EmailMessage.Bind(GetService(), new ItemId(id)).Result);
        }

        /// <summary>
        /// min and max are inclusive positions in the folder, as in IMAPMailer; with no folder the
        /// inbox is listed.
        /// </summary>
        protected override IEnumerable<ExchangeMailSummary> DoListMessages(ExchangeMailFolder folder, int min = 0, int max = int.MaxValue)
        {
            Folder f = folder?.Folder ?? Folder.Bind(GetService(), WellKnownFolderName.Inbox).Result;
            // The page size is max - min + 1 starting at offset min, so min 10 and max 19 give 10
            // items from offset 10; when max stays at int.MaxValue, the size stays at
            // int.MaxValue, because max - min + 1 would overflow for min 0.
            ItemView view = new ItemView(max == int.MaxValue ? int.MaxValue : max - min + 1, min);
            // Items that are not EmailMessage are dropped, so fewer summaries than requested can
            // come back.
            return f.FindItems(view).Result.OfType<EmailMessage>().Select(x => new ExchangeMailSummary(x)).ToList();
        }

        /// <summary>
        /// The new message is tied to the current service and is not stored until it is saved, sent
        /// or saved as a draft.
        /// </summary>
        protected override ExchangeMailMessage DoCreateMessage()
        {
            return new ExchangeMailMessage(new EmailMessage(Service));
        }
        
        /// <summary>
        /// A null message or target returns false without contacting the server.
        /// </summary>
        protected override bool DoMoveMessage(ExchangeMailMessage message, ExchangeMailFolder to)
        {
            if (message != null && to != null)
            {
                // The move is waited for, so a failure is raised instead of returning true.
                message.Message.Move(to.Folder.Id).GetAwaiter().GetResult();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Stores the wrapped message in the Drafts folder; a failure is raised rather than shown
        /// by the return value.
        /// </summary>
        protected override bool DoSaveDraft(ExchangeMailMessage message)
        {
            message.Message.Save(WellKnownFolderName.Drafts).GetAwaiter().GetResult();
            return true;
        }
    }
}
