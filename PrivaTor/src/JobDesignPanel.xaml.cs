/*
 * Panel for job designs that forwards master, setup, refresh and data model calls to the
 * UnapprovedDesigns control, whose Job serves as the panel's master. The toolbar gets the staging
 * settings buttons, loaded from global configuration. Selected always returns an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor;

public partial class JobDesignPanel : UserControl, IPanel<Setout>, IMasterDetailControl<Job>
{
    public JobDesignPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// There is no separate field; reads and writes go straight to UnapprovedDesigns.Job.
    /// </summary>
    public Job Master { get => UnapprovedDesigns.Job; set => UnapprovedDesigns.Job = value; }
    public bool IsReady { get; set; }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public void CreateToolbarButtons(IPanelHost host)
    {
        // The settings are passed as a loader function, so they are read through
        // GlobalConfiguration each time the delegate is invoked.
        StagingPanel.SetoutsConfigurationSettings(host, () => new GlobalConfiguration<StagingPanellSettings>().Load());
    }

    public string SectionName => "Job Designs";

    public DataModel DataModel(Selection selection) 
        => UnapprovedDesigns.DataModel(selection);
    public void Refresh() 
        => UnapprovedDesigns.Refresh();
    public Dictionary<string, object[]> Selected()
        => new();
    public void Setup() 
        => UnapprovedDesigns.Setup();
    public void Shutdown(CancelEventArgs cancel)
    {
    }

    public void Heartbeat(TimeSpan time)
    {
    }
}
