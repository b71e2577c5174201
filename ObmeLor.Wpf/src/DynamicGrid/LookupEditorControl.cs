using System;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    public class LookupEditorControl : DynamicEditorControl<object, ILookupEditor>, ILookupEditorControl
    {

        static LookupEditorControl()
        {
        }

        public ILookupEditor LookupEditorDefinition => this.EditorDefinition;

        public LookupEditorControl()
        {
            OtherColumns = new HashSet<string>();
            Lookups = new Dictionary<object, string>();
            // int.MaxValue stands for "no fixed width": the combo then stretches instead of being
            // left-aligned at a set width.
            Width = int.MaxValue;
        }
        
        public int Width { get; set; }

        private Dictionary<object, string> Lookups { get; set; }

        private HashSet<string> OtherColumns { get; }
        
        private ComboBox Editor;

        private CoreTable LookupTable;
        private bool _loading;

        public override void Configure()
        {
            // Once lookups are loaded, Configure does nothing further, so width and lookup loading
            // happen only once.
            if (Loaded) return;

            if (EditorDefinition.LookupWidth != int.MaxValue)
            {
                Width = EditorDefinition.LookupWidth;
            }

            Editor.HorizontalAlignment = Width.Equals(int.MaxValue) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            if (!Width.Equals(int.MaxValue))
                Editor.Width = Width;

            // Kept disabled until LoadLookups finishes, so selection changes during setup are
            // ignored by Combobox_SelectionChanged.
            Editor.IsEnabled = false;
            Host.LoadLookups(this);
        }

        public void LoadLookups(CoreTable values)
        {
            // Set while the items are being rebuilt so the SelectionChanged events this triggers
            // skip OtherValues and CheckChanged.
            _loading = true;

            // A dotted column name such as "Job.ID" yields the key column "ID" in the lookup
            // table.
            var keycol = ColumnName.Split('.').Last();

            // OtherColumns is used when the value is changed, to update OtherValues

            foreach (var column in values.Columns)
            {
                // Every column except the key and "Display" is copied into OtherValues whenever
                // the selection changes.
                if (!string.Equals(column.ColumnName, keycol) && !string.Equals(column.ColumnName, "Display"))
                    OtherColumns.Add(column.ColumnName);
            }

            // Read before the items are cleared, since RetrieveValue maps the current index
            // through the old Lookups.
            var value = RetrieveValue();

            LookupTable = values;

            Editor.Items.Clear();
            Lookups.Clear();

            // With AllowEmpty, item 0 is the blank entry and every lookup row sits one index
            // further down.
            if (EditorDefinition.AllowEmpty)
                Editor.Items.Add("");
            
            foreach (CoreRow row in values.Rows)
            {
                var display = row["Display"];
                Editor.Items.Add(display);
                var key = row[keycol];
                // Rows with a null key are still shown but get no Lookups entry, so the item index
                // and key order can drift apart.
                if (key is not null)
                    Lookups[key] = display?.ToString() ?? "";
            }

            CoreRow selected = value is null ? null : values.Rows.FirstOrDefault(r => object.Equals(r[keycol], value));

            // Without a blank entry the row index is used directly; otherwise one is added for the
            // leading blank. No match selects index 0.
            if (!EditorDefinition.AllowEmpty)
                Editor.SelectedIndex = selected is null ? 0 : selected.Index;
            else
                Editor.SelectedIndex = selected is null ? 0 : selected.Index + 1;
                
            Editor.IsEnabled = EditorDefinition.Editable.IsEditable();
            _loading = false;
        }

        public override int DesiredHeight()
        {
            return 25;
        }


        public override void SetFocus()
        {
            Editor.Focus();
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
                panel.Width += button.Width + 5;
            }

            {
                Editor = new ComboBox();
                Editor.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                Editor.VerticalContentAlignment = VerticalAlignment.Center;
                Editor.HorizontalAlignment = Width.Equals(int.MaxValue) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
                if (!Width.Equals(int.MaxValue))
                    Width = Width;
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
            // Changes made while disabled or while loading must not be reported as user edits.
            if (!Editor.IsEnabled || _loading) return;

            if (LookupTable is not null)
            {
                var keycol = ColumnName.Split('.').Last();
                var value = RetrieveValue();
                var row = LookupTable.Rows.FirstOrDefault(r => object.Equals(r[keycol], value));
                foreach (var column in LookupTable.Columns.Where(x => OtherColumns.Contains(x.ColumnName)))
                {
                    OtherValues[column.ColumnName] = row?[column.ColumnName];
                }
            }

            CheckChanged();
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        protected override object RetrieveValue()
        {
            // Relies on the Dictionary keeping insertion order, so the Nth key matches the Nth
            // combo item.
            if (!EditorDefinition.AllowEmpty)
            {
                if (Editor.SelectedIndex >= 0 && Editor.SelectedIndex < Lookups.Keys.Count)
                {
                    return Lookups.Keys.ElementAt(Editor.SelectedIndex);
                }
            }
            else
            {
                // Index 0 is the blank entry, so it and anything out of range return null. For
                // example, index 3 maps to key 2.
                if (Editor.SelectedIndex > 0 && Editor.SelectedIndex <= Lookups.Keys.Count)
                {
                    return Lookups.Keys.ElementAt(Editor.SelectedIndex - 1);
                }
            }
            return null;
        }

        protected override void UpdateValue(object value)
        {

            if (Editor is null) return;

            if (value is null)
            {
                Editor.SelectedItem = null;
                return;
            }


            // LookupCache only supports unloading the entire cache at the moment.
            // this means that if another column or row has a lookup loaded, and
            // we force a reload from the cache, then all Loaded data is unloaded.
            // If we then try to access a lookup, this will trigger the cache 
            // to loadlookups and unload the cache from the previous row/column.
            // 
            // To avoid this problem, if we haven't explicitly tried to load the
            // lookups, we only look them up from the cache a single time, and don't
            // trigger a Reload.
            // 
            // So, if Loaded == false && Loading == false, we try to load the value
            // once, but set Loaded to false and add the value to the cache.
            // 
            // This means that LookupCache will see a value already in the cache,
            // but not Loaded, and will call LoadLookups() to do a proper lookup.
            // LoadLookups() is then called, which then sets Loaded = true and sets
            // the value from the cache.

            if (!Loaded && !Editor.IsEnabled)
            {
                // update the lookups cache with the new value, but which hasn't been loaded yet
                Lookups.Clear();
                Lookups[value] = "Loading";

                // update the display
                Editor.Items.Clear();
                Editor.Items.Add("");
                Editor.Items.Add("Loading...");
                // With AllowEmpty, index 1 shows "Loading..." after the blank entry; either index
                // maps back to the pending value through RetrieveValue.
                Editor.SelectedIndex = EditorDefinition.AllowEmpty ? 1 : 0;

                return;
            }

            if (Lookups.ContainsKey(value))
            {
                if (!EditorDefinition.AllowEmpty)
                    Editor.SelectedIndex = Lookups.Keys.ToList().IndexOf(value);
                else
                    Editor.SelectedIndex = Lookups.Keys.ToList().IndexOf(value) + 1;
            }
            else
            {
                // An unknown value falls back to the first item, which is the blank entry when
                // AllowEmpty is set.
                Editor.SelectedIndex = 0;
            }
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
