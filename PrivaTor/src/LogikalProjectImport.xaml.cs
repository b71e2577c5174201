/*
 * A dialog that lists Logikal project centres and, when one is chosen, shows that centre's
 * projects through an optional filter. Choosing a project enables OK. OK passes that project to
 * the optional selected callback and closes the window with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;
using PrivaTor.Integrations.Logikal;

namespace PrivaTor;

public partial class LogikalProjectImport : Window
{

    /// <summary>
    /// A null filter lets every project of the chosen centre through.
    /// </summary>
    private Func<LogikalProject, bool>? _filter;
    private Action<LogikalProject>? _selected;
    public LogikalProjectImport(Func<LogikalProject, bool>? filter, Action<LogikalProject>? selected)
    {
        InitializeComponent();
        _filter = filter;
        _selected = selected;
        ProjectCentres.Refresh(true);
        Projects.Refresh(true);
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected row, OK does nothing and the window stays open.
        var project = Projects.SelectedRows.FirstOrDefault()?.ToObject<LogikalProject>();
        if (project == null)
            return;
        _selected?.Invoke(project);
        DialogResult = true;
    }
    
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
    
    private void UpdateStatus(LogikalResponse response)
    {
        Status.Content = response.ToString();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ProjectCentres.Get();
    }
    
    private void ProjectCentres_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        var id = e.Rows?.FirstOrDefault()?.Get<LogikalProjectCentre, Guid>(x => x.ID) ?? Guid.Empty;
        var centre = ProjectCentres.Items.FirstOrDefault(x => x.ID == id);
        // An unmatched centre ID, or no selection, leaves an empty list, so the status shows 0
        // projects.
        Projects.Items = (centre?.Projects.Where(x => _filter is null || _filter(x)).ToList() ?? null) ?? new List<LogikalProject>();
        Projects.Refresh();
        Status.Content = $"{Projects.Items.Count} Projects Found";
    }


    private void Projects_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        var id = e.Rows?.FirstOrDefault()?.Get<LogikalProject, Guid>(x => x.ID) ?? Guid.Empty;
        OK.IsEnabled = id != Guid.Empty;
    }
}
