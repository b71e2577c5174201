/*
 * A dialog for picking one variation of a V6 project. On load it fetches variations from a
 * connected client and keeps those that pass the optional filter. The chosen variation goes to the
 * callback, and the callback's return value becomes the dialog result.
 */
using System;
using System.Linq;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Integrations.V6;

public partial class V6VariationSelection
{
    private IV6Client _client;
    private V6Project _project;
    private Func<V6Variation, bool> _callback;
    private Func<V6Variation, bool> _filter;

    public V6VariationSelection(IV6Client client, V6Project project, Func<V6Variation, bool> filter, Func<V6Variation, bool> callback)
    {
        _client = client;
        _callback = callback;
        _project = project;
        _filter = filter;
        InitializeComponent();
        
        // Refreshes before any variations exist; the data arrives in the Loaded handler.
        Variations.Refresh(true, false);
    }

    private void V6GroupSelection_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Nothing is fetched when the client is missing or not connected, so the grid stays empty.
        var variations = _client?.IsConnected ?? false ? _client.GetVariations(_project) : null;
        if (variations == null) return;
        
        Variations.Items = [..variations.Where(x => _filter == null || _filter!(x))];

        // A single match goes to the callback at once, without waiting for the user.
        if (Variations.Items.Count == 1)
        {
            DialogResult = _callback(Variations.Items.First());
        }
        
        Variations.Refresh(false, true);
    }

    private void Variations_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // OK stays disabled until at least one row is selected.
        OK.IsEnabled = Variations.SelectedRows.Any();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var variation = Variations.SelectedRows?.FirstOrDefault()?.ToObject<V6Variation>();
        if (variation is null) return;
        var res = _callback(variation);
        DialogResult = res;
    }
    
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
