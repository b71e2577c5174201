/*
 * Edits a multi-select lookup as a comma-separated string of keys, using a Syncfusion ComboBoxAdv
 * bound to key and display pairs. CreateEditor builds the combo disabled, docked beside any
 * buttons. Configure sets its width and hands the control to Host.LoadLookups. LoadLookups takes a
 * table whose key column is the last dotted part of ColumnName and whose label is the "Display"
 * column, rebuilds Items and Lookups, restores the previous selection by key, and enables the
 * combo if it is editable. UpdateValue turns CSV text back into selected items, or shows a
 * "Loading..." placeholder while lookups are not loaded and the combo is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.Data.Extensions;
using Syncfusion.Windows.Tools.Controls;

namespace ObmeLor.DynamicGrid
{
    public class MultiLookupEditorControl : DynamicEditorControl<object, MultiLookupEditor>, ILookupEditorControl
    {
        static MultiLookupEditorControl()
        {

        }
        public MultiLookupEditorControl()
        {
            Lookups = new Dictionary<object, string>();
            // int.MaxValue means no fixed width, so Configure and CreateEditor stretch the combo
            // instead of left-aligning it.
            Width = int.MaxValue;
        }
        
        public int Width { get; set; }
        
        private Dictionary<object, string> Lookups { get; set; }

        private ComboBoxAdv Editor;

        /// <summary>
        /// Key and display pairs set as ItemsSource by LoadLookups; UpdateValue matches CSV parts
        /// against each Item1.
        /// </summary>
        List<Tuple<object, string>> Items;
        
        public ILookupEditor LookupEditorDefinition => this.EditorDefinition;
        
        /// <summary>
        /// Unlike the single lookup control, there is no Loaded check, so each call disables the
        /// combo and passes the control to Host again.
        /// </summary>
        public override void Configure()
        {
            Editor.HorizontalAlignment = Width.Equals(int.MaxValue) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            if (!Width.Equals(int.MaxValue))
                Editor.Width = Width;

            // Disabled so that selection changes while lookups load are ignored by
            // Combobox_SelectionChanged.
            Editor.IsEnabled = false;

            Host.LoadLookups(this);
        }

        public void LoadLookups(CoreTable values)
        {
            var keycol = ColumnName.Split('.').Last();
            var value = RetrieveValue();

            Lookups.Clear();

            // A new list on each call, so ItemsSource is given a fresh collection rather than a
            // changed one.
            Items = new List<Tuple<object, string>>();

            // The current selection is captured by key before ItemsSource is replaced, then
            // restored against the new items.
            var selected = Editor.SelectedItems?.Cast<Tuple<object, string>>().Select(x => x.Item1).ToList() ?? Enumerable.Empty<object>();

            foreach (CoreRow row in values.Rows)
            {
                var key = row[keycol];
                // Items keeps rows with a null key too, while Lookups skips them.
                Items.Add(new Tuple<object, string>(key, $"{row["Display"]}"));
                if (key is not null)
                    Lookups[key] = $"{row["Display"]}";
            }

            Editor.ItemsSource = Items;
            // Item2 holds "Display" formatted through interpolation, so a null display shows as
            // empty text.
            Editor.DisplayMemberPath = nameof(Tuple<object, string>.Item2);

            // Selection is matched by key equality, so previously selected keys missing from the
            // new rows are dropped.
            Editor.SelectedItems = Items.Where(x => selected.Contains(x.Item1)).ToObservableCollection();

            // Enabling comes after the selection is restored, so the handler's IsEnabled check
            // skips selection changes raised while items were being set.
            Editor.IsEnabled = EditorDefinition.Editable.IsEditable();

        }
        public override int DesiredHeight()
        {
            return 25;
        }


        public override void SetFocus()
        {
            Editor.Focus();
        }
        /// <summary>
        /// Always false, so the placeholder in UpdateValue selects index 1, the "Loading..." entry.
        /// </summary>
        private bool IsEnumEditor()
        {
            return false;
        }

        public List<Button> Buttons { get; private set; }

        protected override FrameworkElement CreateEditor()
        {
            var panel = new DockPanel();
            Buttons = CreateButtons(out var iseditable);

            foreach (var button in Buttons)
            {
                button.SetValue(DockPanel.DockProperty, Dock.Right);
                panel.Children.Add(button);
                // Each right-docked button widens the panel by its own width plus a 5-unit gap.
                panel.Width += button.Width + 5;
            }

            {
                Editor = new ComboBoxAdv();
                Editor.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                Editor.VerticalContentAlignment = VerticalAlignment.Center;
                Editor.HorizontalAlignment = Width.Equals(int.MaxValue) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
                Editor.IsEditable = false;
                Editor.AllowMultiSelect = true;


                Editor.SelectionChanged += Combobox_SelectionChanged;

                Editor.IsEnabled = false;

                if (iseditable)
                {
                    Editor.Background = new SolidColorBrush(Colors.Silver);
                    Editor.IsEnabled = false;
                }

                panel.Children.Add(Editor);
                return panel;
            }
        }

        private void Combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only changes made while enabled are reported through CheckChanged.
            if (!Editor.IsEnabled) return;

            CheckChanged();
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        /// <summary>
        /// The index check only tests that something is selected; the result joins every selected
        /// item, not just the one at SelectedIndex.
        /// </summary>
        protected override object RetrieveValue()
        {
            // Any selection yields the keys joined with commas, for example keys 123 and 125 give
            // "123,125". No selection gives "".
            if(Editor.SelectedIndex >= 0 && Editor.SelectedIndex < Editor.Items.Count)
            {
                return string.Join(',', Editor.SelectedItems.Cast<Tuple<object, string>>().Select(x => x.Item1));
            }
            return "";
        }

        protected override void UpdateValue(object value)
        {

            if (Editor is null) return;

            if (value is null)
            {
                Editor.SelectedItem = null;
                return;
            }

            // Before lookups are loaded, the value becomes the only Lookups key and sits behind a
            // null-keyed blank tuple at index 0.
            if (!Loaded && !Editor.IsEnabled)
            {
                // update the lookups cache with the new value, but which hasn't been loaded yet
                Lookups.Clear();
                Lookups[value] = "Loading";

                // update the display
                Editor.ItemsSource = new List<Tuple<object, string>> { new Tuple<object, string>(null, ""), new Tuple<object, string>(value, "Loading...") };
                Editor.DisplayMemberPath = nameof(Tuple<object, string>.Item2);
                // Index 1 is the tuple carrying the pending value.
                Editor.SelectedIndex = IsEnumEditor() ? 0 : 1;

                return;
            }

            // Selected items is a string, CSV like "123,124,125"
            // Convert into a set of Tuple<object,string> based on the items values
            if(value is not string text) return;

            // Keys are compared as strings, so "12" matches a key whose ToString() is "12";
            // unknown parts are dropped.
            var selected = string.IsNullOrWhiteSpace(text)
                ? Enumerable.Empty<Tuple<object, string>>()
                : text.Split(',').Select(x => Items.FirstOrDefault(y => y.Item1?.ToString() == x)).Where(x => x is not null);

            // For example, "125,999" with items keyed 123 and 125 selects only the 125 pair, since
            // 999 matches nothing and is dropped.
            Editor.SelectedItems = selected.ToObservableCollection();


        }

        public override void SetColor(Color color)
        {

        }
        public override void SetEnabled(bool enabled)
        {
            base.SetEnabled(enabled);
            Editor.IsEnabled = enabled;
        }
    }
}
