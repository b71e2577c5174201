/*
 * Sets up the application at startup. Initialize sends unobserved task exceptions to the platform
 * logger, registers the Syncfusion license and the class registries, and then loads the XAML. Once
 * the framework is ready, the app shows either a desktop window or a single main view, each backed
 * by a new MainViewModel, and records its TopLevel. It also listens for activation: when the app
 * returns from the background after an earlier connection and is not logged in, it starts a
 * reconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Logging;
using PRS.Avalonia.Modules;
using Syncfusion.Licensing;
using Path = Avalonia.Controls.Shapes.Path;

namespace PRS.Avalonia;

public partial class App : global::Avalonia.Application
{
    public static GeoFence GPS => null;
    
    public override void Initialize()
    {
        // Subscribing first means faults in tasks that nobody awaits are logged rather than lost,
        // including faults raised during the registrations below.
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        SyncfusionLicenseProvider.RegisterLicense(ObmeLor.Core.CoreUtils.SyncfusionLicense(SyncfusionVersion.Version_19));
        ObmeLor.Core.CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        // Registers this assembly's own types in addition to the library registrations above it.
        CoreUtils.RegisterClasses([typeof(App).Assembly]);
        AvaloniaXamlLoader.Load(this);
    }

    private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        HandleException(e.Exception);
    }
    
    public static void HandleException(Exception e)
    {
        PlatformTools.Logger.LogExceptionMessage(e);
    }

    /// <summary>
    /// Set only in OnFrameworkInitializationCompleted; it stays null under any lifetime other than
    /// desktop or single-view.
    /// </summary>
    public static TopLevel? TopLevel { get; private set; }
    
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            // The fixed 400 by 700 size gives the desktop window a phone-like shape.
            desktop.MainWindow = new MainWindow()
            {
                DataContext = new MainViewModel(),
                Width = 400,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            TopLevel = TopLevel.GetTopLevel(desktop.MainWindow);
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new PRS.Avalonia.Modules.MainView()
            {
                DataContext = new MainViewModel()
            };
            TopLevel = TopLevel.GetTopLevel(singleViewPlatform.MainView);
        }
        // On platforms without this feature no activation handler is attached, so returning from
        // the background never triggers a reconnect.
        if (this.TryGetFeature<IActivatableLifetime>() is {} lt)
        {
            lt.Activated += (sender, args) =>
            {
                if (args.Kind is ActivationKind.Background)
                {
                    var data = ViewModelBase.DataAccess;
                    // Skips the reconnect unless a connection was made before, no Connect is in
                    // progress and the session is not logged in. Task.Run keeps the blocking
                    // Reconnect, which can wait up to its 10-second timeout, off the thread that
                    // raised Activated.
                    if (ViewModelBase.HasConnected && !data.IsConnecting && data.Status != ConnectionStatus.Logged_In)
                        Task.Run(data.Reconnect);
                }
            };
        }
        
        base.OnFrameworkInitializationCompleted();
    }
    
    /// <summary>
    /// The matching plugins are copied with ToArray first, because removing items from
    /// DataValidators while enumerating it would invalidate the enumeration.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
