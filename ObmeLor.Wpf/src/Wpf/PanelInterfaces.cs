/*
 * Declares the panel contracts. ICorePanel gives the Setup, Refresh and Shutdown lifecycle, and
 * Shutdown receives a CancelEventArgs the panel can mark as cancelled. IBasePanel adds a readiness
 * flag, toolbar buttons placed through an IPanelHost, the current selection as arrays keyed by
 * string, and a heartbeat that receives a TimeSpan. IPanelHost accepts actions, reports and setup
 * entries, while IPanelActionEntry holds a caption, an optional image and data, and runs one
 * action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Wpf;

public interface ICorePanel
{
    void Setup();

    void Shutdown(CancelEventArgs cancel);

    void Refresh();
}

/// <summary>
/// Also extends IDataModelSource, so every base panel acts as a data model source.
/// </summary>
public interface IBasePanel : ICorePanel, IDataModelSource
{
    bool IsReady { get; set; }

    void CreateToolbarButtons(IPanelHost host);

    Dictionary<string, object[]> Selected();

    void Heartbeat(TimeSpan time);
}

public interface IPanelHost
{
    void CreatePanelAction(PanelAction action);

    void CreateReport(PanelAction action);

    void CreateSetupAction(PanelAction action);

    void CreateSetupSeparator();
}

public interface IPanelActionEntry
{
    object? Data { get; set; }

    string Caption { get; set; }

    ImageSource? Image { get; set; }

    void Execute();
}

/// <summary>
/// TProperties must derive from BaseObject, implement IGlobalConfigurationSettings and have a
/// parameterless constructor, so a panel can create a default instance with new().
/// </summary>
public interface IPropertiesPanel<TProperties> where TProperties : BaseObject, IGlobalConfigurationSettings, new()
{
    TProperties Properties { get; set; }
}

/// <summary>
/// A panel whose settings only users allowed <typeparamref name="TSecurity"/> may configure.
/// </summary>
public interface IPropertiesPanel<TProperties, TSecurity> : IPropertiesPanel<TProperties>
    where TProperties : BaseObject, IGlobalConfigurationSettings, new()
    where TSecurity : ISecurityDescriptor, new()
{
}

/// <summary>
/// ClosedEvent is nested in the interface, so outside code names it ISubPanel.ClosedEvent.
/// </summary>
public interface ISubPanel
{
    public delegate void ClosedEvent(ISubPanel panel);

    event ClosedEvent? SubPanelClosed;

    void Shutdown(CancelEventArgs cancel);
}
