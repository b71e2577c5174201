/*
 * Supplies the settings for a database server and a lookup that lists database servers.
 * DatabaseServerLookupGenerator walks a fixed server array and keeps only servers of the Database
 * type. DatabaseServerProperties holds the file path, ports, prefixes, expiry times, certificate,
 * colour, logo and email settings, each stored in a backing field and accessed through GetValue
 * and SetValue. Email settings are stored as a serialized string plus an EmailType tag.
 * SetEmailProperties writes both, and GetEmailProperties uses the tag to choose the type it
 * deserializes into, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ObmeLor.API;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRSServer
{
    /// <summary>
    /// Builds lookup entries from the server array passed in, keeping only database servers.
    /// </summary>
    public class DatabaseServerLookupGenerator : LookupGenerator<Server>
    {
        public DatabaseServerLookupGenerator(Server[] items) : base(items)
        {
        }

        protected override void DoGenerateLookups()
        {
            // Items is walked in array order. Each Database server adds its Key paired with its
            // Name, and every other type is skipped, so an array with no database servers yields
            // no entries.
            foreach (Server server in Items)
            {
                if (server.Type == ServerType.Database)
                {
                    AddValue(server.Key, server.Name);
                }
            }
        }
    }
    
    public class DatabaseServerProperties : ServerProperties
    {
        /// <summary>
        /// Defaults go straight into the backing fields. The database file defaults to PRS/prs.dbs
        /// under the user's Documents folder, with Path.Combine inserting the separators. RPCPort,
        /// CertificateFile, CertificateExpirationSubscriber and Logo keep their type defaults of 0
        /// or null, and EmailType keeps the enum's zero value.
        /// </summary>
        public DatabaseServerProperties() : base()
        {
            _FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PRS", "prs.dbs");
            _Port     = 8000;

            _GoogleAPIKey         = "";
            _JobPrefix            = "";
            _PurchaseOrderPrefix  = "";
            _SMSProviderProperties = new Dictionary<SMSProviderType, string>();
            
            _PasswordExpiryTime = 90;
            // The value of 120 is two hours in minutes, matching the caption on SessionExpiryTime.
            _SessionExpiryTime  = 120;  // minutes
            
            _ColorScheme = "#FF6495ED";
        }
        
        private string _FileName;
        [FileNameEditor("Database Files (*.dbs)|*.dbs", AllowView = false, RequireExisting = false), EditorSequence(1)]
        public string FileName
        {
            get => GetValue<string>(ref _FileName);
            set => SetValue(ref _FileName, value);
        }
        
        private int _Port;
        [EditorSequence(2)]
        public int Port
        {
            get => GetValue<int>(ref _Port);
            set => SetValue(ref _Port, value);
        }
        
        private int _RPCPort;
        [EditorSequence(3)]
        public int RPCPort
        {
            get => GetValue<int>(ref _RPCPort);
            set => SetValue(ref _RPCPort, value);
        }

        private string _GoogleAPIKey;
        [EditorSequence(4)]
        public string GoogleAPIKey
        {
            get => GetValue<string>(ref _GoogleAPIKey);
            set => SetValue(ref _GoogleAPIKey, value);
        }
        
        private string _JobPrefix;
        [CodeEditor(Editable = Editable.Enabled), EditorSequence(5)]
        public string JobPrefix
        {
            get => GetValue<string>(ref _JobPrefix);
            set => SetValue(ref _JobPrefix, value);
        }
        
        private string _PurchaseOrderPrefix;
        [CodeEditor(Editable = Editable.Enabled), EditorSequence(6)]
        public string PurchaseOrderPrefix
        {
            get => GetValue<string>(ref _PurchaseOrderPrefix);
            set => SetValue(ref _PurchaseOrderPrefix, value);
        }

        private int _PasswordExpiryTime;
        [EditorSequence(7)]
        public int PasswordExpiryTime
        {
            get => GetValue<int>(ref _PasswordExpiryTime);
            set => SetValue(ref _PasswordExpiryTime, value);
        }
        
        private int _SessionExpiryTime;
        [EditorSequence(8)]
        [Caption("Login Expiry Time (mins)")]
        public int SessionExpiryTime
        {
            get => GetValue<int>(ref _SessionExpiryTime);
            set => SetValue(ref _SessionExpiryTime, value);
        }
        
        /// <summary>
        /// Keyed by provider type, so each provider holds at most one settings string. The
        /// constructor starts it as an empty dictionary, not null.
        /// </summary>
        private Dictionary<SMSProviderType, string> _SMSProviderProperties;
        [NullEditor]
        public Dictionary<SMSProviderType, string> SMSProviderProperties
        {
            get => GetValue<Dictionary<SMSProviderType, string>>(ref _SMSProviderProperties);
            set => SetValue(ref _SMSProviderProperties, value);
        }

        private string _CertificateFile;
        [EditorSequence(9)]
        [FileNameEditor("Certificate Files (*.pfx)|*.pfx")]
        public string CertificateFile
        {
            get => GetValue<string>(ref _CertificateFile);
            set => SetValue(ref _CertificateFile, value);
        }

        private string _CertificateExpirationSubscriber;
        [EditorSequence(10)]
        public string CertificateExpirationSubscriber
        {
            get => GetValue<string>(ref _CertificateExpirationSubscriber);
            set => SetValue(ref _CertificateExpirationSubscriber, value);
        }

        private string _ColorScheme;
        [EditorSequence(11)]
        [ColorEditor()]
        public string ColorScheme
        {
            get => GetValue<string>(ref _ColorScheme);
            set => SetValue(ref _ColorScheme, value);
        }

        private byte[] _Logo;
        [EmbeddedImageEditor(MaximumHeight = 450, MaximumWidth = 450)]
        [EditorSequence(12)]
        public byte[] Logo
        {
            get => GetValue<byte[]>(ref _Logo);
            set => SetValue(ref _Logo, value);
        }

        private ServerEmailType _EmailType;
        [EditorSequence(13)]
        public ServerEmailType EmailType
        {
            get => GetValue(ref _EmailType);
            set => SetValue(ref _EmailType, value);
        }
        
        /// <summary>
        /// Holds the serialized form of whichever email settings object SetEmailProperties last
        /// stored. If deserializing it gives null, GetEmailProperties returns a fresh default
        /// object instead.
        /// </summary>
        private string _EmailProperties = "";
        [NullEditor]
        public String EmailProperties
        {
            get => GetValue<string>(ref _EmailProperties);
            set => SetValue(ref _EmailProperties, value);
        }

        public override ServerType Type()
        {
            return ServerType.Database;
        }

        /// <summary>
        /// Old-style names end in _IPC and new-style names in _RPC. For example, service "PRS"
        /// gives "PRS_IPC" when newstyle is false and "PRS_RPC" when it is true.
        /// </summary>
        public static string GetPipeName(string serviceName, bool newstyle)
        {
            if (newstyle == false)
                return serviceName+ "_IPC";
            return serviceName + "_RPC";
        }

        /// <summary>
        /// The concrete type is chosen from EmailType, and EmailProperties is deserialized into it.
        /// A null result is replaced by a new default object. Any EmailType other than IMAP or
        /// Exchange throws, so callers get one of those two objects or an exception.
        /// </summary>
        public BaseObject GetEmailProperties()
        {
            switch (EmailType)
            {
                case ServerEmailType.IMAP:    return Serialization.Deserialize<ServerEmailIMAPProperties>(EmailProperties, false) ?? new ServerEmailIMAPProperties();
                case ServerEmailType.Exchange:    return Serialization.Deserialize<ServerEmailExchangeProperties>(EmailProperties, false) ?? new ServerEmailExchangeProperties();
                default:
                    throw new Exception($"Invalid email type {EmailType}");
            }
        }

        public void SetEmailProperties(BaseObject props)
        {
            // EmailProperties is written for any object passed in. EmailType changes only for the
            // IMAP and Exchange types and otherwise keeps its previous value, which
            // GetEmailProperties then uses to read the string back.
            EmailProperties = Serialization.Serialize(props, false);
            if (props is ServerEmailIMAPProperties)
            {
                EmailType = ServerEmailType.IMAP;
            }
            else if (props is ServerEmailExchangeProperties)
            {
                EmailType = ServerEmailType.Exchange;   
            }
        }
    }
}
