/*
 * Shared plumbing for the server services. An abstract engine, driven through IEngine, connects to
 * the database server over an RPC named pipe, loads HTTPS certificates from disk and lists their
 * DNS names. Generic GenHTTP handler, builder and listener types serve HTTP or HTTPS on one port.
 * InitialiseConnection must run before any client calls: it builds the pipe transport, registers
 * it with ClientFactory, then blocks until a ping succeeds, and a closed pipe re-enters that wait.
 * Listener builds a host, binds a port or certificate and starts; once HTTPS is bound, a daily
 * timer rebuilds the host when a newer certificate file appears or the current one expires.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.Rpc;

using PRSServer;

using System;
using System.Configuration.Install;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace PRSServices;

/// <summary>
/// Contract the service host uses to drive an engine: it sets ServiceName and Version, calls
/// Configure, then runs Run on a background thread and calls Stop on shutdown. The RPC handlers
/// read AppDataFolder and PortStatusList through it.
/// </summary>
public interface IEngine
{
    string ServiceName { get; set; }
    string AppDataFolder { get; set; }
    string Version { get; set; }

    void Run();
    void Stop();
    
    /// <summary>
    /// Called once by the service, before Run, with the Server it built from the loaded settings.
    /// </summary>
    void Configure(Server settings);
    
    /// <summary>
    /// Sent back to RPC callers by PortStatusHandler.
    /// </summary>
    PortStatus[] PortStatusList();
    
    string LogFolder();
}

public abstract partial class Engine<TProperties> : IEngine
    where TProperties : ServerProperties
{
    private RpcServerPipeTransport? _enginemanager;
    
    /// <summary>
    /// Assigned by InitialiseConnection; it stays null until then, despite the null! initialiser.
    /// </summary>
    protected RpcClientPipeTransport Transport = null!;
    
    public TProperties? Properties { get; private set; }
    public string ServiceName { get; set; }

    public string Version { get; set; }

    public string AppDataFolder { get; set; }

    /// <summary>
    /// Engines with no ports to report keep this default, so status callers get an empty array.
    /// </summary>
    public virtual PortStatus[] PortStatusList()
    {
        return [];
    }

    public abstract void Run();
    /// <summary>Where the service writes its log files: the engine's folder.</summary>
    public string LogFolder() => AppDataFolder;

    public abstract void Stop();
    
    /// <summary>
    /// Reentrancy guard: while one CheckConnection loop is polling, a second call, for example from
    /// the close event, returns at once instead of starting another loop.
    /// </summary>
    private bool _connecting;

    /// <summary>
    /// Blocks the calling thread until the database server answers a ping, retrying every 30
    /// seconds with no retry limit, and only then calls ClientFactory.SetBypass. With the server
    /// down, this never returns.
    /// </summary>
    protected void CheckConnection()
    {
        if (_connecting)
            return;
        
        _connecting = true;
        while (_connecting)
        {
            Logger.Send(LogType.Information, "", "Connecting to Database server...");
            
            if (Client.Ping())
                _connecting = false;
            else
            {
                Logger.Send(LogType.Error, "", "Database server unavailable. Trying again in 30 seconds...");
                // The wait is synchronous, so the caller stays blocked; the 30000 ms matches the
                // logged "30 seconds".
                Task.Delay(30000).Wait();
            }
        }
        
        ClientFactory.SetBypass();
    }

    /// <summary>
    /// Order matters: the transport is created from the pipe name for serverKey and handed to
    /// ClientFactory before the close handler is attached and before CheckConnection starts
    /// pinging.
    /// </summary>
    protected void InitialiseConnection(string serverKey, Platform clientPlatform)
    {
        Transport = new RpcClientPipeTransport(DatabaseServerProperties.GetPipeName(serverKey, true));
        ClientFactory.SetClientType(typeof(RpcClient<>), clientPlatform, Version, Transport);
        
        Transport.OnClose += Transport_OnClose;
        
        CheckConnection();
    }

    /// <summary>
    /// When the pipe closes, logs the loss and re-enters the blocking retry loop on whichever
    /// thread raised the event.
    /// </summary>
    private void Transport_OnClose(IRpcTransport transport, RpcTransportCloseArgs e)
    {
        Logger.Send(LogType.Error, "", "Database server connection lost.");
        
        CheckConnection();
    }


    /// <summary>
    /// Builds ApplicationData\&lt;entry assembly file name without extension&gt;\key; for example,
    /// entry assembly Server.exe and key "logs" give ...\Server\logs. When there is no entry
    /// assembly, the executing assembly's file name is used.
    /// </summary>
    public static string GetPath(string key)
    {
        if (Assembly.GetEntryAssembly() is { } ass)
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                System.IO.Path.GetFileNameWithoutExtension(ass.Location), key);
        else
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location), key);
    }

    /// <summary>
    /// Returns a certificate only when the name is not blank, the file exists, it parses, and
    /// NotAfter is later than the local time. Every other case logs a message and returns null, and
    /// the messages describe that as falling back to HTTP.
    /// </summary>
    public static X509Certificate2? LoadCertificate(string filename)
    {
        if (!string.IsNullOrWhiteSpace(filename))
        {
            Logger.Send(LogType.Information, "", "Certificate FileName is " + filename);
            if (File.Exists(filename))
            {
                Logger.Send(LogType.Information, "", "Certificate found; verifying HTTPS Certificate");

                try
                {
                    var certificate = new X509Certificate2(filename);
                    if (certificate.NotAfter > DateTime.Now)
                    {
                        var alternates = GetDnsNames(certificate);

                        // GetDnsNames is lazy, so string.Join is where the extension is actually
                        // parsed; a parse error there lands in the catch below and the certificate
                        // is dropped.
                        Logger.Send(LogType.Information, "", $"Certificate valid for {string.Join(',', alternates)}");
                        return certificate;
                    }
                    else
                    {
                        Logger.Send(LogType.Error, "", "HTTPS Certificate has expired, using HTTP instead");
                    }
                }
                catch (Exception)
                {
                    Logger.Send(LogType.Error, "", "Error validating HTTPS Certificate, using HTTP instead");
                }
            }
            else
                Logger.Send(LogType.Error, "", "Certificate File does not exist!");
        }

        return null;
    }
    
    /// <summary>
    /// Yields the subject's DNS name first, then each DNS entry from the extension read by
    /// DnsAlternateNames. Nothing is parsed until the result is enumerated.
    /// </summary>
    public static IEnumerable<string> GetDnsNames(X509Certificate2 certificate)
    {
        yield return certificate.GetNameInfo(X509NameType.DnsName, false);
        
        foreach (var alt in DnsAlternateNames(certificate))
            yield return alt;
    }
    public static IEnumerable<string> DnsAlternateNames(X509Certificate2 certificate)
    {
        // Looks the extension up by OID; a certificate without it yields no names.
        X509Extension? extension = certificate.Extensions["2.5.29.17"];

        if (extension == null)
            yield break;

        // Entries in this extension are context-specific tagged choices; only those tagged 2 are
        // returned.
        var dnsNameTag = new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 2);

        // RawData holds one SEQUENCE whose elements are the individual names.
        var sequenceReader = new System.Formats.Asn1.AsnReader(extension.RawData, System.Formats.Asn1.AsnEncodingRules.BER);
        var subjectAltNamesReader = sequenceReader.ReadSequence();
        while (subjectAltNamesReader.HasData)
        {
            if (subjectAltNamesReader.PeekTag() != dnsNameTag)
            {
                // Other kinds of entries are skipped whole, so the reader stays aligned on the
                // next element.
                subjectAltNamesReader.ReadEncodedValue();
                continue;
            }
            // Reads the entry as an IA5 string under the implicit tag 2.
            var dnsName = subjectAltNamesReader.ReadCharacterString(System.Formats.Asn1.UniversalTagNumber.IA5String, dnsNameTag);
            yield return dnsName;
        }
    }
}

/// <summary>
/// Base for the request handler that HandlerBuilder creates with new(): the builder sets Parent,
/// then calls Init with the listener's properties before the handler is returned. Subclasses supply
/// Init and HandleAsync.
/// </summary>
public abstract class Handler<TProperties> : GenHTTP.Api.Content.IHandler
{
    public abstract void Init(TProperties properties);

    public abstract ValueTask<GenHTTP.Api.Protocol.IResponse?> HandleAsync(GenHTTP.Api.Protocol.IRequest request);        
    
    public GenHTTP.Api.Content.IHandler? Parent { get; set; }

    public IAsyncEnumerable<GenHTTP.Api.Content.ContentElement> GetContentAsync(GenHTTP.Api.Protocol.IRequest request)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Nothing to prepare; it completes at once.
    /// </summary>
    public ValueTask PrepareAsync()
    {
        return new ValueTask();
    }

    /// <summary>
    /// Exposes no content elements.
    /// </summary>
    public IEnumerable<GenHTTP.Api.Content.ContentElement> GetContent(GenHTTP.Api.Protocol.IRequest request)
    {
        return [];
    }
}

/// <summary>
/// Hands GenHTTP the handler type: Build wraps a fresh THandler in the concerns given to Add, using
/// Concerns.Chain.
/// </summary>
public class HandlerBuilder<THandler, TProperties> : GenHTTP.Api.Content.IHandlerBuilder<HandlerBuilder<THandler, TProperties>> 
    where THandler : Handler<TProperties>, new()
{
    private readonly List<GenHTTP.Api.Content.IConcernBuilder> _Concerns = [];
    
    private TProperties Properties;
    
    public HandlerBuilder(TProperties properties)
    {
        this.Properties = properties;
    }
      
    public HandlerBuilder<THandler, TProperties> Add(GenHTTP.Api.Content.IConcernBuilder concern)
    {
        _Concerns.Add(concern);
        return this;
    }
    
    /// <summary>
    /// Each Build creates a new THandler, so Init runs once per built instance, each time with the
    /// same properties object.
    /// </summary>
    public GenHTTP.Api.Content.IHandler Build(GenHTTP.Api.Content.IHandler parent) => GenHTTP.Api.Content.Concerns.Chain(parent, _Concerns, p =>
    {
        var t = new THandler() { Parent = p };
        
        t.Init(Properties); 
        
        return t;
    });
}

/// <summary>
/// Owns one GenHTTP server host that serves THandler. The constructor builds the host; the caller
/// then binds with InitPort or InitHTTPS and calls Start.
/// </summary>
public class Listener<THandler, TProperties>
    where THandler : Handler<TProperties>, new()
{
    private GenHTTP.Api.Infrastructure.IServerHost host;
    
    private TProperties Properties;
    
    public Listener(TProperties properties)
    {
        Init(properties);
    }

    /// <summary>
    /// MemberNotNull tells the compiler that host and Properties are set on return, which lets the
    /// constructor rely on it. Each call builds a new host and replaces the field, which Restart
    /// depends on.
    /// </summary>
    [MemberNotNull(nameof(host), nameof(Properties))]
    public void Init(TProperties properties)
    {
        Properties = properties;
        
        var builder = GenHTTP.Engine.Host.Create()
            .Console()
            .Handler(new HandlerBuilder<THandler, TProperties>(properties));
        
        host = GenHTTP.Modules.Practices.Extensions.Defaults(builder, true, true, true, true, false, false);
    }

    /// <summary>
    /// The certificate that is currently bound; the refresh timer acts only while it is non-null,
    /// and Clear resets it.
    /// </summary>
    private X509Certificate2? certificate;

    /// <summary>
    /// Records the certificate for the expiry checks and binds HTTPS on IPAddress.Any (all IPv4
    /// addresses) at the given port.
    /// </summary>
    public void InitCertificate(ushort port, X509Certificate2 certificate)
    {
        this.certificate = certificate;
        
        host.Bind(System.Net.IPAddress.Any, port, certificate);
    }

    /// <summary>
    /// Fires every 24 hours while HTTPS is bound; it is created once and reused across restarts.
    /// </summary>
    private System.Timers.Timer? CertificateRefreshTimer;
    
    /// <summary>
    /// One-shot timer, set once expiry is a day or less away, that rebuilds the listener at the
    /// moment of expiry.
    /// </summary>
    private System.Timers.Timer? CertificateHaltTimer;

    /// <summary>
    /// Set only after a certificate loads; Restart uses it to choose between HTTPS and plain HTTP.
    /// </summary>
    private string? CertificateFile;

    private ushort Port;

    /// <summary>
    /// Plain HTTP on all IPv4 addresses at the given port.
    /// </summary>
    public void InitPort(ushort port)
    {
        Port = port;
        
        host.Bind(System.Net.IPAddress.Any, port);
    }
    
    /// <summary>
    /// Binds HTTPS only when the file parses and NotAfter is in the future; otherwise it falls back
    /// to plain HTTP on the same port. Parse errors are logged, not thrown. A successful bind also
    /// starts the daily refresh timer.
    /// </summary>
    public void InitHTTPS(ushort port, string certificateFile)
    {
        Port = port;
        bool useDefault = true;
        
        if (File.Exists(certificateFile))
        {
            Logger.Send(LogType.Information, "", "Certificate found; verifying HTTPS Certificate");

            try
            {
                var certificate = new X509Certificate2(certificateFile);
                if (certificate.NotAfter > DateTime.Now)
                {
                    var name = certificate.GetNameInfo(X509NameType.DnsName, false);

                    Logger.Send(LogType.Information, "", $"Certificate valid for {name}");

                    CertificateFile = certificateFile;

                    InitCertificate(port, certificate);

                    useDefault = false;
                }
                else
                {
                    Logger.Send(LogType.Error, "", "HTTPS Certificate has expired, using HTTP instead");
                }
            }
            catch (Exception)
            {
                Logger.Send(LogType.Error, "", "Error validating HTTPS Certificate, using HTTP instead");
            }
        }

        if (useDefault)
            InitPort(port);
        else
        {
            // Created only once, so repeated InitHTTPS calls from Restart do not attach the
            // Elapsed handler again.
            if (CertificateRefreshTimer == null)
            {
                CertificateRefreshTimer = new System.Timers.Timer(24 * 60 * 60 * 1000);   // 24 hours in milliseconds
                CertificateRefreshTimer.Elapsed += CertificateTimer_Elapsed;
                CertificateRefreshTimer.AutoReset = true;
            }
            CertificateRefreshTimer.Start();
        }

    }

    public void Start()
    {
        host.Start();
    }

    public void Stop()
    {
        host.Stop();
    }

    /// <summary>
    /// Stops the host, builds a new one with the saved properties, rebinds with the remembered file
    /// or port, and starts it. Because InitHTTPS re-reads the certificate file, a replaced file
    /// takes effect here.
    /// </summary>
    private void Restart()
    {
        Clear();
        Init(Properties);
        if (CertificateFile != null)
            InitHTTPS(Port, CertificateFile);
        else
            InitPort(Port);
        Start();
        
        
    }
    
    private void Clear()
    {
        host?.Stop();
        certificate = null;
    }

    /// <summary>
    /// Daily check. If the file's certificate expires later than the loaded one, the listener
    /// restarts. Then, using the loaded certificate: with 5 days left, 5 &lt;= 7, so an expiry
    /// notice is logged; with 0.5 days left, the daily timer stops and a halt timer is set for the
    /// remaining time. A null CertificateFile makes File.Exists false, so the disk comparison is
    /// skipped.
    /// </summary>
    private void CertificateTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (certificate != null)
        {
            X509Certificate2? disk = null;
            if (File.Exists(CertificateFile))
                disk = new X509Certificate2(CertificateFile);

            // The disk certificate must outlast the loaded one and not be expired yet; an
            // unchanged file fails the first test.
            if (disk != null && disk.NotAfter > certificate.NotAfter && disk.NotAfter > DateTime.Now)
            {
                // We HAVE a new valid cert on disk!
                Logger.Send(LogType.Information, "", "HTTPS Certificate with greater expiry date found; restarting HTTPS listener...");

                Restart();
            }

            var expiryDate = certificate.NotAfter;
            var expiryTS = expiryDate - DateTime.Now;

            // Inside the last 7 days, a notice is logged on each daily tick.
            if (expiryTS.TotalDays <= 7)
            {
                SendCertificateExpiryNotification(expiryDate);

                if (expiryTS.TotalDays <= 1)
                {
                    // Certificate is about to expire, dump certificate under the assumption that at 00:00 expiry of the cert, we expect to find a good cert on disk that is valid
                    CertificateRefreshTimer?.Stop();

                    // The interval is the time left until expiry; Math.Max keeps it at least 1 ms,
                    // because System.Timers.Timer rejects intervals of zero or less.
                    CertificateHaltTimer = new System.Timers.Timer(Math.Max(expiryTS.TotalMilliseconds, 1));
                    CertificateHaltTimer.Elapsed += HTTPS_Halt_Elapsed;
                    CertificateHaltTimer.AutoReset = false;
                    CertificateHaltTimer.Start();
                }
            }
        }
    }

    /// <summary>
    /// Same-day expiry shows only the time. Otherwise it shows whole days left, where TimeSpan.Days
    /// truncates (6.8 days shows 6), followed by the date.
    /// </summary>
    private void SendCertificateExpiryNotification(DateTime expiry)
    {
        string message;
        if (expiry.Date == DateTime.Now.Date)
            message = $"HTTPS Certificate will expire today at {expiry.TimeOfDay:hh\\:mm}";
        else
            message = $"HTTPS Certificate will expire in {(expiry - DateTime.Now).Days} at {expiry:dd/MM/yyyy hh:mm}";

        Logger.Send(LogType.Information, "", message);
    }

    /// <summary>
    /// Disposes and clears the one-shot timer first. Restart then reloads whatever file is on disk,
    /// and if that certificate has also expired, InitHTTPS falls back to plain HTTP.
    /// </summary>
    private void HTTPS_Halt_Elapsed(object? sender, ElapsedEventArgs e)
    {
        CertificateHaltTimer?.Dispose();
        CertificateHaltTimer = null;
        
        Logger.Send(LogType.Information, "", "Expiry of certificate reached; restarting HTTPS listener...");

        Restart();
    }
}
