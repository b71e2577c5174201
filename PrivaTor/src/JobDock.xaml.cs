/*
 * A dock panel listing jobs in a ProjectsGrid, filtered by job status. Setup must run first: it
 * builds the grid, fills the status combo, applies the saved status and refreshes. Until then
 * _projects is null, and status changes are ignored.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor;

/// <summary>
///     Panel containing a list of Jobs.
/// </summary>
public partial class JobDock : IDockPanel
{
    private ProjectsGrid _projects = null;

    public JobDock()
    {
        InitializeComponent();
    }

    #region IDockPanel

    public void Setup()
    {
        // The grid is created here, not in the constructor, and placed in row 1 of the layout
        // grid.
        _projects = new ProjectsGrid();
        _projects.SetValue(Grid.RowProperty, 1);
        _projects.ColumnsTag = "JobDock";
        _projects.Refresh(true, false);
        grid.Children.Add(_projects);

        // Only active statuses are fetched, with just ID and Description, sorted by description.
        var types = new Client<JobStatus>().Query(Filter<JobStatus>.Where(x => x.Active).IsEqualTo(true),
            Columns.None<JobStatus>().Add(x => x.ID, x => x.Description),
            new SortOrder<JobStatus>(x => x.Description)
        );
        // The dictionary starts with Guid.Empty mapped to "All Jobs", so choosing it sets StatusID
        // to Guid.Empty.
        JobStatus.ItemsSource = types.IntoDictionary<JobStatus, Guid>(new Dictionary<Guid, string>
            { { Guid.Empty, "All Jobs" } }, x => x.ID, x => x.Description);

        // The stored status replaces the one set at creation, so the grid is refreshed again.
        var screenSettings = new UserConfiguration<JobScreenSettings>().Load();
        _projects.StatusID = screenSettings.JobStatus;
        _projects.Refresh(true, false);
    }

    public void Refresh()
    {
        _projects.Refresh(false, true);
    }

    #endregion

    private void JobStatus_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes that fire before Setup has built the grid are dropped.
        if (_projects == null)
            return;
        _projects.StatusID = (Guid)JobStatus.SelectedValue;
        _projects.Refresh(false, true);
    }
}
