/*
 * Hosts a bills-of-materials grid for the master job, together with item and labour detail grids.
 * The split layout is loaded from per-user settings in Setup. Setup must run before Refresh or
 * SplitPanel_OnChanged, since both read Settings. In LEFT_DETAIL view the detail grids show every
 * row of the job. In other views they follow the bill selected in BillsOfMaterials through
 * BillsOfMaterials_OnSelectItem. bReloadColumns makes the next Setup or Refresh reload detail
 * columns after a view change.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

/// <summary>
/// Saved per user; defaults are a TOP_DETAIL split with an anchor width of 500.
/// </summary>
public class JobBillOfMaterialsPanelSettings : IUserConfigurationSettings, ISplitPanelSettings
{
    public DynamicSplitPanelView ViewType { get; set; } = DynamicSplitPanelView.TOP_DETAIL;
    public double AnchorWidth { get; set; } = 500;
}

public partial class JobBillOfMaterialsPanel : UserControl, IBasePanel, IMasterDetailControl<Job>
{
    private JobBillOfMaterialsPanelSettings Settings;

    /// <summary>
    /// True while the detail grids' column layout has changed and not yet been reloaded; cleared at
    /// the end of Setup and Refresh.
    /// </summary>
    private bool bReloadColumns = true;

    public JobBillOfMaterialsPanel()
    {
        InitializeComponent();
    }

    private void LoadSettings()
    {
        Settings = new UserConfiguration<JobBillOfMaterialsPanelSettings>().Load();
        SplitPanel.AnchorWidth = Settings.AnchorWidth;
        SplitPanel.View = Settings.ViewType;
    }

    protected void SaveSettings()
    {
        Settings.AnchorWidth = SplitPanel.AnchorWidth;
        Settings.ViewType = SplitPanel.View;
        Settings.SaveUser();
    }

    public CoreRow[] SelectedRows => BillsOfMaterials.SelectedRows;

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public string SectionName => "Job Bill of Materials";

    /// <summary>
    /// With Selection.Selected, the model is keyed on the first selected bill's ID, or on
    /// CoreUtils.FullGuid if nothing is selected. Otherwise the bills grid's own master-detail
    /// filter is used. A "Job" table is then added, filtered to the master job, or None when there
    /// is no master.
    /// </summary>
    public DataModel DataModel(Selection selection)
    {
        BaseDataModel<JobBillOfMaterials> filterdm;
        if (selection == Selection.Selected)
        {
            var id = BillsOfMaterials.SelectedRows.Any()
                ? BillsOfMaterials.SelectedRows.First().Get<JobBillOfMaterials, Guid>(x => x.ID)
                : CoreUtils.FullGuid;
            filterdm = new BaseDataModel<JobBillOfMaterials>(Filter<JobBillOfMaterials>.Where(x => x.ID).IsEqualTo(id), null, null);
        }
        else
            filterdm = new BaseDataModel<JobBillOfMaterials>(BillsOfMaterials.MasterDetailFilter, null, null);
        
        filterdm.AddTable(Master is not null ? Filter<Job>.Where(x => x.ID).IsEqualTo(Master.ID) : new Filter<Job>().None(), null, null, true, "Job");
        
        return filterdm;
    }

    public void CreateToolbarButtons(IPanelHost host)
    {
    }

    /// <summary>
    /// Reordering is enabled only in TOP_DETAIL. LEFT_DETAIL gives both detail grids the "Detail"
    /// column tag, so they use a separate column layout from the other views. The reload flag is
    /// raised so the new layout is picked up.
    /// </summary>
    private void CheckDetailGrids()
    {
        BillOfMaterialsItems.ReorderRows = Settings.ViewType == DynamicSplitPanelView.TOP_DETAIL;
        BillOfMaterialsItems.ColumnsTag = Settings.ViewType == DynamicSplitPanelView.LEFT_DETAIL ? "Detail" : "";
        BillOfMaterialsLabour.ReorderRows = Settings.ViewType == DynamicSplitPanelView.TOP_DETAIL;
        BillOfMaterialsLabour.ColumnsTag = Settings.ViewType == DynamicSplitPanelView.LEFT_DETAIL ? "Detail" : "";
        bReloadColumns = true;
    }
    
    public void Setup()
    {
        LoadSettings();
        // The bills grid loads columns only. CheckDetailGrids then sets bReloadColumns, so the two
        // detail refreshes below also reload their columns.
        BillsOfMaterials.Refresh(true, false);
        CheckDetailGrids();
        BillOfMaterialsItems.Refresh(bReloadColumns, false);
        BillOfMaterialsLabour.Refresh(bReloadColumns, false);

        bReloadColumns = false;
    }

    public void Shutdown(CancelEventArgs cancel)
    {
    }

    public void Refresh()
    {
        // In LEFT_DETAIL the detail grids drop their bill master and take the job, so their
        // filters cover every bill of the job. On the labour grid, clearing Master also
        // reconfigures it with adding turned off.
        if (Settings.ViewType == DynamicSplitPanelView.LEFT_DETAIL)
        {
            BillOfMaterialsItems.Master = null;
            BillOfMaterialsItems.Job = Master;
            BillOfMaterialsItems.Refresh(bReloadColumns, true);
            BillOfMaterialsLabour.Master = null;
            BillOfMaterialsLabour.Job = Master;
            BillOfMaterialsLabour.Refresh(bReloadColumns, true);
        }
        else
        {
            // In other views, pending column changes are applied without loading data. Only the
            // bills grid is then reloaded, and the detail grids get their rows from the selection
            // handler.
            if (bReloadColumns)
            {
                BillOfMaterialsItems.Refresh(true, false);
                BillOfMaterialsLabour.Refresh(true, false);
            }
            BillsOfMaterials.Refresh(false, true);
        }

        bReloadColumns = false;
    }
    
    public Job? Master
    {
        get => BillsOfMaterials.Master;
        set => BillsOfMaterials.Master = value;
    }

    public System.Collections.Generic.Dictionary<string, object[]> Selected()
    {
        var result = new System.Collections.Generic.Dictionary<string, object[]>();
        
        // Each call queries the server for the master job's row, or runs an empty None query when
        // there is no master.
        result.Add(CoreUtils.EntityName(typeof(Job)), new Client<Job>().Query(Master is not null ? Filter<Job>.Where(x=>x.ID).IsEqualTo(Master.ID) : new Filter<Job>().None()).Rows.ToArray());
        result.Add(CoreUtils.EntityName(typeof(JobBillOfMaterials)), BillsOfMaterials.SelectedRows);
        result.Add(CoreUtils.EntityName(typeof(JobBillOfMaterialsItem)), BillOfMaterialsItems.SelectedRows);
        result.Add(CoreUtils.EntityName(typeof(JobBillOfMaterialsActivity)), BillOfMaterialsLabour.SelectedRows);
        
        return result;
    }
    
    public void Heartbeat(TimeSpan time)
    {
    }

    public bool IsReady { get; set; }

    private void BillsOfMaterials_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // A null selection clears the detail masters. Their filters then fall back to Job, or to
        // None when Job is unset.
        BillOfMaterialsItems.Master = e.Rows?.FirstOrDefault()?.ToObject<JobBillOfMaterials>();
        BillOfMaterialsItems.Refresh(false, true);
        BillOfMaterialsLabour.Master = e.Rows?.FirstOrDefault()?.ToObject<JobBillOfMaterials>();
        BillOfMaterialsLabour.Refresh(false, true);
    }

    private void SplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
    {
        // The view comparison is taken before SaveSettings overwrites ViewType. A resize alone
        // only saves the settings.
        var reloadGrid = e.View != Settings.ViewType;
        SaveSettings();
        if (reloadGrid)
        {
            CheckDetailGrids();
            Refresh();
        }
    }
}
