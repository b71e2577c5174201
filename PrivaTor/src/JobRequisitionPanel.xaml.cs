/*
 * Shows a job's requisitions in a split panel with three grids: requisitions, a summary of every
 * requisition item for the job, and the items of the selected requisition. Setting Master passes
 * the job to all three grids and clears the selected requisition. The split view and anchor width
 * are per-user settings that Setup loads and each split change saves. The detail view makes the
 * items grid show every item for the job. No grid refreshes until IsReady is set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public class JobRequisitionPanelSettings : IUserConfigurationSettings, ISplitPanelSettings
{
    public int TabIndex { get; set; }
    
    public DynamicSplitPanelView ViewType { get; set; } = DynamicSplitPanelView.Combined;
    public double AnchorWidth { get; set; } = 500;
}

public partial class JobRequisitionPanel : UserControl, IPanel<JobMaterial>, IMasterDetailControl<Job>
{
    /// <summary>
    /// Assigned in LoadSettings, which Setup calls, so code that reads it depends on Setup having
    /// run.
    /// </summary>
    private JobRequisitionPanelSettings Settings;

    public JobRequisitionPanel()
    {
        InitializeComponent();
    }
    
    private void LoadSettings()
    {
        Settings = new UserConfiguration<JobRequisitionPanelSettings>().Load(true);
        
        SplitPanel.AnchorWidth = Settings.AnchorWidth;
        SplitPanel.View = Settings.ViewType;

        SetDetailDisplay();
    }

    private void SetDetailDisplay()
    {
        var showall = Settings.ViewType == DynamicSplitPanelView.Detail;
        // The requisitions column gets all the width and the summary column is collapsed, whatever
        // the view.
        RequisitionsColumn.Width = new GridLength(1, GridUnitType.Star);
        SummaryColumn.Width = new GridLength(0, GridUnitType.Pixel);
        Items.ShowAllForJob = showall;
    }
    
    protected void SaveSettings()
    {
        Settings.AnchorWidth = SplitPanel.AnchorWidth;
        Settings.ViewType = SplitPanel.View;
        Settings.SaveUser();
    }

    public Job Master
    {
        get => Requisitions.Master;
        set
        {
            Requisitions.Master = value;
            Summary.Filter = FilterBuilder.IsEqualTo(Filter<JobRequisitionItem>.Where(x => x.Requisition.Job.ID), value?.ID);
            Items.Job = value;
            // Clears the requisition so the items grid no longer points at one from the previous
            // job.
            Items.Master = null;
            if (IsReady)
                Items.Refresh(false, true);
        }
    }

    public bool IsReady { get; set; }


    public event DataModelUpdateEvent? OnUpdateDataModel;

    public void CreateToolbarButtons(IPanelHost host)
    {
    }

    public void Setup()
    {
        LoadSettings();
        Requisitions.Refresh(true);
        Summary.Refresh(true);
        Items.Refresh(true);
    }

    public void Shutdown(CancelEventArgs cancel)
    {
    }

    public void Refresh()
    {
        if (!IsReady) return;
        
        // In detail view the summary grid is refreshed; in other views the requisitions grid is.
        if (SplitPanel.View == DynamicSplitPanelView.Detail)
        { 
            Summary.Refresh(false, true);
        }
        else
        {
            Requisitions.Refresh(false, true);
        }
    }

    public string SectionName => "Job Requisitions";

    public DataModel DataModel(Selection selection)
    {
        var ids = Requisitions.ExtractValues(x => x.ID, selection).ToArray();
        return new AutoDataModel<JobRequisition>(FilterBuilder.InList(Filter<JobRequisition>.Where(c => c.ID),ids));
    }

    public Dictionary<string, object[]> Selected()
    {
        var dict = new Dictionary<string, object[]>();
        dict.Add(CoreUtils.EntityName(typeof(JobRequisition)), Requisitions.SelectedRows);
        return dict;
    }

    public void Heartbeat(TimeSpan time)
    {
    }

    private void Requisitions_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // Only the first selected row becomes the items grid's master, or null when nothing is
        // selected.
        Items.Master = e.Rows?.FirstOrDefault()?.ToObject<JobRequisition>();
        Items.Refresh(false, true);
    }

    private void SplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
    {
        // The old view is compared before SaveSettings overwrites Settings.ViewType with the new
        // one.
        bool needsrefresh = e.View != Settings.ViewType;
        SaveSettings();
        if (needsrefresh)
        {
            SetDetailDisplay();
            Refresh();
            if (IsReady)
                Items.Refresh(false, true);
        }
    }
}
