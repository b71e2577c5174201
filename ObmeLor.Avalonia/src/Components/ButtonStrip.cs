/*
 * Shows a row of selectable ButtonStripItem controls and tracks which one is selected. Items can
 * be filled directly or from ItemsSource. Values from ItemsSource are copied into Items on every
 * change, and plain objects are wrapped in new items. Changes to Items keep the logical children
 * in step and hand every item the command generated from ItemSelected. When an item invokes that
 * command, it becomes selected, its Tag is published as SelectedItem, SelectionChanged is raised
 * and SelectedCommand runs with the same Tag.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Avalonia.Automation.Peers;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Components
{
    public partial class ButtonStrip : TemplatedControl
    {
        public static readonly StyledProperty<IBrush> SelectedBackgroundProperty =
            AvaloniaProperty.Register<ButtonStrip, IBrush>(nameof(SelectedBackground));

        public IBrush SelectedBackground
        {
            get => GetValue(SelectedBackgroundProperty);
            set => SetValue(SelectedBackgroundProperty, value);
        }

        public static readonly StyledProperty<IBrush> SelectedForegroundProperty =
            AvaloniaProperty.Register<ButtonStrip, IBrush>(nameof(SelectedForeground));
        
        public IBrush SelectedForeground
        {
            get => GetValue(SelectedForegroundProperty);
            set => SetValue(SelectedForegroundProperty, value);
        }

        public static readonly StyledProperty<double> ItemSpacingProperty =
            AvaloniaProperty.Register<ButtonStrip, double>(nameof(ItemSpacing));
        
        public double ItemSpacing
        {
            get => GetValue(ItemSpacingProperty);
            set => SetValue(ItemSpacingProperty, value);
        }

        /// <summary>
        /// Holds the displayed buttons and is the content collection, so items declared in markup
        /// land here; replacing the collection goes through Items_Changed.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<ButtonStripItem>> ItemsProperty =
            AvaloniaProperty.Register<ButtonStrip, ObservableCollection<ButtonStripItem>>(nameof(Items));
        
        /// <summary>
        /// Optional source of values; when set, Items is rebuilt from it and is rebuilt again
        /// whenever the source raises collection change notifications.
        /// </summary>
        public static readonly StyledProperty<IEnumerable> ItemsSourceProperty =
            AvaloniaProperty.Register<ButtonStrip, IEnumerable>(nameof(ItemsSource));
        
        /// <summary>
        /// Run after each selection with the selected item's Tag as its parameter.
        /// </summary>
        public static readonly StyledProperty<ICommand> SelectedCommandProperty =
            AvaloniaProperty.Register<ButtonStrip, ICommand>(nameof(SelectedCommand));
        
        public ICommand SelectedCommand
        {
            get => GetValue(SelectedCommandProperty);
            set => SetValue(SelectedCommandProperty, value);
        }
        
        public IEnumerable ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        [Content]
        public ObservableCollection<ButtonStripItem> Items
        {
            get => GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>
        /// Tag of the selected button; it is null when nothing is selected or when the button has
        /// no Tag.
        /// </summary>
        public static readonly StyledProperty<object> SelectedItemProperty = AvaloniaProperty.Register<ButtonStrip, object>(
            nameof(SelectedItem));
        
        public event EventHandler SelectionChanged;
        
        public ButtonStrip()
        {
            // Assigning a fresh collection here goes through Items_Changed, so the strip starts
            // subscribed to its own item list.
            Items = new ObservableCollection<ButtonStripItem>();
        }

        /// <summary>
        /// Class handlers run for every instance, so each replacement of Items or ItemsSource
        /// rewires the collection subscriptions.
        /// </summary>
        static ButtonStrip()
        {
            ItemsProperty.Changed.AddClassHandler<ButtonStrip>(Items_Changed);
            ItemsSourceProperty.Changed.AddClassHandler<ButtonStrip>(ItemsSource_Changed);
        }
        
        private static void ItemsSource_Changed(ButtonStrip strip, AvaloniaPropertyChangedEventArgs args)
        {
            // Unsubscribing from the previous source stops an old collection from still rebuilding
            // this strip.
            if (args.OldValue is INotifyCollectionChanged oldNotify)
                oldNotify.CollectionChanged -= strip.ItemsSource_CollectionChanged;
            if (strip.ItemsSource is INotifyCollectionChanged notify)
            {
                notify.CollectionChanged += strip.ItemsSource_CollectionChanged;
            }
            strip.RebuildItems();
        }

        private void ItemsSource_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildItems();
        }

        /// <summary>
        /// Replaces every entry of Items with the current ItemsSource contents. ButtonStripItem
        /// values are reused as they are. Any other value becomes a new item whose Text is its
        /// ToString (empty for null) and whose Tag is the value itself, so SelectedItem later
        /// yields the source object. Clear and each Add go through Items_CollectionChanged.
        /// </summary>
        private void RebuildItems()
        {
            Items.Clear();
            if (ItemsSource is not null)
                foreach (var item in ItemsSource)
                {
                    if (item is ButtonStripItem bitem)
                        Items.Add(bitem);
                    else
                        Items.Add(new ButtonStripItem(item?.ToString() ?? "")
                        {
                            Tag = item
                        });
                }
        }

        /// <summary>
        /// Moves the subscription from the old Items collection to the new one and rebuilds the
        /// logical children from scratch. It then selects the first item and gives each item the
        /// selection command; a null Items leaves no logical children.
        /// </summary>
        private static void Items_Changed(ButtonStrip strip, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.OldValue is ObservableCollection<ButtonStripItem> oldItems)
                oldItems.CollectionChanged -= strip.Items_CollectionChanged;

            strip.LogicalChildren.Clear();
            
            if (strip.Items != null)
            {
                strip.Items.CollectionChanged += strip.Items_CollectionChanged;
                strip.SelectedButton = strip.Items.FirstOrDefault();
                strip.LogicalChildren.AddRange(strip.Items);
                foreach (var item in strip.Items)
                {
                    item.Command = strip.ItemSelectedCommand;
                }
            }
        }
        
        /// <summary>
        /// Derived from the items' Selected flags rather than stored. The setter marks only the
        /// given button and clears all others, so a button not in Items leaves none selected;
        /// SelectedItem follows the button's Tag.
        /// </summary>
        private ButtonStripItem SelectedButton
        {
            get => Items.FirstOrDefault(x => x.Selected);
            set
            {
                foreach (var button in Items)
                {
                    button.Selected = button == value;
                }

                SelectedItem = value?.Tag;
            }
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            private set => SetValue(SelectedItemProperty, value);
        }

        public int SelectedIndex
        {
            // Example: with three items and the second selected, this returns 1; setting 5 or -1
            // clears the selection and SelectedItem becomes null.
            get => SelectedButton is null || !Items.Contains(SelectedButton) ? -1 : Items.IndexOf(SelectedButton);
            set => SelectedButton = (value > -1 && value < Items.Count) ? Items[value] : null;
        }

        private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps a selection while items exist: if the selected button was just removed, the
            // getter finds no selected item and the first remaining one is selected.
            if (SelectedButton is null)
                SelectedButton = Items.FirstOrDefault();
            
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddControlItemsToLogicalChildren(e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveControlItemsFromLogicalChildren(e.OldItems);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    LogicalChildren.Clear();
                    AddControlItemsToLogicalChildren(Items);
                    break;
            }

            // Reassigned after every change so that newly added items also carry the selection
            // command.
            foreach (var item in Items)
            {
                item.Command = ItemSelectedCommand;
            }
        }
        
        private void AddControlItemsToLogicalChildren(System.Collections.IEnumerable items)
        {
            if (items == null)
                return;

            // Allocated lazily, only once a control needs adding.
            List<ILogical> controls = null;

            foreach (var i in items)
            {
                // Skipping controls that are already children avoids adding the same child twice.
                if (i is Control c && !this.LogicalChildren.Contains(c))
                {
                    (controls ??= new List<ILogical>()).Add(c);
                }
            }

            if (controls != null)
            {
                LogicalChildren.AddRange(controls);
            }
        }

        private void RemoveControlItemsFromLogicalChildren(System.Collections.IEnumerable items)
        {
            if (items == null)
                return;

            List<ILogical> controls = null;

            foreach (var i in items)
            {
                if (i is Control c)
                {
                    (controls ??= new List<ILogical>()).Add(c);
                }
            }

            if (controls != null)
            {
                LogicalChildren.RemoveAll(controls);
            }
        }

        /// <summary>
        /// The toolkit generates ItemSelectedCommand from this method; that command is the one
        /// given to every item.
        /// </summary>
        [RelayCommand]
        private void ItemSelected(ButtonStripItem item)
        {
            SelectedButton = item;
            // Fires after SelectedButton is updated, so handlers read the new SelectedItem and
            // SelectedIndex.
            SelectionChanged?.Invoke(this, new EventArgs());
            SelectedCommand?.Execute(item.Tag);
        }

        /// <summary>
        /// Items added here keep a null Tag, so selecting one sets SelectedItem to null and passes
        /// null to SelectedCommand.
        /// </summary>
        public void AddRange(IEnumerable<String> items)
        {
            foreach (var item in items)
            {
                Items.Add(new ButtonStripItem(item));
            }
        }
    }
}
