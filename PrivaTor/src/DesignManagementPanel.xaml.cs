/*
 * A WPF panel for Setout records that forwards data-model, refresh and setup calls to its Designs
 * element and hooks the host toolbar up through StagingPanel. Shutdown and Heartbeat do nothing.
 */
using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor;

/// <summary>
/// Interaction logic for DesignManagementPanel.xaml
/// </summary>
public partial class DesignManagementPanel : UserControl, IPanel<Setout>
{
    public DesignManagementPanel()
    {
        InitializeComponent();
    }

    public bool IsReady { get; set; }
    public event DataModelUpdateEvent? OnUpdateDataModel;

    public void CreateToolbarButtons(IPanelHost host)
    {
        // The settings are passed as a lambda, so StagingPanel loads StagingPanellSettings only
        // when it calls it.
        StagingPanel.SetoutsConfigurationSettings(host, () => new GlobalConfiguration<StagingPanellSettings>("").Load(true));
    }

    public string SectionName => "Job Designs";
    public DataModel DataModel(Selection selection)
    {
        return Designs.DataModel(selection);
    }

    public void Refresh()
    {
        Designs.Refresh();
    }

    public Dictionary<string, object[]> Selected()
    {
        // Always returns a new empty dictionary, so the panel reports no selection to its host.
        return new Dictionary<string, object[]>();
    }

    public void Setup()
    {
        Designs.Setup();
    }

    public void Shutdown(CancelEventArgs cancel)
    {

    }

    public void Heartbeat(TimeSpan time)
    {

    }
}
