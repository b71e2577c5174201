/*
 * Locates platform services: each static property resolves its service once through an Autofac
 * container built from the Register calls, then caches it. When nothing is registered for an
 * interface, the default type is created with its parameterless constructor instead. Every
 * resolved instance is given the main logger.
 */
using System;
using Autofac;
using Autofac.Builder;
using ObmeLor.Avalonia.Platform.Barcodes;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public static class PlatformTools
{
    /// <summary>
    /// Null until the first Resolve, then built from _builder.
    /// </summary>
    private static IContainer? _container;
    /// <summary>
    /// Collects the Register calls and also serves as the lock object in Resolve.
    /// </summary>
    private static ContainerBuilder _builder = new();

    /// <summary>
    /// Per-service caches, each filled on first access by its property.
    /// </summary>
    private static IDeviceId? _deviceId;
    private static IAppVersion? _appVersion;
    private static IImageTools? _imageTools;
    private static IPdfRenderer? _pdfRenderer;
    private static ICameraViewControl? _cameraViewControl;
    private static IBluetooth? _bluetooth;
    private static IGeolocation? _geolocation;
    private static IPermissions? _permissions;
    private static ILogger? _logger;

    public static IDeviceId DeviceId
    {
        get
        {
            // Resolved on first access and reused after that.
            _deviceId ??= Resolve<IDeviceId, DefaultDeviceId>();
            return _deviceId;
        }
    }

    public static IAppVersion AppVersion
    {
        get
        {
            _appVersion ??= Resolve<IAppVersion, DefaultAppVersion>();
            return _appVersion;
        }
    }

    public static IImageTools ImageTools
    {
        get
        {
            _imageTools ??= Resolve<IImageTools, DefaultImageTools>();
            return _imageTools;
        }
    }

    public static IPdfRenderer PdfRenderer
    {
        get
        {
            _pdfRenderer ??= Resolve<IPdfRenderer, DefaultPdfRenderer>();
            return _pdfRenderer;
        }
    }

    public static ICameraViewControl CameraViewControl
    {
        get
        {
            _cameraViewControl ??= Resolve<ICameraViewControl, DefaultCameraViewControl>();
            return _cameraViewControl;
        }
    }

    public static IBluetooth Bluetooth
    {
        get
        {
            _bluetooth ??= Resolve<IBluetooth, DefaultBluetooth>();
            return _bluetooth;
        }
    }


    public static IGeolocation Geolocation
    {
        get
        {
            _geolocation ??= Resolve<IGeolocation, DefaultGeolocation>();
            return _geolocation;
        }
    }

    public static IPermissions Permissions
    {
        get
        {
            _permissions ??= Resolve<IPermissions, DefaultPermissions>();
            return _permissions;
        }
    }

    public static ILogger Logger
    {
        get
        {
            _logger ??= Resolve<ILogger, DefaultLogger>();
            return _logger;
        }
    }

    private static TInterface Resolve<TInterface, TDefault>()
        where TInterface : ILoggable
        where TDefault : TInterface, new()
    {
        // The container is built once, on the first resolve. Registrations made after that are not
        // in it.
        // Locked: the first resolves can come at once from the UI thread and a socket callback.
        lock (_builder)
            _container ??= _builder.Build();
        // A registered implementation wins; otherwise the default type is created directly,
        // without the container.
        var result = _container.IsRegistered<TInterface>() ? _container.Resolve<TInterface>() : new TDefault();
        // Replaces any logger the implementation set itself, so every service logs through the
        // main logger.
        result.Logger = ObmeLor.Core.Logger.Main;
        return result;
    }


    /// <summary>
    /// Maps the implementation to the interface; when the same interface is registered twice,
    /// Autofac resolves the later registration.
    /// </summary>
    public static void Register<TInterface, TImplementation>() where TImplementation : TInterface
        => _builder.RegisterType<TImplementation>().As<TInterface>();

    /// <summary>
    /// Identifiers kept as mutable static fields rather than constants.
    /// </summary>
    public static Guid DigitalKeyServiceId = Guid.Parse("ce6c0b18-0000-1000-8000-00805F9B34FB");
    public static Guid DigitalKeyConfigId = Guid.Parse("447c1982-77ef-49be-a39a-2920f33c31e5");
    public static Guid DigitalKeyControlId = Guid.Parse("5b804487-b73f-406a-8240-649c23ad1590");

    /// <summary>
    /// Mutable default scan timeout, in seconds.
    /// </summary>
    public static double ScanTimeoutInSeconds = 15;
}
