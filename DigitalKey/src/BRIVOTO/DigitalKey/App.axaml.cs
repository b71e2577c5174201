/*
 * Starts the Avalonia application by loading its XAML, then builds the root UI once the framework
 * has initialised. On desktop it first removes Avalonia's data-annotation validators from the
 * global binding plugins, then opens a centred 400 by 800 main window. On single-view platforms it
 * sets a main view instead. Either way, the root gets a new MainViewModel as its data context.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using PRS.DigitalKey;
using PRS.DigitalKey.Modules;

namespace BRIVOTO.DigitalKey;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Avoid duplicate validations from both Avalonia and CommunityToolkit. 
            // More info: https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
            DisableAvaloniaDataAnnotationValidation();
            desktop.MainWindow = new MainWindow()
            {
                DataContext = new MainViewModel(),
                Width = 400,
                Height = 800,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView()
            {
                DataContext = new MainViewModel()
            }; 
        }
        
        // The base call runs only after the root window or view has been assigned.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Matches are first copied to an array so that DataValidators is not changed while it is being
    /// enumerated. The removal is global and affects every binding created afterwards.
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
