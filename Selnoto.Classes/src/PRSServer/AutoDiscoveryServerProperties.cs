/*
 * Holds the settings for an auto-discovery server: a display name, the server addresses as one
 * string, a serializer protocol, a library folder and an API key. Each property reads and writes
 * its private backing field through the base class's GetValue and SetValue. Attributes on each
 * property choose an editor and a sequence number. Type() reports the server kind these settings
 * belong to.
 */
using System;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace PRSServer
{
    public class AutoDiscoveryServerProperties : ServerProperties
    {
        private string _DisplayName;
        [TextBoxEditor, EditorSequence(1)]
        public string DisplayName
        {
            get => GetValue<string>(ref _DisplayName);
            set => SetValue(ref _DisplayName, value);
        }
        
        private string _ServerURL;
        /// <summary>
        /// The true argument makes any use of ServerURL in code a compile error. The field and
        /// property are kept, but no code can reference them.
        /// </summary>
        [Obsolete("Replaced with ServerURLs", true)]
        [NullEditor]
        public string ServerURL
        {
            get => GetValue<string>(ref _ServerURL);
            set => SetValue(ref _ServerURL, value);
        }
        
        private int _ServerPort;
        [Obsolete("Replaced with ServerURLs", true)]
        [NullEditor]
        public int ServerPort
        {
            get => GetValue<int>(ref _ServerPort);
            set => SetValue(ref _ServerPort, value);
        }

        /// <summary>
        /// All addresses are kept in one string. The constructor's default is a single host and
        /// port entry.
        /// </summary>
        private string _ServerURLs;
        [TextBoxEditor, EditorSequence(2)]
        public string ServerURLs
        {
            get => GetValue<string>(ref _ServerURLs);
            set => SetValue(ref _ServerURLs, value);
        }

        private SerializerProtocol _SerializerProtocol;
        [EnumLookupEditor(typeof(SerializerProtocol))]
        [EditorSequence(3)]
        public SerializerProtocol Protocol
        {
            get => GetValue<SerializerProtocol>(ref _SerializerProtocol);
            set => SetValue(ref _SerializerProtocol, value);
        }

        private string _LibraryLocation;
        
        [FolderEditor(Environment.SpecialFolder.CommonDocuments)]
        [EditorSequence(9)]
        public string LibraryLocation
        {
            get => GetValue<string>(ref _LibraryLocation);
            set => SetValue(ref _LibraryLocation, value);
        }

        private string _GoogleAPIKey;
        [TextBoxEditor]
        [EditorSequence(10)]
        public string GoogleAPIKey
        {
            get => GetValue<string>(ref _GoogleAPIKey);
            set => SetValue(ref _GoogleAPIKey, value);
        }

        /// <summary>
        /// Defaults are written straight to the backing fields rather than through SetValue.
        /// LibraryLocation is not set here, so it starts as null.
        /// </summary>
        public AutoDiscoveryServerProperties()
        {
            _SerializerProtocol = SerializerProtocol.Generic;
            _DisplayName        = "PRS";
            _ServerURLs         = "127.0.0.1:8000";
            _GoogleAPIKey       = "";
        }
        
        /// <summary>
        /// The returned value lets callers tell these settings apart from other ServerProperties
        /// subclasses.
        /// </summary>
        public override ServerType Type()
        {
            return ServerType.AutoDiscovery;
        }
    }
}
