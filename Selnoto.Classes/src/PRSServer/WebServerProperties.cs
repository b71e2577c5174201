/*
 * Holds the settings for a server whose Type reports ServerType.Web: a database server name, a
 * listen port, a maximum transfer size, a login expiry and a certificate file. Each setter returns
 * early on an equal value, and otherwise stores it through SetValue and raises OnPropertyChanged
 * with the old and new values. Defaults are written straight to the fields in the constructor.
 */
namespace PRSServer;

using System;

using ObmeLor.Core;

[AdministratorOnly]
public class WebServerProperties : ServerProperties
{
    private string _server;

    [ComboLookupEditor(typeof(DatabaseServerLookupGenerator))]
    [EditorSequence(1)]
    public string Server
    {
        get => GetValue(ref _server, nameof(Server));
        set
        {
            // The ordinal comparison is case-sensitive, so renaming the server only by letter case
            // still raises a notification.
            if (string.Equals(_server, value, StringComparison.Ordinal))
                return;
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
            if (_listenPort == value)
                return;
            var oldValue = ListenPort;
            SetValue(ref _listenPort, nameof(ListenPort), value);
            OnPropertyChanged(nameof(ListenPort), oldValue, ListenPort);
        }
    }

    private int _maxFileSize;

    [IntegerEditor]
    [EditorSequence(3)]
    [Caption("Maximum File Transfer Size (MB)")]
    public int MaxFileSize
    {
        get => GetValue(ref _maxFileSize, nameof(MaxFileSize));
        set
        {
            if (_maxFileSize == value)
                return;
            var oldValue = MaxFileSize;
            SetValue(ref _maxFileSize, nameof(MaxFileSize), value);
            OnPropertyChanged(nameof(MaxFileSize), oldValue, MaxFileSize);
        }
    }

    private int _loginExpiry;

    [IntegerEditor]
    [EditorSequence(4)]
    [Caption("Login expiry time (Hours)")]
    public int LoginExpiry
    {
        get => GetValue(ref _loginExpiry, nameof(LoginExpiry));
        set
        {
            if (_loginExpiry == value)
                return;
            var oldValue = LoginExpiry;
            SetValue(ref _loginExpiry, nameof(LoginExpiry), value);
            OnPropertyChanged(nameof(LoginExpiry), oldValue, LoginExpiry);
        }
    }

    /// <summary>
    /// Fields are set directly, so no notifications fire during construction. The defaults are port
    /// 7998, a transfer limit of 15 that the caption labels in MB, and a login expiry of 1 that the
    /// caption labels in hours. Server and CertificateFile start as null.
    /// </summary>
    public WebServerProperties()
    {
        _listenPort = 7998;
        _maxFileSize = 15;
        _loginExpiry = 1;
    }

    private string _certificateFile;

    /// <summary>
    /// The EditorSequence jumps from 4 to 9 here. The editor argument uses the description|pattern
    /// filter form and names *.pfx files.
    /// </summary>
    [EditorSequence(9)]
    [FileNameEditor("Certificate Files (*.pfx)|*.pfx")]
    public string CertificateFile
    {
        get => GetValue(ref _certificateFile, nameof(CertificateFile));
        set
        {
            if (string.Equals(_certificateFile, value, StringComparison.Ordinal))
                return;
            var oldValue = CertificateFile;
            SetValue(ref _certificateFile, nameof(CertificateFile), value);
            OnPropertyChanged(nameof(CertificateFile), oldValue, CertificateFile);
        }
    }

    /// <summary>
    /// Ties this settings class to the Web server kind through the base Type override.
    /// </summary>
    public override ServerType Type() => ServerType.Web;
}
