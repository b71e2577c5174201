/*
 * Declares the contracts for master-detail screens, where a control or page carries a nullable
 * Master entity. A detail control can also supply a Filter over TDetail. A page is refreshed for a
 * given master and returns the IDataModelSource it reports through, and raises OnUpdateDataModel.
 * Settings add a master ID to split panel settings.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Wpf;

public interface IMasterDetailControl<TMaster>
{
    public TMaster? Master { get; set; }
}

public interface IMasterDetailControl<TMaster, TDetail>: IMasterDetailControl<TMaster>
{
    /// <summary>
    /// Nullable, so a detail control may supply no filter.
    /// </summary>
    public Filter<TDetail>? MasterDetailFilter { get; }
}

public interface IMasterDetailPanelPage
{
    IBasePanel Panel { get; }
}

public interface IMasterDetailPage
{
    /// <summary>
    /// The tab that hosts this page. It is marked DoNotSerialize so that it is left out of saved page
    /// state.
    /// </summary>
    [DoNotSerialize]
    DynamicTabItem? Tab
    {
        get;
        set;
    }
}

public interface IMasterDetailPage<TMaster> : IMasterDetailPage
{
    public event DataModelUpdateEvent? OnUpdateDataModel;

    public Dictionary<string, object[]> Selected();

    /// <summary>
    /// Accepts a null master and still returns a data model source.
    /// </summary>
    IDataModelSource Refresh(TMaster? entity);

    public void Heartbeat(TimeSpan time);

    public void Shutdown(System.ComponentModel.CancelEventArgs cancel);

    IDataModelSource DataModelSource();

    public TMaster? Master { get; set; }

    /// <summary>
    /// Buttons are placed through the given IPanelHost, as IBasePanel does.
    /// </summary>
    void CreateToolbarButtons(IPanelHost host);
}

public interface IMasterDetailSettings : ISplitPanelSettings
{
    Guid MasterID { get; set; }
}
