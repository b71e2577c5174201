/*
 * Hosts the scope grid _scopes for a master job beside a tab control of detail grids for the
 * selected scope. Each detail grid is created the first time its tab is shown and then reused. A
 * change of scope selection or of tab refreshes only the grid on the current tab, using the first
 * selected scope. Master is forwarded to _scopes, Setup performs the first load of the scope list,
 * and Refresh reloads the list and then the current tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public partial class JobScopePanel : UserControl, IPanel<JobScope>, IMasterDetailControl<Job>
{
    /// <summary>
    /// The values must follow the order of the tabs in _pages, since RefreshPage casts
    /// SelectedIndex straight to this enum.
    /// </summary>
    enum PageIndex
    {
        Activities = 0,
        GLCodes = 1,
        RequisitionItems = 2,
        ManufacturingPackets = 3,
        DeliveryItems = 4,
        Assignments = 5,
        Documents = 6,
        Tasks = 7,
        Forms = 8
    }

    /// <summary>
    /// These stay null until their tab is first shown; RefreshGrid creates and stores them through
    /// its ref parameter.
    /// </summary>
    private JobScopeActivityGrid? _activityGrid;
    private JobScopeCostCentreGrid? _costCentreGrid;
    private JobScopeRequisitionItemGrid? _requisitionItemsGrid;
    private JobScopeAssignmentGrid? _assignmentGrid;
    private JobScopeDocumentGrid? _documentGrid;
    private JobScopeKanbanGrid? _kanbanGrid;
    private JobScopeFormGrid? _formGrid;

    private int _currentPage = -1;

    public JobScopePanel()
    {
        InitializeComponent();
    }

    public Job? Master
    {
        get => _scopes.Master;
        set => _scopes.Master = value;
    }

    public bool IsReady { get; set; }
    public event DataModelUpdateEvent? OnUpdateDataModel;

    public void CreateToolbarButtons(IPanelHost host) { }

    public void Setup()
    {
        _scopes.Refresh(true, false);
    }

    public void Shutdown(CancelEventArgs cancel) { }

    public void Refresh()
    {
        _scopes.Refresh(false, true);
        RefreshPage();
    }


    private void RefreshPage()
    {
        // With nothing selected, scope is null and is passed on as null; the kanban grid, for one,
        // then shows no rows.
        var scope = _scopes.SelectedRows.FirstOrDefault()?.ToObject<JobScope>();
        switch ((PageIndex)_pages.SelectedIndex)
        {
            case PageIndex.Activities:
                RefreshGrid(_activities, ref _activityGrid, scope);
                break;
            case PageIndex.GLCodes:
                RefreshGrid(_costCentres, ref _costCentreGrid, scope);
                break;
            case PageIndex.RequisitionItems:
                RefreshGrid(_requisitionItems, ref _requisitionItemsGrid, scope);
                break;
            // These two tabs have no grid, so nothing is refreshed for them.
            case PageIndex.ManufacturingPackets:
                break;
            case PageIndex.DeliveryItems:
                break;
            case PageIndex.Assignments:
                RefreshGrid(_assignments, ref _assignmentGrid, scope);
                break;
            case PageIndex.Documents:
                RefreshGrid(_documents, ref _documentGrid, scope);
                break;
            case PageIndex.Tasks:
                RefreshGrid(_kanbans, ref _kanbanGrid, scope);
                break;
            case PageIndex.Forms:
                // The forms grid takes the master job in its constructor, so it needs this factory
                // instead of the parameterless overload.
                RefreshGrid(_forms, ref _formGrid, scope, () => new JobScopeFormGrid(Master));
                break;
        }

    }

    #region Panel

    public string SectionName => "Job Scopes";

    #endregion

    #region Data Model

    public DataModel DataModel(Selection selection)
    {
        // The IDs of the scope rows in the given selection become an InList filter, so the data
        // model covers exactly those scopes.
        var ids = _scopes.ExtractValues(x => x.ID, selection).ToArray();
        var dataModel = new AutoDataModel<JobScope>(Filter<JobScope>.Where(c => c.ID).InList(ids));
        return dataModel;
    }


    public Dictionary<string, object[]> Selected()
    {
        // This returns only the selected scope rows.
        return new Dictionary<string, object[]> { { typeof(JobScope).EntityName(), _scopes.SelectedRows.ToArray() } };
    }

    public void Heartbeat(TimeSpan time) { }

    #endregion

    #region Grids

    private void _scopes_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        RefreshPage();
    }

    private void RefreshGrid<T>(TabItem container, ref T grid, JobScope scope)
        where T : IDynamicGrid, IJobScopeGrid, new()
    {
        RefreshGrid(container, ref grid, scope, () => new T());
    }

    private void RefreshGrid<T>(TabItem container, ref T grid, JobScope scope, Func<T> newGrid)
        where T : IDynamicGrid, IJobScopeGrid
    {
        // Refresh gets true as its first argument only on the call that creates the grid, as Setup
        // does for the scope list; later calls pass false.
        var refresh = grid == null;
        if (grid == null)
        {
            grid = newGrid();
            container.Content = grid;
        }

        // Scope is assigned before Refresh so the reload filters on the newly selected scope.
        grid.Scope = scope;
        grid.Refresh(refresh, true);
    }
    #endregion

    #region Page Selection

    private void _pages_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshPage();
    }

    #endregion
}
