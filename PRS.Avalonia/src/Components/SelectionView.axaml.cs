/*
 * Keeps a data grid and a filter list in step with the selection view model held in the
 * DataContext. Whenever the context becomes such a model, the grid takes its columns and selection
 * mode, and the filter list shows only with more than one filter button. Filter changes and grid
 * refresh requests run the refresh command with the chosen filter, and grid selections go to the
 * select command.
 */
using System;
using DynamicData.Binding;
using ObmeLor.Avalonia.Components;
using Avalonia.Controls;

namespace PRS.Avalonia.Components;

public partial class SelectionView : UserControl
{
    private SelectionViewModel Model => DataContext as SelectionViewModel;
    
    public SelectionView()
    {
        InitializeComponent();
        DataContextChanged += SelectionView_DataContextChanged;
    }

    private void SelectionView_DataContextChanged(object sender, EventArgs e)
    {
        if (Model == null) return;
        Model.Columns.Changed += Columns_Changed;
        // Applies the current columns at once rather than waiting for the next Changed event.
        Columns_Changed(Model.Columns);
        Model.WhenPropertyChanged(x => x.SelectionPageMode)
            .Subscribe(value =>
            {
                // Any mode other than MultiSelect gives single selection.
                Grid.SelectionMode = value.Value != SelectionPageMode.MultiSelect
                    ? AvaloniaDataGridSelectionMode.Single
                    : AvaloniaDataGridSelectionMode.Multiple;
            });
        // One filter button leaves the list hidden; two or more show it.
        Model.FilterButtons.CollectionChanged += (_, _) => { Filters.IsVisible = Model.FilterButtons.Count > 1; };
    }

    private void Columns_Changed(AvaloniaDataGridColumns columns)
    {
        // Clearing and re-adding inside one update batch replaces the whole column set.
        Grid.Columns.BeginUpdate().Clear().AddRange(columns).EndUpdate();
    }

    private void Filters_OnSelectionChanged(object sender, EventArgs e)
    {
        // The cast gives null when nothing is selected, so the refresh then carries no filter.
        var selfilter = Filters.SelectedItem as string;
        SelectionViewRefreshArgs args = new(true, selfilter);
        Model.RefreshCommand.Execute(args);
    }

    private void Grid_OnRefreshRequested(object sender, AvaloniaDataGridRefreshRequestedEventArgs e)
    {
        var selfilter = Filters.SelectedItem as string;
        SelectionViewRefreshArgs args = new(true, selfilter);
        Model.RefreshCommand.Execute(args);
    }

    private void Grid_OnSelectionChanged(object sender, AvaloniaDataGridSelectionChangedEventArgs e)
    {
        Model.SelectCommand.Execute(e.Selection);
    }
}
