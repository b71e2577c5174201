/*
 * Builds a checkbox tree of the column's distinct DateTime values, grouped by year, month and day
 * with times as leaves, and filters grid rows by the dates left checked. A null _selectedDates
 * means no filter is active, and a non-null set lists exactly the dates that pass. Clicking a node
 * sets every node below it and makes each ancestor recompute its true, false or mixed state. Each
 * checked or unchecked date leaf then updates the set through Item_CheckedChanged. BeginUpdate and
 * EndUpdate keep a nesting count, so a cascade across many nodes raises FilterChanged once, at the
 * outermost EndUpdate. _dates and _items are filled only by CreateControl.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DateTreeDynamicGridColumnFilter : IDynamicGridColumnFilter
{
    /// <summary>
    /// Distinct dates found by the last CreateControl call. Unchecking the first date while no
    /// filter is active copies this list into the selection.
    /// </summary>
    private DateTime[] _dates = [];
    /// <summary>
    /// Null lets every date pass IsSelected. An empty set hides every row whose value is a
    /// DateTime.
    /// </summary>
    private HashSet<DateTime>? _selectedDates = null;
    
    /// <summary>
    /// Top-level nodes from the last CreateControl call: "Select All", the optional "(Blank)" leaf
    /// and the years. Until that call ClearFilter only resets the selection.
    /// </summary>
    private List<HeaderItem> _items = new();

    public event Action<IDynamicGridColumnFilter>? FilterChanged;
    public IBaseDynamicGrid Grid { get; set; }
    public DynamicColumnBase Column { get; set; }
    
    public DateTreeDynamicGridColumnFilter(IBaseDynamicGrid grid, DynamicColumnBase column)
    {
        Grid = grid;
        Column = column;
    }
    
    /// <summary>
    /// All of this runs in one update batch, so the node cascade from CalculateChecked(true) and
    /// the Changed call together raise FilterChanged once.
    /// </summary>
    public void ClearFilter()
    {
        BeginUpdate();
        _selectedDates = null;
        foreach (var item in _items) item.CalculateChecked(true);
        Changed();
        EndUpdate();
    }

    /// <summary>
    /// Date is the leaf level that holds an actual DateTime. All is the level of the "Select All"
    /// node.
    /// </summary>
    private enum DateLevel
    {
        Year,
        Month,
        Day,
        Date,
        All
    }
    
    /// <summary>
    /// One tree node bound to a checkbox. Value holds the year, month or day number, the DateTime
    /// for a Date leaf, or null for the All node.
    /// </summary>
    private class HeaderItem : INotifyPropertyChanged
    {
        private DateTreeDynamicGridColumnFilter _filter;

        public HeaderItem(DateLevel level, object? value, string display, DateTreeDynamicGridColumnFilter filter)
        {
            _filter = filter;
            Level = level;
            Value = value;
            Display = display;
            Items = new();
        }

        /// <summary>
        /// Raised only when IsChecked becomes true or false, never when it becomes null.
        /// </summary>
        public event Action<HeaderItem, bool>? CheckedChanged;
        
        public DateLevel Level { get; set; }
        public object? Value { get; set; }
        public string Display { get; set; }

        private bool? _isChecked;
        /// <summary>
        /// A definite value raises CheckedChanged, makes the parent recompute if it now differs,
        /// and is then pushed to each child, which repeats the same steps. Null only makes the
        /// parent recompute. For example, unchecking a month unchecks its days and their time
        /// leaves, and each leaf removes its date from the selection.
        /// </summary>
        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if(value != _isChecked)
                {
                    _isChecked = value;
                    OnPropertyChanged();
                    _filter.BeginUpdate();
                    if(value is { } isChecked)
                    {
                        CheckedChanged?.Invoke(this, isChecked);
                        if (Parent is { } parent && parent.IsChecked != value)
                            parent.CalculateChecked(false);
                        
                        foreach (var item in Items)
                            item.IsChecked = value;
                    }
                    else if(Parent is { } parent)
                    {
                        parent.CalculateChecked(false);
                    }
                    _filter.EndUpdate();
                }
            }
        }

        public List<HeaderItem> Items { get; set; }
        public HeaderItem? Parent { get; set; }

        /// <summary>
        /// Leaves change only when includeChildren is true: a Date leaf reloads from IsSelected and
        /// the All node from whether the selection is null. A parent node takes true or false when
        /// all its children agree, and null otherwise. Because leaves return early, Items.All never
        /// runs on an empty list.
        /// </summary>
        public void CalculateChecked(bool includeChildren = false)
        {
            if (Items.Count == 0)
            {
                if (includeChildren)
                {
                    if (Value is DateTime date)
                        IsChecked = _filter.IsSelected(date);
                    else if(Level == DateLevel.All)
                        IsChecked = _filter._selectedDates == null;
                }
                return;
            }
            
            if (includeChildren)
                foreach (var item in Items)
                    item.CalculateChecked(true);
            
            if (Items.All(x => x.IsChecked == true))
                IsChecked = true;
            else if (Items.All(x => x.IsChecked == false))
                IsChecked = false;
            else 
                IsChecked = null;
        }
        
        
        
        /// <summary>
        /// The child's state is computed while its Parent is still null, so a half-filled parent is
        /// not asked to recompute. The caller computes the top node at the end.
        /// </summary>
        public void AddItem(HeaderItem item)
        {
            item.CalculateChecked(false);
            Items.Add(item);
            item.Parent = this;
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// _updating is the BeginUpdate nesting depth. _changed records a Changed call made while that
    /// depth was above zero.
    /// </summary>
    private int _updating = 0;
    private bool _changed = false;

    /// <summary>
    /// Each call replaces _dates and _items with new nodes. Values are read only from rows kept by
    /// the other columns' filters, and non-DateTime values are skipped.
    /// </summary>
    public FrameworkElement CreateControl()
    {
        var control = new TreeView();
        
        var dates = ((IDynamicGridColumnFilter)this).GetRowsToFilter(Grid)
            .Select(x => Grid.GetData(x, Column))
            .OfType<DateTime>()
            .Distinct();

        var years = new SortedDictionary<int, SortedDictionary<int, SortedDictionary<int, List<DateTime>>>>();
        _dates = dates.ToArray();

        bool blanks = false;

        foreach (var date in _dates)
        {
            // DateTime.MinValue counts as blank and goes to a single "(Blank)" leaf instead of the
            // year tree.
            if(date == DateTime.MinValue)
            {
                blanks = true;
                continue;
            }
            // The sorted dictionaries make the tree list years, months and days in ascending
            // order.
            var year = years.GetValueOrAdd(date.Year);
            var month = year.GetValueOrAdd(date.Month);
            var day = month.GetValueOrAdd(date.Day);
            day.Add(date);
        }

        var items = new List<HeaderItem>();
        
        // The initial state is set before the handler is attached, so building the tree raises no
        // select-all event. The "(Blank)" and time leaves below follow the same order.
        var allItem = new HeaderItem(DateLevel.All, null, "Select All", this)
        {
            IsChecked = _selectedDates == null,
        };
        allItem.CheckedChanged += SelectAll_CheckedChanged;
        items.Add(allItem);

        if (blanks)
        {
            var blankItem = new HeaderItem(DateLevel.Date, DateTime.MinValue, "(Blank)", this)
            {
                IsChecked = IsSelected(DateTime.MinValue)
            };
            blankItem.CheckedChanged += Item_CheckedChanged;
            items.Add(blankItem);
        }

        foreach (var (year, months) in years)
        {
            var yearItem = new HeaderItem(DateLevel.Year, year, $"{year}", this);
            foreach (var (month, days) in months)
            {
                // Uses the current culture's short month name; for example, month 3 shows as "Mar"
                // under an English culture.
                var monthItem = new HeaderItem(DateLevel.Month, month, $"{System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(month)}", this);
                foreach (var (day, datesOnDay) in days)
                {
                    var dayItem = new HeaderItem(DateLevel.Day, day, $"{day}", this);
                    foreach(var date in datesOnDay)
                    {
                        // Time leaves show only the time, for example "14:05:00", because the date
                        // comes from their ancestors.
                        var dateItem = new HeaderItem(DateLevel.Date, date, date.ToString("HH:mm:ss"), this);
                        dateItem.IsChecked = IsSelected(date);
                        dateItem.CheckedChanged += Item_CheckedChanged;
                        dayItem.AddItem(dateItem);
                    }
                    monthItem.AddItem(dayItem);
                }
                yearItem.AddItem(monthItem);
            }
            // Months were computed in AddItem, so this only derives the year's state from them.
            yearItem.CalculateChecked();
            items.Add(yearItem);
        }

        // Each row is a checkbox bound to IsChecked next to a label bound to Display. The
        // checkbox's Tag is bound to the node itself.
        var factory = TemplateGenerator.CreateFactory(() =>
        {
            var root = new DockPanel();
            root.LastChildFill = true;  

            var checkbox = new CheckBox();
            checkbox.VerticalContentAlignment = VerticalAlignment.Center;
            checkbox.HorizontalAlignment = HorizontalAlignment.Stretch;
            checkbox.Bind<HeaderItem, bool?>(CheckBox.IsCheckedProperty, x => x.IsChecked);
            checkbox.Bind<HeaderItem, HeaderItem>(FrameworkElement.TagProperty, x => x);
            DockPanel.SetDock(checkbox, Dock.Left);

            var label = new Label();
            label.Bind<HeaderItem, string>(ContentControl.ContentProperty, x => x.Display);
            label.IsHitTestVisible = false;
            DockPanel.SetDock(label, Dock.Right);
            
            root.Children.Add(checkbox);
            root.Children.Add(label);
            return root;
        });      
        
        control.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Child rows come from HeaderItem.Items, so the TreeView nests exactly like the node tree.
        control.ItemTemplate = new HierarchicalDataTemplate()
        {
            VisualTree = factory,
            ItemsSource = WPFUtils.CreateBinding<HeaderItem, List<HeaderItem>>(x => x.Items),
        };
        control.ItemsSource = items;
        
        _items = items;
        
        return control;
    }

    /// <summary>
    /// Unchecking installs an empty set and reloads every node to false. The leaves'
    /// Item_CheckedChanged calls then find nothing to remove, so only the one Changed call here
    /// counts.
    /// </summary>
    private void SelectAll_CheckedChanged(HeaderItem _item, bool value)
    {
        if (value)
            ClearFilter();
        else
        {
            BeginUpdate();
            _selectedDates = new HashSet<DateTime>();
            foreach (var item in _items) item.CalculateChecked(true);
            Changed();
            EndUpdate();
        }
    }

    /// <summary>
    /// Only Date leaves act. Checking a leaf while no filter is active changes nothing, since every
    /// date already passes. Example: dates {A,B,C}, uncheck B from no filter → set {A,C} and
    /// "Select All" becomes mixed. Removing the last date sets "Select All" to false, which runs
    /// SelectAll_CheckedChanged.
    /// </summary>
    private void Item_CheckedChanged(HeaderItem item, bool value)
    {
        if (item is not { Level: DateLevel.Date, Value: DateTime date })
            return;
        
        if (value)
        {
            if (_selectedDates != null && _selectedDates.Add(date))
            {
                _items.First(x => x.Level == DateLevel.All).IsChecked = null;
                Changed();
            }
        }
        else
        {
            if(_selectedDates == null)
            {
                _selectedDates = _dates.ToHashSet();
                _selectedDates.Remove(date);
                _items.First(x => x.Level == DateLevel.All).IsChecked = _selectedDates.Count == 0 ? false : null;
                Changed();
            }
            else if (_selectedDates.Remove(date))
            {
                _items.First(x => x.Level == DateLevel.All).IsChecked = _selectedDates.Count == 0 ? false : null;
                Changed();
            }
        }
    }
    
    public void BeginUpdate()
    {
        _updating++;
    }

    /// <summary>
    /// The batched event fires only when the count returns to zero. For example, in ClearFilter the
    /// nested setter calls end at depth 1, and only this method's final call sends FilterChanged.
    /// </summary>
    public void EndUpdate()
    {
        _updating--;
        if (_updating == 0 && _changed)
        {
            _changed = false;
            FilterChanged?.Invoke(this);
        }
    }
    public void Changed()
    {
        if (_updating > 0)
        {
            _changed = true;
            return;
        }
        FilterChanged?.Invoke(this);
    }

    public bool IsSelected(DateTime date) => _selectedDates == null || _selectedDates.Contains(date);
    
    /// <summary>
    /// Values that are not a DateTime, including null, always pass.
    /// </summary>
    public bool FilterRow(CoreRow row)
    {
        if(Grid.GetData(row, Column) is DateTime date)
            return IsSelected(date);
        return true;
    }

    /// <summary>
    /// True whenever a set exists, even one that holds every date.
    /// </summary>
    public bool IsFiltered() => _selectedDates is not null;
}
