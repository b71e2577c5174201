/*
 * Shows a stack of AccordionItem controls in which one item at a time is selected and takes the
 * Star-sized row of the template grid, while the other items get Auto rows. Assigning Items, or
 * adding and removing its members, keeps the logical children, the PART_Grid rows and each item's
 * Command in step. Choosing an item runs the generated ItemSelectedCommand, whose handler sets
 * SelectedButton. That setter flips the Selected flags, resizes the rows, publishes SelectedItem
 * and raises SelectedIndex changes. Grid is null until OnApplyTemplate, so row work is skipped
 * before then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Metadata;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components;

[TemplatePart(Name = "PART_Grid")]
public partial class Accordion: TemplatedControl
{
    /// <summary>
    /// Replacing the whole collection runs Items_Changed through the class handler registered in
    /// the static constructor.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<AccordionItem>> ItemsProperty =
        AvaloniaProperty.Register<Accordion, ObservableCollection<AccordionItem>>(nameof(Items));
    
    [Content]
    public ObservableCollection<AccordionItem> Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<Accordion, object?>(nameof(SelectedItem));

    private Grid? Grid;

    /// <summary>
    /// Selection lives in the items' own Selected flags; the getter returns the first flagged item,
    /// or null.
    /// </summary>
    private AccordionItem? SelectedButton
    {
        get => Items.FirstOrDefault(x => x.Selected);
        set
        {
            var oldIndex = SelectedIndex;
            var index = 0;
            foreach (var button in Items)
            {
                // Passing null clears every flag, for example when SelectedIndex is set out of
                // range.
                button.Selected = button == value;
                // even though the styles for accordion items are custom the default one doesn't
                // override the heights for the selected one still.
                if(Grid != null && index < Grid.RowDefinitions.Count)
                    Grid.RowDefinitions[index].Height = button == value ? GridLength.Star : GridLength.Auto;
                index++;
            }
            // SelectedItem exposes the chosen item's Tag rather than the item itself, and it is
            // null when nothing is selected.
            SelectedItem = value?.Tag;
            // Example: with three items, moving from the first item to the third raises
            // SelectedIndex from 0 to 2, while choosing the same item again raises nothing.
            RaiseSelectedIndexChanged(oldIndex);
        }
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        private set => SetValue(SelectedItemProperty, value);
    }

    private void RaiseSelectedIndexChanged(int oldIndex)
    {
        var newIndex = SelectedIndex;
        if (oldIndex != newIndex)
            RaisePropertyChanged(SelectedIndexProperty, oldIndex, newIndex);
    }

    public static readonly DirectProperty<Accordion, int> SelectedIndexProperty =
        AvaloniaProperty.RegisterDirect<Accordion, int>(nameof(SelectedIndex), x => x.SelectedIndex,
            (x, v) => x.SelectedIndex = v);

    public int SelectedIndex
    {
        get => SelectedButton != null && Items.Contains(SelectedButton) ? Items.IndexOf(SelectedButton) : -1;
        // Any index outside 0..Count-1, such as -1 or Count, clears the selection instead of
        // throwing.
        set => SelectedButton = value > -1 && value < Items.Count ? Items[value] : null;
    }

    public event EventHandler? SelectionChanged;

    static Accordion()
    {
        ItemsProperty.Changed.AddClassHandler<Accordion>(Items_Changed);
    }
    
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        Grid = e.NameScope.Get<Grid>("PART_Grid");
        if (Grid != null)
        {
            foreach (var control in Items)
            {
                Grid.SetRow(control, Grid.RowDefinitions.Count);
                Grid.RowDefinitions.Add(new RowDefinition(control.Selected ? GridLength.Star : GridLength.Auto));
                Grid.Children.Add(control);
            }
        }
    }
    
    private static void Items_Changed(Accordion strip, AvaloniaPropertyChangedEventArgs args)
    {
        // Logical children are rebuilt from the new collection, and the old collection's handler
        // is detached so its later changes no longer reach this control.
        strip.LogicalChildren.Clear();
        if (args.OldValue is ObservableCollection<AccordionItem> oldItems)
            oldItems.CollectionChanged -= strip.Items_CollectionChanged;
        // Clears the children and the RowDefinitions, so new items are given rows from 0.
        strip.Grid?.Children.Clear();
        strip.Grid?.RowDefinitions.Clear();

        if (strip.Items != null)
        {
            strip.Items.CollectionChanged += strip.Items_CollectionChanged;
            // The first item is selected while the rows are still empty, so the setter skips its
            // row sizing; the loop below then gives that item a Star row and the rest Auto rows.
            strip.SelectedButton = strip.Items.FirstOrDefault();
            strip.LogicalChildren.AddRange(strip.Items);
            foreach (var button in strip.Items)
            {
                button.Command = strip.ItemSelectedCommand;
                if (strip.Grid != null)
                {
                    Grid.SetRow(button, strip.Grid.RowDefinitions.Count);
                    strip.Grid.RowDefinitions.Add(new RowDefinition(button.Selected ? GridLength.Star : GridLength.Auto));
                    strip.Grid.Children.Add(button);
                }
            }
        }
    }

    public Accordion()
    {
        Items = new ObservableCollection<AccordionItem>();
        // Items_Changed attaches the handler to this collection and to any assigned later.
    }

    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // If nothing is selected, for example when the first item is added to an empty collection,
        // the first item becomes selected.
        SelectedButton ??= Items.FirstOrDefault();
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                AddControlItemsToLogicalChildren(e.NewItems);
                break;

            case NotifyCollectionChangedAction.Remove:
                RemoveControlItemsFromLogicalChildren(e.OldItems);
                break;
        }
        foreach (var item in Items) 
            item.Command = ItemSelectedCommand;
    }
    
    private void AddControlItemsToLogicalChildren(IEnumerable? items)
    {
        if (items == null)
            return;

        List<Control>? toAttach = null;

        // Only controls not already among the logical children are attached, so adding one again
        // does not create a second row.
        foreach (var x in items)
            if (x is Control c && !LogicalChildren.Contains(c))
            {
                toAttach ??= new List<Control>();
                toAttach.Add(c);
            }

        if (toAttach != null)
        {
            LogicalChildren.AddRange(toAttach);
            if (Grid != null)
            {
                foreach (var control in toAttach)
                {
                    Grid.SetRow(control, Grid.RowDefinitions.Count);
                    Grid.RowDefinitions.Add(new RowDefinition(control is AccordionItem {Selected: true}? GridLength.Star : GridLength.Auto));
                    Grid.Children.Add(control);
                }
            }
        }
    }

    private void RemoveControlItemsFromLogicalChildren(IEnumerable? items)
    {
        if (items == null)
            return;

        List<Control>? toDetach = null;

        foreach (var o in items)
            if (o is Control c)
            {
                toDetach ??= new List<Control>();
                toDetach.Add(c);
            }

        if (toDetach != null)
        {
            foreach (var c in toDetach)
            {
                // The row removed is the one at the control's position among the logical children,
                // which must still contain it, so this runs before RemoveAll below.
                var index = LogicalChildren.IndexOf(c);
                if (index != -1)
                {
                    Grid?.RowDefinitions.RemoveAt( index);
                    Grid?.Children.Remove(c);
                }
            }
            LogicalChildren.RemoveAll(toDetach);

            if (Grid != null)
            {
                // The remaining controls are renumbered in logical order; for example, removing B
                // from A, B, C keeps A in row 0 and moves C from row 2 to row 1.
                var rowIndex = 0;
                foreach (var logicalChild in LogicalChildren)
                {
                    if (logicalChild is Control c)
                    {
                        Grid.SetRow(c, rowIndex);
                        rowIndex++;
                    }
                }
            }
        }
    }

    [RelayCommand]
    private void ItemSelected(AccordionItem item)
    {
        var children = this.GetLogicalChildren().ToArray();
        SelectedButton = item;
        // SelectionChanged fires on every call, even when the same item is chosen again, unlike
        // the SelectedIndex change notification.
        SelectionChanged?.Invoke(this, new EventArgs());
    }
}
