/*
 * A WPF dialog for choosing a V6 project, one of its variations and some of its elevations, all
 * loaded through IV6Client. The caller either passes a fixed project, in which case the project
 * list is hidden, or passes null, so the user picks a project first. Choosing a project fills the
 * variations grid, and choosing a variation fills the elevations grid. OK then hands the project,
 * the variation and the selected elevations to the callback. The fields _project, _variation and
 * _selectedVariation carry that choice between the handlers, so the steps must happen in this
 * order.
 */
using System;
using System.Linq;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PrivaTor.Integrations.V6.Grids;

namespace PrivaTor.Integrations.V6;

public partial class V6ElevationSelection : Window
{
    private readonly IV6Client _client;
    private          V6Project _project;
    private string          _variation;
    private V6Variation     _selectedVariation;

    private readonly Func<V6Project, V6Variation, V6Elevation[], bool> _callback;

    public V6ElevationSelection(IV6Client client, V6Project project, bool multiselect, Func<V6Project, V6Variation, V6Elevation[], bool> callback)
    {
        _client = client;
        _callback = callback;
        _project = project;
        
        InitializeComponent();
        Projects.Refresh(true, false);
        Variations.Refresh(true, false);
        Elevations.Options.MultiSelect = multiselect;
        Elevations.Refresh(true, false);
    }

    private void V6ElevationSelection_OnLoaded(object sender, RoutedEventArgs e)
    {
        // When the client is not connected nothing is loaded, and all three grids stay empty.
        if (_client.IsConnected)
        {
            if (_project != null)
            {
                // A zero height hides the project list and its splitter, because the project is
                // already fixed.
                ProjectsRow.Height = new GridLength(0);
                SplitterRow.Height = new GridLength(0);
                var variations = _client.GetVariations(_project);
                // The leading "Main project" row has an empty ID and carries the project's own ID
                // as QuoteID. Choosing it therefore leaves _project.ID unchanged and
                // _selectedVariation null.
                variations.Insert( 0, new V6Variation{ID = "", Description = "Main project", QuoteID = _project.ID} );
                Variations.Items = variations;
                Variations.Refresh(false, true);
            }
            else
            {
                ProjectsRow.Height = new GridLength(2, GridUnitType.Star);
                SplitterRow.Height = new GridLength(1, GridUnitType.Auto);
                Projects.Items     = _client.GetProjects().ToList();
                Projects.Refresh(false, true);
            }
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // With no project chosen there is nothing to give the callback, so OK does nothing and the
        // dialog stays open.
        if (_project == null)
            return;

        var indexes        = Elevations.SelectedRows.Select(x => x.Index).ToArray();
        var callbackresult = _callback(_project, _selectedVariation, indexes.Select(x => Elevations.Items[x]).ToArray() );
        // Assigning any value to DialogResult closes a modal WPF window. A false result from the
        // callback still closes the dialog, reporting false.
        DialogResult = callbackresult;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }

    private void Elevations_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        OK.IsEnabled = Elevations.SelectedRows.Any();
    }

    private void Projects_OnOnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
    {
        var row = e.Rows?.FirstOrDefault();
        if (row == null)
            return;
        
        // A copy, so a variation's quote ID set below stays off the listed project.
        _project = Projects.Items[row.Index].Clone();
        
        var variations = _client.GetVariations( _project );
        // This is the same leading main-project row that the Loaded handler adds.
        variations.Insert( 0, new V6Variation{ID = "", Description = "Main project", QuoteID = _project.ID} );
        Variations.Items = variations;
        Variations.Refresh(false, true);
    }

    private void Variations_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        if (_project == null)
            return;
        
        var row = e.Rows?.FirstOrDefault();
        if (row == null)
            return;

        var variation = Variations.Items[row.Index];

        _variation = variation.ID;
        // An empty or blank ID selects the main project. For example, choosing the "Main project"
        // row gives _variation "" and _selectedVariation null.
        _selectedVariation = string.IsNullOrWhiteSpace(variation.ID) ? null : variation;
        // A variation whose QuoteID is 0 keeps the current project ID. Otherwise the elevations
        // are read from the variation's own quote.
        if (variation.QuoteID != 0)
            _project.ID = variation.QuoteID;
        
        Elevations.Items = _client.GetElevations(_project, _variation);
        Elevations.Refresh(false, true);
    }
}
