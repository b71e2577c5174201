using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    /// <summary>
    /// One connection profile of the desktop client, stored by profile name through
    /// LocalConfiguration.
    /// </summary>
    public class DatabaseSettings : ILocalConfigurationSettings
    {
        public bool IsActive { get; set; }

        public DatabaseType DatabaseType { get; set; }

        /// <summary>The SQLite file of an embedded (Server) database.</summary>
        public string FileName { get; set; } = "";

        /// <summary>The host:port addresses of a Remote database.</summary>
        public string[] URLs { get; set; } = Array.Empty<string>();

        public SerializerProtocol Protocol { get; set; }

        /// <summary>The local server whose pipe a Local database connects to.</summary>
        public string LocalServerName { get; set; } = "";

        public DatabaseProvider Provider { get; set; }

        public LoginType LoginType { get; set; }

        public string UserID { get; set; } = "";

        public string Password { get; set; } = "";

        public bool Autologin { get; set; }

        public string ColorScheme { get; set; } = "";

        public byte[]? Logo { get; set; }

        public string LibraryLocation { get; set; } = "";

        public string GoogleAPIKey { get; set; } = "";

        public string JobPrefix { get; set; } = "";

        public string PurchaseOrderPrefix { get; set; } = "";

        /// <summary>The secondary windows open in this profile, by window ID.</summary>
        public Dictionary<Guid, SecondaryWindowSettings> SecondaryWindows { get; set; } = new();

        /// <summary>
        /// True when these settings differ from the running ones in anything that is only read
        /// at startup: the connection, and the embedded database's key, logo and prefixes.
        /// </summary>
        public bool RestartRequired(DatabaseSettings running)
        {
            return DatabaseType != running.DatabaseType
                || FileName != running.FileName
                || !(URLs ?? Array.Empty<string>()).SequenceEqual(running.URLs ?? Array.Empty<string>())
                || Protocol != running.Protocol
                || LocalServerName != running.LocalServerName
                || Provider != running.Provider
                || GoogleAPIKey != running.GoogleAPIKey
                || JobPrefix != running.JobPrefix
                || PurchaseOrderPrefix != running.PurchaseOrderPrefix
                || !(Logo ?? Array.Empty<byte>()).SequenceEqual(running.Logo ?? Array.Empty<byte>());
        }
    }

    /// <summary>Where a secondary window was, and which ribbon module it shows.</summary>
    public class SecondaryWindowSettings
    {
        public string Section { get; set; } = "";

        public string Module { get; set; } = "";

        public double Left { get; set; }

        public double Top { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
