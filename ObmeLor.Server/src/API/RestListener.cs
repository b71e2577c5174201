/*
 * Holds one process-wide GenHTTP host serving the REST handler. Init must run before Start or
 * Stop, which do nothing while no host exists. Init binds every IPv4 address on the given port,
 * using TLS when a certificate is passed, and records in RestService whether HTTPS is in use.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net;
using GenHTTP.Api.Content;
using GenHTTP.Api.Infrastructure;
using GenHTTP.Modules.Practices;
using GenHTTP.Engine;

namespace ObmeLor.API;

public static class RestListener
{
    private static IServerHost? _host;

    public static X509Certificate2? Certificate { get; private set; }
    
    public static void Start() => _host?.Start();
    
    public static void Stop() => _host?.Stop();
   
    public static void Init(ushort port, X509Certificate2? cert)
    {
        _host = Host
            .Create()
            .Handler(new RestHandlerBuilder())
            .Defaults()
            .Backlog(1024);
        
        Certificate = cert;
        RestService.IsHTTPS = cert != null;
        if (cert != null)
        {
            _host?.Bind(IPAddress.Any, port, cert);
        }
        else
        {
            _host?.Bind(IPAddress.Any, port);
        }
    }
}
