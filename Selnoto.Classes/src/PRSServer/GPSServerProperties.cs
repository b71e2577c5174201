/*
 * Holds the settings for a server whose Type reports ServerType.GPS: a database server name, two
 * listen ports, a dump format and file, and an update interval. Every property uses the same
 * setter. It compares the incoming value with the backing field and returns early when they are
 * equal. Otherwise it reads the old value through the getter, stores the new one with SetValue and
 * raises OnPropertyChanged with the old and new values. The constructor writes defaults straight
 * into the fields.
 */
using System;

using ObmeLor.Core;

namespace PRSServer
{
    [AdministratorOnly]
    public class GPSServerProperties : ServerProperties
    {
        private string _server;

        [ComboLookupEditor(typeof(DatabaseServerLookupGenerator))]
        [EditorSequence(1)]
        public string Server
        {
            get => GetValue(ref _server, nameof(Server));
            set
            {
                // The comparison is ordinal and handles null, so a change of letter case alone, or
                // a move from null to an empty string, counts as a change and raises a
                // notification.
                if (string.Equals(_server, value, StringComparison.Ordinal))
                    return;
                // The old value is read before SetValue so the notification carries the previous
                // value; reading it afterwards would report the new value twice.
                var oldValue = Server;
                SetValue(ref _server, nameof(Server), value);
                OnPropertyChanged(nameof(Server), oldValue, Server);
            }
        }

        private int _listenPort;

        [IntegerEditor]
        [EditorSequence(2)]
        public int ListenPort
        {
            get => GetValue(ref _listenPort, nameof(ListenPort));
            set
            {
                // Assigning the same int again skips both the store and the notification, so no
                // change event fires.
                if (_listenPort == value)
                    return;
                var oldValue = ListenPort;
                SetValue(ref _listenPort, nameof(ListenPort), value);
                OnPropertyChanged(nameof(ListenPort), oldValue, ListenPort);
            }
        }
        
        private int _sigfoxListenPort;
        
        [IntegerEditor]
        [EditorSequence(3)]
        public int SigfoxListenPort
        {
            get => GetValue(ref _sigfoxListenPort, nameof(SigfoxListenPort));
            set
            {
                if (_sigfoxListenPort == value)
                    return;
                var oldValue = SigfoxListenPort;
                SetValue(ref _sigfoxListenPort, nameof(SigfoxListenPort), value);
                OnPropertyChanged(nameof(SigfoxListenPort), oldValue, SigfoxListenPort);
            }
        }

        private DumpFormat _dumpFormat;
        
        [EnumLookupEditor(typeof(DumpFormat))]
        [EditorSequence(4)]
        public DumpFormat DumpFormat
        {
            get => GetValue(ref _dumpFormat, nameof(DumpFormat));
            set
            {
                if (_dumpFormat == value)
                    return;
                var oldValue = DumpFormat;
                SetValue(ref _dumpFormat, nameof(DumpFormat), value);
                OnPropertyChanged(nameof(DumpFormat), oldValue, DumpFormat);
            }
        }

        private string _dumpFile;

        [FileNameEditor(RequireExisting = false, AllowView = false)]
        [EditorSequence(5)]
        public string DumpFile
        {
            get => GetValue(ref _dumpFile, nameof(DumpFile));
            set
            {
                if (string.Equals(_dumpFile, value, StringComparison.Ordinal))
                    return;
                var oldValue = DumpFile;
                SetValue(ref _dumpFile, nameof(DumpFile), value);
                OnPropertyChanged(nameof(DumpFile), oldValue, DumpFile);
            }
        }
        
        private int _updateTimer;
        
        [IntegerEditor]
        [Caption("Update Timer (ms)")]
        [EditorSequence(6)]
        public int UpdateTimer
        {
            get => GetValue(ref _updateTimer, nameof(UpdateTimer));
            set
            {
                if (_updateTimer == value)
                    return;
                var oldValue = UpdateTimer;
                SetValue(ref _updateTimer, nameof(UpdateTimer), value);
                OnPropertyChanged(nameof(UpdateTimer), oldValue, UpdateTimer);
            }
        }
        
        /// <summary>
        /// The defaults go to the backing fields rather than through the setters, so constructing
        /// the object raises no change notifications. Server and DumpFile stay null and
        /// SigfoxListenPort stays 0.
        /// </summary>
        public GPSServerProperties()
        {
            _listenPort = 7999;
            _dumpFormat = DumpFormat.None;
            // The property caption labels this value in milliseconds, so the default of 2000 is
            // two seconds.
            _updateTimer = 2000;
        }

        /// <summary>
        /// Ties this settings class to the GPS server kind through the base Type override.
        /// </summary>
        public override ServerType Type() => ServerType.GPS;
    }
}
