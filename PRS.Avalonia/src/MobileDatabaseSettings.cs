/*
 * Settings holder with server URLs, user ID and password or PIN credentials, a default flag and a
 * cache GUID.
 */
using System;
using Avalonia.Data.Core.Plugins;
using ObmeLor.Configuration;


namespace PRS.Avalonia;

    public class MobileDatabaseSettings : ILocalConfigurationSettings
    {
        public string[] URLs { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string PIN { get; set; }
        public bool IsDefault { get; set; }
        public Guid CacheID { get; set; }
    }
