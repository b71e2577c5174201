/*
 * A user control that passes its Css value down to menu items that have none of their own. When
 * Items or Css changes, it subscribes to the inner list held by Items and fills in Css on each
 * blank item. Items added to that list later get the same value through the CollectionChanged
 * handler. Only one list is subscribed at a time, held in _tracked.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace ObmeLor.Avalonia.Components;

public partial class AvaloniaMenuPanel : UserControl
{
    public static readonly StyledProperty<AvaloniaMenuItemCollection?> ItemsProperty =
        AvaloniaProperty.Register<AvaloniaMenuPanel, AvaloniaMenuItemCollection?>(nameof(Items));
    public static readonly StyledProperty<string?> CssProperty =
        AvaloniaProperty.Register<AvaloniaMenuPanel, string?>(nameof(Css));
    /// <summary>
    /// The list currently subscribed to, kept so its handler can be removed when Items points at a
    /// different list.
    /// </summary>
    private ObservableCollection<AvaloniaMenuItem>? _tracked;

    public AvaloniaMenuPanel()
    {
        InitializeComponent();
    }
    
    public AvaloniaMenuItemCollection? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }
    public string? Css
    {
        get => GetValue(CssProperty);
        set => SetValue(CssProperty, value);
    }


    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ItemsProperty || change.Property == CssProperty)
        {
            HookAndApply();
        }
    }
    
    private void HookAndApply()
    {
        var collection = Items?.Items;

        // detach old
        if (!ReferenceEquals(_tracked, collection))
        {
            if (_tracked != null)
                _tracked.CollectionChanged -= OnItemsCollectionChanged;

            _tracked = collection;

            if (_tracked != null)
                _tracked.CollectionChanged += OnItemsCollectionChanged;
        }

        // apply Css to any currently-null Css items
        ApplyCss(collection);
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // only new items
        var itemsToApply = e.NewItems?.Cast<AvaloniaMenuItem>() ?? _tracked;
        ApplyCss(itemsToApply);
    }

    private void ApplyCss(IEnumerable<AvaloniaMenuItem>? items)
    {
        if (items == null) return;
        if (string.IsNullOrWhiteSpace(Css)) return;

        foreach (var item in items)
        {
            // Non-blank item values are kept, so after Css changes from "a" to "b", items already
            // set to "a" stay "a".
            if (string.IsNullOrWhiteSpace(item.Css))
                item.Css = Css;
        }
    }
}
