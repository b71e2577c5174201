/*
 * Hosts the HTTPS web listener as a server engine. Run checks that a server is configured,
 * connects to it as the Web platform, and registers the classes of each shared library. It then
 * replaces any existing listener with a new one on the configured port. Exceptions from listener
 * setup are logged and swallowed, while failures earlier in Run are not inside the try. Stop stops
 * whichever listener is current.
 */
using System;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Server;
using ObmeLor.Wpf.Reports;

using PRS.Shared;

using PRSServices;

namespace PRSServer;

public class WebEngine : Engine<WebServerProperties>
{
    private WebListener? listener;

    public override void Configure(Server server)
    {
        base.Configure(server);
        Logger.Send(LogType.Information, "", $"Configuring...");
    }

    public override async void Run()
    {
        Logger.Send(LogType.Information, "", "Starting..");
        if (string.IsNullOrWhiteSpace(Properties.Server))
        {
            Logger.Send(LogType.Error, "", $"Server is blank!");
            return;
        }
        InitialiseConnection(Properties.Server, Platform.Web);
        
        Logger.Send(LogType.Information, "", "Registering Classes");
        StoreUtils.RegisterClasses();
        CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        PRSSharedUtils.RegisterClasses();
        // Report printers and designer objects are WPF's, which only Windows has.
        if (OperatingSystem.IsWindows())
            ReportUtils.RegisterClasses();
        ConfigurationUtils.RegisterClasses();
        
        try
        {
            // Stopping the previous listener first means a repeated Run does not leave an old
            // listener holding the port.
            listener?.Stop();
            // The cast applies to LoginExpiry before multiplying, so the arithmetic is done in
            // ulong. LoginExpiry is in hours and becomes seconds: 8 gives 8 * 60 * 60 = 28800.
            listener = new WebListener(new WebHandlerProperties(Properties.MaxFileSize,
                (ulong)Properties.LoginExpiry * 60 * 60));
            listener.InitHTTPS((ushort)Properties.ListenPort, CertificateFileName());
            Logger.Send(LogType.Information, "", "Starting Web Listener on port " + Properties.ListenPort);
            listener.Start();
        }
        catch (Exception e)
        {
            // The error is logged only. Run returns normally, and listener may already hold the
            // new, unstarted instance.
            Logger.Send(LogType.Error, ClientFactory.UserID, e.Message);
        }
    }

    public override void Stop()
    {
        Logger.Send(LogType.Information, "", "Stopping..");
        listener?.Stop();
    }

    /// <summary>
    /// A blank or whitespace CertificateFile property falls back to
    /// CertificateEngine.CertificateFile.
    /// </summary>
    private string CertificateFileName()
    {
        return string.IsNullOrWhiteSpace(Properties.CertificateFile) ? CertificateEngine.CertificateFile : Properties.CertificateFile;
    }
}
