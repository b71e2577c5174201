/*
 * Wraps an observable list of menu items in an observable object, so bindings can follow both
 * edits to the list and its replacement.
 */
namespace ObmeLor.Avalonia.Components;

using System.Collections.ObjectModel;

using Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;

public partial class AvaloniaMenuItemCollection: ObservableObject
{
    [ObservableProperty]
    private ObservableCollection<AvaloniaMenuItem> _items = new();

    public void Add(AvaloniaMenuItem item)
    {
        Items.Add(item);
    }
}
