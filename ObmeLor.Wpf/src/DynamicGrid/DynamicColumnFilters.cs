/*
 * Provides checkbox-list filters for grid columns, each with a leading "Select All" entry and a
 * search box. The base class holds the selection in SelectedFilters, where null means unfiltered
 * and a set means only those values pass. CreateControl asks the subclass for its items through
 * GetData, and the checkbox handlers update the selection, refresh the affected items and then
 * raise FilterChanged. Subclasses supply the items and decide in FilterRow how a row is matched
 * against the selection. The _updating flag stops the handlers from reacting to the checkbox
 * changes that their own refreshes cause.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    public abstract class CheckBoxDynamicGridColumnFilter : IDynamicGridColumnFilter
    {
        /// <summary>
        /// One entry in the checkbox list: the value it matches, its display text, and a link to
        /// the owning filter so IsChecked can be derived from the filter's selection instead of
        /// being stored.
        /// </summary>
        protected class FilterItem : INotifyPropertyChanged
        {

            private object _value;
            private string _display;

            private CheckBoxDynamicGridColumnFilter parent;

            public FilterItem(object value, string display, CheckBoxDynamicGridColumnFilter parent)
            {
                this.parent = parent;
                _value = value;
                _display = display;
            }

            public object Value
            {
                get => _value;
                set
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }

            public string Display
            {
                get => _display;
                set
                {
                    _display = value;
                    OnPropertyChanged("Display");
                }
            }

            /// <summary>
            /// Derived on each read: an ordinary item is checked when nothing is filtered or its
            /// value is in the set, while Select All is checked only when the set is null. For
            /// example, after B is unchecked from A, B and C, the set is {A, C}, so A and C show
            /// checked and Select All shows unchecked.
            /// </summary>
            public bool IsChecked
            {
                get
                {
                    if (this != parent._selectAll)
                        return parent.SelectedFilters == null || parent.SelectedFilters.Contains(Value);
                    return parent.SelectedFilters == null;
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Because IsChecked is computed, callers raise its change notification after altering
            /// SelectedFilters so that the bound checkbox reads the new state.
            /// </summary>
            public void UpdateChecked()
            {
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Empty until CreateControl runs GetData; the handlers and ClearFilter refresh only these
        /// items.
        /// </summary>
        private FilterItem[] _items = Array.Empty<FilterItem>();

        /// <summary>
        /// Null means no filtering, and an empty set means no value passes; subclasses read this in
        /// FilterRow.
        /// </summary>
        protected HashSet<object> SelectedFilters;
        private FilterItem _selectAll;
        /// <summary>
        /// Set while the code raises IsChecked notifications; the OneWay binding then changes the
        /// checkbox, which fires Checked or Unchecked again, and the handlers return early.
        /// </summary>
        private bool _updating;

        public CheckBoxDynamicGridColumnFilter()
        {
            // The handlers recognize Select All by reference; its Value is a fresh object that is
            // never put into SelectedFilters.
            _selectAll = new FilterItem(new object(), "Select All", this);
        }

        protected abstract FilterItem[] GetData();
        /// <summary>
        /// Calls GetData on each call and replaces _items, so the list reflects the subclass's data
        /// at that moment. The control is a two-row grid with the search box in the auto-sized row
        /// and the list filling the rest.
        /// </summary>
        public System.Windows.FrameworkElement CreateControl()
        {
            var container = new System.Windows.Controls.Grid();
            container.AddRow(System.Windows.GridUnitType.Auto);
            container.AddRow(System.Windows.GridUnitType.Star);

            var searchBox = new TextBox()
            {
                Background = System.Windows.Media.Colors.LightYellow.ToBrush(),
                Margin = new System.Windows.Thickness(0, 0, 0, 5),
                Padding = new System.Windows.Thickness(5),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };

            new TextBoxPlaceholderBehaviour()
            {
                Text = "Search..."
            }.Attach(searchBox);

            _items = GetData();

            var itemList = new ListBox()
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 0),
            };
            // Each checkbox binds its content to Display, its checked state OneWay to IsChecked,
            // and its Tag to the FilterItem itself, which is how the handlers find the clicked
            // entry. A click toggles the box directly, and the handlers then bring SelectedFilters
            // in line.
            itemList.ItemTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                var box = new CheckBox();
                box.Height = 25;
                box.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                box.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                box.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                box.Bind<FilterItem, string>(System.Windows.Controls.ContentControl.ContentProperty, x => x.Display, null, System.Windows.Data.BindingMode.OneWay, null, null, ".");
                box.Bind<FilterItem, bool>(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, x => x.IsChecked, null, System.Windows.Data.BindingMode.OneWay, null, null, ".");
                box.Bind<FilterItem, object>(System.Windows.FrameworkElement.TagProperty, x => x, null, System.Windows.Data.BindingMode.Default, null, null, ".");

                box.Checked += Box_Checked;
                box.Unchecked += Box_Unchecked;

                return box;
            });

            itemList.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            itemList.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

            // Select All is always the first entry, ahead of the subclass's items.
            itemList.ItemsSource = new[] { _selectAll }.Concat(_items);

            // The search matches Display by case-insensitive substring in the current culture and
            // always keeps Select All, so "ima" keeps both "Image Present" and "Blank Image".
            // Searching changes only what is shown, never SelectedFilters.
            searchBox.TextChanged += (o, e) =>
            {
                itemList.ItemsSource = new[] { _selectAll }.Concat( _items.Where(x => x.Display.Contains(searchBox.Text, StringComparison.CurrentCultureIgnoreCase)));
            };

            container.AddChild(searchBox, 0, 0);
            container.AddChild(itemList, 1, 0);

            return container;
        }

        /// <summary>
        /// Handles an unchecked box by removing its value from the selection, or by emptying the
        /// selection when the box is Select All.
        /// </summary>
        private void Box_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_updating)
                return;

            if (sender is not CheckBox box)
                return;

            if (box.Tag is not FilterItem item)
                return;

            // Unchecking Select All replaces the selection with an empty set, so every item shows
            // unchecked and no value passes; nothing happens when the set is already empty.
            if (box.Tag == _selectAll)
            {
                if (SelectedFilters == null || SelectedFilters.Count > 0)
                {
                    SelectedFilters = new HashSet<object>();
                    _updating = true;
                    foreach (var x in _items)
                    {
                        x.UpdateChecked();
                    }

                    _selectAll.UpdateChecked();
                    _updating = false;
                    FilterChanged?.Invoke(this);
                }

                return;
            }


            // The first uncheck from the unfiltered state turns the selection into every item's
            // value minus this one: with A, B and C, unchecking B gives {A, C}.
            if (SelectedFilters == null)
            {
                SelectedFilters = [.. _items.Select(x => x.Value)];
                SelectedFilters.Remove(item.Value);
                _updating = true;
                item.UpdateChecked();
                _selectAll.UpdateChecked();
                _updating = false;

            }
            else
            {
                // When Remove returns false the value was not selected, so nothing changed and no
                // event is raised.
                if (SelectedFilters.Remove(item.Value))
                {
                    _updating = true;
                    item.UpdateChecked();
                    _selectAll.UpdateChecked();
                    _updating = false;
                }
                else
                {
                    return;
                }

            }

            FilterChanged?.Invoke(this);
        }

        /// <summary>
        /// Handles a checked box by adding its value to the selection, or by clearing all filtering
        /// when the box is Select All.
        /// </summary>
        private void Box_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_updating)
                return;

            if (sender is not CheckBox box)
                return;

            if (box.Tag is not FilterItem item)
                return;

            // Checking Select All clears filtering, even if the search box is hiding some items,
            // and refreshes every entry; it is a no-op when the selection is already null.
            if (item == _selectAll)
            {
                if (SelectedFilters != null)
                {
                    SelectedFilters = null;
                    _updating = true;
                    foreach (var x in _items)
                    {
                        x.UpdateChecked();
                    }

                    _selectAll.UpdateChecked();
                    _updating = false;
                    FilterChanged?.Invoke(this);
                }

                return;
            }

            // When nothing is filtered, every item already counts as checked, so there is nothing
            // to add.
            if (SelectedFilters == null)
                return;

            // Select All is not refreshed here; re-checking B into {A, C} gives {A, B, C}, which
            // is still a non-null set, so Select All stays unchecked and IsFiltered stays true.
            if (SelectedFilters.Add(item.Value))
            {
                _updating = true;
                item.UpdateChecked();
                _updating = false;
                FilterChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Resets to unfiltered as checking Select All does, but can be called without the control;
        /// it raises no event when the selection is already null.
        /// </summary>
        public void ClearFilter()
        {
            if (SelectedFilters == null)
                return;

            SelectedFilters = null;
            _updating = true;
            foreach (var x in _items)
            {
                x.UpdateChecked();
            }

            _selectAll.UpdateChecked();
            _updating = false;
            FilterChanged?.Invoke(this);
        }

        public bool IsFiltered()
        {
            return SelectedFilters != null;
        }

        public abstract bool FilterRow(CoreRow row);

        /// <summary>
        /// Raised once for each change that takes effect, after the affected checkboxes have been
        /// refreshed.
        /// </summary>
        public event Action<IDynamicGridColumnFilter> FilterChanged;
    }

    /// <summary>
    /// Gets its (display, value) pairs from a delegate and delegates the row test to a function
    /// that receives the row plus a predicate saying whether a value is selected, so the function
    /// chooses which of the row's values to test.
    /// </summary>
    public class FuncCheckBoxDynamicGridColumnFilter : CheckBoxDynamicGridColumnFilter
    {
        private Func<CoreRow, Predicate<object>, bool> FilterFunc;
        private Func<IEnumerable<Tuple<string, object>>> DataFunc;

        public FuncCheckBoxDynamicGridColumnFilter(Func<CoreRow, Predicate<object>, bool> filter, Func<IEnumerable<Tuple<string, object>>> data)
        {
            FilterFunc = filter;
            DataFunc = data;
        }
        
        protected override FilterItem[] GetData()
        {
            // DataFunc runs again on each CreateControl call; Item1 becomes the display text and
            // Item2 the value.
            return DataFunc().Select(x => new FilterItem(x.Item2, x.Item1, this)).ToArray();
        }

        public override bool FilterRow(CoreRow row)
        {
            // The predicate passes every value when nothing is filtered.
            return FilterFunc(row, x => SelectedFilters == null || SelectedFilters.Contains(x));
        }
    }

    /// <summary>
    /// Offers a fixed set of (display, value) pairs given at construction; a null array is treated
    /// as empty. A row passes when the value that _rowData extracts is in the selection, which is
    /// tested with the HashSet's equality.
    /// </summary>
    public class StaticColumnFilter<T> : CheckBoxDynamicGridColumnFilter
    {
        private Func<CoreRow, T> _rowData;
        private Tuple<string, T>[] _data;

        public StaticColumnFilter(Func<CoreRow, T> rowData, params Tuple<string, T>[] data)
        {
            _rowData = rowData;
            _data = data ?? [];
        }

        protected override FilterItem[] GetData()
        {
            return _data.ToArray<Tuple<string,T>, FilterItem>(x => new FilterItem(x.Item2, x.Item1, this));
        }

        public override bool FilterRow(CoreRow row)
        {
            return SelectedFilters == null || SelectedFilters.Contains(_rowData(row));
        }
    }

    /// <summary>
    /// Like StaticColumnFilter, but the pairs come from a delegate that receives this filter and
    /// runs again each time the control is built.
    /// </summary>
    public class DynamicColumnFilter<T> : CheckBoxDynamicGridColumnFilter
    {
        private Func<CoreRow, T> _rowData;
        private Func<DynamicColumnFilter<T>, IEnumerable<Tuple<string, T>>> _data;

        public DynamicColumnFilter(Func<CoreRow, T> rowData, Func<DynamicColumnFilter<T>, IEnumerable<Tuple<string, T>>> data)
        {
            _rowData = rowData;
            _data = data;
        }

        protected override FilterItem[] GetData()
        {
            return _data(this).Select(x => new FilterItem(x.Item2, x.Item1, this)).ToArray();
        }

        public override bool FilterRow(CoreRow row)
        {
            return SelectedFilters == null || SelectedFilters.Contains(_rowData(row));
        }
    }
}
