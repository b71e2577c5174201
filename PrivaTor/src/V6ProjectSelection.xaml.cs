/*
 * Shows a dialog listing the client's projects, narrowed by an optional predicate, and passes the
 * chosen project to an optional callback. Selecting rows enables OK; OK loads the first selected
 * row, invokes the callback, then closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PrivaTor.Integrations.V6;

namespace PrivaTor;

/// <summary>
/// Interaction logic for V6ProjectSelection.xaml
/// </summary>
public partial class V6ProjectSelection : Window
{
    private readonly IV6Client _client;
    private readonly Func<V6Project, bool>? _filter;
    private readonly Action<V6Project>? _selected;
    public V6ProjectSelection(IV6Client client, Func<V6Project, bool>? filter, Action<V6Project>? selected)
    {
        _client = client;
        _filter = filter;
        _selected = selected;
     
        InitializeComponent();
        
        if (_client.IsConnected)
        {
            // A null filter keeps every project: the null-conditional call yields null, which
            // falls back to true.
            Projects.Items = _client.GetProjects()
                .Where(x => filter?.Invoke(x) ?? true)
                .ToList();
        }
        else
        {
            MessageWindow.ShowMessage("Not Connected to V6!", "Error");
            Projects.Items = new List<V6Project>();
        }

        Projects.Refresh(true, true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Projects_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        Ok.IsEnabled = Projects.SelectedRows.Any();

    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // First throws on an empty selection, so this relies on the selection handler enabling OK
        // only while a row is selected.
        var project = Projects.LoadItem(Projects.SelectedRows.First());
        _selected?.Invoke(project);
        DialogResult = true;
    }
}
