/*
 * Creates, configures and tears down panels. For panels that implement IPropertiesPanel<T>,
 * reflection finds T and calls generic helpers that load, edit and save those properties through
 * global configuration. LoadPanel builds a panel, fills its properties and runs Setup with IsReady
 * false. UnloadPanel shuts down sub-panels and then the panel, logging any exception.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf;

public static class PanelUtils
{
    
    public static void InitializePanelProperties(IBasePanel panel)
    {
        // Panels without IPropertiesPanel<> are left untouched. Otherwise the generic method is
        // closed over the panel's runtime type and its properties type; for example, a panel
        // implementing IPropertiesPanel<P> calls InitializePanelPropertiesGeneric<ThatPanel, P>.
        var propertiesInterface = CoreUtils.GetInterfaceDefinition(panel.GetType(), typeof(IPropertiesPanel<>));
        if (propertiesInterface is not null)
        {
            var handlerType = propertiesInterface.GenericTypeArguments[0];
            typeof(PanelUtils).GetMethod(nameof(InitializePanelPropertiesGeneric),
                    BindingFlags.Static | BindingFlags.Public)?
                .MakeGenericMethod(panel.GetType(), handlerType)
                .Invoke(null, new object[] { panel });
        }
    }

    public static void InitializePanelPropertiesGeneric<TPanel, TProperties>(TPanel panel)
        where TPanel : IPropertiesPanel<TProperties> where TProperties : BaseObject, IGlobalConfigurationSettings, new()
    {
        panel.Properties = LoadPanelProperties<TPanel, TProperties>();
    }

    public static TProperties LoadPanelProperties<TPanel, TProperties>()
        where TPanel : IPropertiesPanel<TProperties> where TProperties : BaseObject, IGlobalConfigurationSettings, new()
    {
        return new GlobalConfiguration<TProperties>().Load();
    }

    public static void SavePanelProperties<TPanel, TProperties>(TProperties properties)
        where TPanel : IPropertiesPanel<TProperties> where TProperties : BaseObject, IGlobalConfigurationSettings, new()
    {
        new GlobalConfiguration<TProperties>().Save(properties);
    }

    public static void EditPanelProperties<TPanel, TProperties>()
        where TPanel : IPropertiesPanel<TProperties> where TProperties : BaseObject, IGlobalConfigurationSettings, new()
    {
        var properties = LoadPanelProperties<TPanel, TProperties>();
        bool edited;
        // Uses a grid registered for TProperties when one is found, otherwise a generic item list
        // grid. Properties are saved only when the editor reports a change.
        if (DynamicGridUtils.TryFindDynamicGrid(typeof(DynamicGrid<>), typeof(TProperties),
                out var type))
        {
            var grid = Activator.CreateInstance(type) as DynamicGrid<TProperties>;
            edited = grid!.EditItems(new[] { properties });
        }
        else
        {
            var list = new DynamicItemsListGrid<TProperties>();
            edited = list.EditItems(new[] { properties });
        }

        if (edited)
        {
            SavePanelProperties<TPanel, TProperties>(properties);
        }
    }

    public static void ConfigurePanel(IBasePanel panel)
    {
        // There is no interface check here, so the panel's type must implement IPropertiesPanel<>.
        var handler = CoreUtils.GetInterfaceDefinition(panel.GetType(), typeof(IPropertiesPanel<>)).GenericTypeArguments[0];
        var edit = typeof(PanelUtils).GetMethod(nameof(EditPanelProperties), BindingFlags.Static | BindingFlags.Public);
        if (edit == null) return;
        edit.MakeGenericMethod(panel.GetType(), handler).Invoke(null, Array.Empty<object>());
    }
    
    /// <summary>
    /// LoadPanel.
    /// </summary>
    /// <param name="createPanel">Creates the panel. If this if omitted, or it returns null, <c>new</c> is used.</param>
    public static T LoadPanel<T>(Func<T>? createPanel = null)
        where T: class, IBasePanel, new()
    {
        T? result = createPanel switch
        {
            not null => createPanel(),
            _ => null
        };

        // A null from the factory also falls back to the parameterless constructor.
        result ??= new T();
        
        // Properties are filled before Setup so Setup can read them, and IsReady stays false until
        // Setup returns.
        InitializePanelProperties(result);
        
        result.IsReady = false;
        result.Setup();
        result.IsReady = true;
        return result;
    }

    public static void UnloadPanel(IBasePanel panel, CancelEventArgs? cancel)
    {
        try
        {
            // Sub-panels are shut down before their host.
            if (panel is ISubPanelHost subPanelHost)
            {
                subPanelHost.ShutdownSubPanels(cancel);
            }

            panel.Shutdown(cancel);
            if (cancel?.Cancel is true) return;
        }
        catch (Exception exception)
        {
            // Exceptions from shutdown are logged with the current user ID and not rethrown, so
            // the caller carries on.
            Logger.Send(LogType.Error, ClientFactory.UserID,
                $"Error in UnloadPanel(): {exception.Message}\n{exception.StackTrace}");
        }
    }
}
