/*
 * Sends a text message through the ASPSMS XML interface. SendMessage writes the credentials,
 * recipient and text into an aspsms XML document, posts it over HTTP and blocks until the reply
 * arrives. ReadASPResponse then turns the reply's child elements into a name-to-text dictionary.
 * Only the ErrorCode entry of that dictionary decides success. Failures and exceptions are logged
 * and reported as false instead of being thrown, and one HttpClient serves every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Xml;
using ObmeLor.Core;
namespace ObmeLor.API
{
    public class ASPSMSProvider : ISMSProvider
    {
        private static int          aspPort = 5061;
        private static string       aspHost = "xml3.aspsms.com";
        private static string       aspUrl  = "/xmlsvr.asp";
        /// <summary>
        /// Static, so every provider instance reuses this one client for all posts.
        /// </summary>
        private static HttpClient   httpClient = new HttpClient();

        public SMSProviderType ProviderType => SMSProviderType.ASP;
        public TwoFactorAuthenticationType TwoFactorAuthenticationType => TwoFactorAuthenticationType.SMS;


        public string UserKey { get; set; }

        public string Password { get; set; }

        public ASPSMSProvider(string userKey, string password)
        {
            UserKey = userKey;
            Password = password;
        }

        /// <summary>
        /// Returns an empty dictionary when no aspsms element is found or nothing follows its start
        /// tag. Each element is stored as its name mapped to its text, so a repeated name keeps the
        /// last value. DeliveryNotification subtrees are skipped whole, and reading continues to
        /// the end of the stream.
        /// </summary>
        private Dictionary<string, string> ReadASPResponse(HttpResponseMessage response)
        {
            XmlReader reader = XmlReader.Create(response.Content.ReadAsStream());

            Dictionary<string, string> dic = new Dictionary<string, string>();

            if (reader.ReadToFollowing("aspsms"))
            {
                if (!reader.Read())
                    return dic;
                while (true)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "DeliveryNotification")
                            reader.Skip();
                        else
                            dic[reader.Name] = reader.ReadElementContentAsString();
                    }
                    else
                    {
                        // Only non-element nodes are advanced here, because Skip and
                        // ReadElementContentAsString already move the reader past the element they
                        // consume.
                        if (!reader.Read())
                            break;
                    }
                }

                return dic;
            }
            
            return dic;
        }

        public bool SendMessage(string recipient, string message)
        {
            try
            {
                var body = new System.IO.MemoryStream();
                var writer = XmlWriter.Create(body);
                writer.WriteStartDocument();
                writer.WriteStartElement("aspsms");
                writer.WriteStartElement("Userkey");
                writer.WriteString(UserKey);
                writer.WriteEndElement();
                writer.WriteStartElement("Password");
                writer.WriteString(Password);
                writer.WriteEndElement();
                writer.WriteStartElement("Recipient");
                writer.WriteStartElement("PhoneNumber");
                writer.WriteString(recipient);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("MessageData");
                writer.WriteString(message);
                writer.WriteEndElement();
                writer.WriteStartElement("Action");
                writer.WriteString("SendTextSMS");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                // The writer must be flushed and the stream rewound before posting, or
                // StreamContent would read from the end and send an empty body.
                body.Position = 0;

                var content = new StreamContent(body);

                var post = httpClient.PostAsync($"http://{aspHost}:{aspPort}{aspUrl}", content);
                post.Wait();

                var result = ReadASPResponse(post.Result);
                // A missing ErrorCode is treated as "1", the only value that yields true. A reply
                // with ErrorCode 5, for example, logs its ErrorDescription (or "Unknown Error")
                // and returns false.
                if ((result.GetValueOrDefault("ErrorCode") ?? "1") != "1")
                {
                    Logger.Send(LogType.Error, "", $"Error while sending SMS code: {result.GetValueOrDefault("ErrorDescription", "Unknown Error")}");
                    return false;
                }


                return true;
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", $"Error while sending SMS code: {e.FormatException()}");
                return false;
            }
        }
    }
}
