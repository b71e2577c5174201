/*
 * Wraps an Avalonia DataGrid in a user control that adds text search, an optional row predicate, a
 * summary row and its own handling of selection. Setting ItemsSource passes the source to the
 * inner grid. It also subscribes to change events from the repository and the collection view, and
 * recounts the items. The grid's columns live in an AvaloniaDataGridColumns list, and its Changed
 * event rebuilds the inner grid's columns. In multiple mode the control keeps its own set of
 * selected items, toggled by taps, and re-applies it to the inner grid whenever the view changes,
 * so remembered selections outlast filtering. In single mode the inner grid's selection is cleared
 * at once, and taps are reported through SelectionChanged or a column's Tapped callback.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ObmeLor.Avalonia.Components
{
    public partial class AvaloniaDataGrid : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// CanSearch defaults to true. It is read only when the columns change: the search bar
        /// shows only if CanSearch is set and at least one column is searchable.
        /// </summary>
        public static readonly StyledProperty<bool> CanSearchProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, bool>("CanSearch", defaultValue: true);

        public bool CanSearch
        {
            get { return GetValue(CanSearchProperty); }
            set { SetValue(CanSearchProperty, value); }
        }


        public static readonly StyledProperty<System.Collections.IEnumerable?> ItemsSourceProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, System.Collections.IEnumerable?>("ItemsSource");

        public System.Collections.IEnumerable? ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        /// <summary>
        /// Runs for every change of ItemsSource through the class handler that the static
        /// constructor registers.
        /// </summary>
        private static void ItemsSource_Changed(AvaloniaDataGrid grid, AvaloniaPropertyChangedEventArgs args)
        {
            grid.Grid.ItemsSource = grid.ItemsSource;

            // The Changed subscription moves from the old repository to the new one, so a replaced
            // repository no longer refreshes this grid.
            if (args.OldValue is ICoreRepository oldRepo)
                oldRepo.Changed -= grid.Repository_Changed;

            if (grid.ItemsSource is ICoreRepository repo)
                repo.Changed += grid.Repository_Changed;

            if (grid.Grid.CollectionView is {})
            {
                // Removing the handler before adding it keeps repeated assignments from attaching
                // it twice to the same view.
                grid.Grid.CollectionView.CollectionChanged -= grid.CollectionView_CollectionChanged;
                grid.Grid.CollectionView.CollectionChanged += grid.CollectionView_CollectionChanged;
            }

            // Recounts the items and re-applies the remembered selection right away, without
            // waiting for a collection change.
            grid.ItemsChanged();
        }

        private void Repository_Changed(object? sender, CoreRepositoryChangedEventArgs args)
        {
            // The refresh is posted to the UI dispatcher, so the view is touched only on the UI
            // thread, whichever thread raised Changed.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                Grid.CollectionView?.Refresh();
            });
        }

        public static readonly StyledProperty<bool> ShowRecordCountProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, bool>("ShowRecordCount");

        public bool ShowRecordCount
        {
            get { return GetValue(ShowRecordCountProperty); }
            set { SetValue(ShowRecordCountProperty, value); }
        }
        public static readonly StyledProperty<bool> RefreshVisibleProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, bool>("RefreshVisible");
        public bool RefreshVisible
        {
            get => GetValue(RefreshVisibleProperty);
            set => SetValue(RefreshVisibleProperty, value);
        }
        public static readonly StyledProperty<AvaloniaDataGridSelectionMode> SelectionModeProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, AvaloniaDataGridSelectionMode>("SelectionMode", AvaloniaDataGridSelectionMode.Single);

        public AvaloniaDataGridSelectionMode SelectionMode
        {
            get { return GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }


        public static readonly StyledProperty<double> RowHeightProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, double>("RowHeight", 30.0);

        public double RowHeight
        {
            get { return GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }

        /// <summary>
        /// Set only by ItemsChanged and shown in the record-count label. It raises no change
        /// notification of its own.
        /// </summary>
        public int ItemCount { get; set; }

        /// <summary>
        /// When LastUpdated is left at its default, DateTime.MinValue, UpdateSummaryRow hides the
        /// last-updated label.
        /// </summary>
        public static readonly StyledProperty<DateTime> LastUpdatedProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, DateTime>("LastUpdated");

        /// <summary>
        /// The remembered multi-selection, compared with the items' default equality. It may hold
        /// items that the current filter hides. They stay here and are selected in the inner grid
        /// again once the view contains them.
        /// </summary>
        private HashSet<object> _selectedItems = new HashSet<object>();


        public DateTime LastUpdated
        {
            get { return GetValue(LastUpdatedProperty); }
            set { SetValue(LastUpdatedProperty, value); }
        }

        private static void LastUpdated_Changed(AvaloniaDataGrid grid, AvaloniaPropertyChangedEventArgs args)
        {
            grid.UpdateSummaryRow();
        }

        private static void ShowRecordCount_Changed(AvaloniaDataGrid grid, AvaloniaPropertyChangedEventArgs args)
        {
            grid.UpdateSummaryRow();
        }

        public static readonly StyledProperty<AvaloniaDataGridColumns?> ColumnsProperty =
            AvaloniaProperty.Register<AvaloniaDataGrid, AvaloniaDataGridColumns?>(nameof(Columns));

        /// <summary>
        /// A plain property, separate from ColumnsProperty. A value assigned to ColumnsProperty is
        /// copied into this list by ColumnsProperty_Changed.
        /// </summary>
        public AvaloniaDataGridColumns Columns { get; private set; }

        public static readonly DirectProperty<AvaloniaDataGrid, IEnumerable<object>> SelectedItemsProperty =
            AvaloniaProperty.RegisterDirect<AvaloniaDataGrid, IEnumerable<object>>("SelectedItems",
                (grid) => grid.SelectedItems,
                (grid, v) => grid.SelectedItems = v);

        public IEnumerable<object> SelectedItems
        {
            get
            {
                // In multiple mode the remembered set is returned, including hidden items.
                // Otherwise the inner grid's own selection is returned.
                return SelectionMode == AvaloniaDataGridSelectionMode.Multiple ? _selectedItems : Grid.SelectedItems.Cast<object>();
            }
            set
            {
                if (SelectionMode == AvaloniaDataGridSelectionMode.Multiple)
                {
                    // Replaces the remembered set with the new value, where null gives an empty
                    // set. Only the items that the collection view currently contains are then
                    // selected in the inner grid.
                    _selectedItems.Clear();
                    Grid.SelectedItems.Clear();
                    if (value is not null)
                    {
                        foreach (var item in value)
                        {
                            _selectedItems.Add(item);
                        }
                    }

                    if (Grid.CollectionView is {})
                    {
                        foreach (var item in _selectedItems)
                        {
                            if (!Grid.SelectedItems.Contains(item) && Grid.CollectionView.Contains(item))
                            {
                                Grid.SelectedItems.Add(item);
                            }
                        }
                    }
                }
                else
                {
                    // Single mode keeps only the first item, and null or an empty sequence clears
                    // the selection.
                    Grid.SelectedItem = value?.FirstOrDefault();
                }
            }
        }

        public string SearchText { get; set; } = "";

        public event EventHandler<AvaloniaDataGridSelectionChangedEventArgs>? SelectionChanged;

        public event EventHandler<AvaloniaDataGridRefreshRequestedEventArgs>? RefreshRequested;

        public AvaloniaDataGrid()
        {
            InitializeComponent();

            Columns = new AvaloniaDataGridColumns();
            Columns.Changed += Columns_Changed;

            // Maps Multiple to the DataGrid's Extended mode and every other value to Single, and
            // follows later changes to SelectionMode.
            Grid.Bind(DataGrid.SelectionModeProperty,
                new global::Avalonia.Data.Binding("SelectionMode") { Source = this, Converter = new FuncValueConverter<AvaloniaDataGridSelectionMode, DataGridSelectionMode>(x => x == AvaloniaDataGridSelectionMode.Multiple ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single) }
            );
        }

        static AvaloniaDataGrid()
        {
            ItemsSourceProperty.Changed.AddClassHandler<AvaloniaDataGrid>(ItemsSource_Changed);
            LastUpdatedProperty.Changed.AddClassHandler<AvaloniaDataGrid>(LastUpdated_Changed);
            ShowRecordCountProperty.Changed.AddClassHandler<AvaloniaDataGrid>(ShowRecordCount_Changed);

            ColumnsProperty.Changed.AddClassHandler<AvaloniaDataGrid>(ColumnsProperty_Changed);
        }

        private static void ColumnsProperty_Changed(AvaloniaDataGrid grid, AvaloniaPropertyChangedEventArgs args)
        {
            // A null Columns value is ignored. Otherwise its columns are added to the control's
            // own list between BeginUpdate and EndUpdate.
            if (args.GetNewValue<AvaloniaDataGridColumns?>() is { } columns)
            {
                grid.Columns.BeginUpdate()
                    .AddRange(columns)
                    .EndUpdate();
            }
        }


        private void DataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            LoadingRow?.Invoke(this, e);
        }

        private void CollectionView_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ItemsChanged();
        }

        private void ItemsChanged()
        {
            // A view that is not a DataGridCollectionView, or no view at all, counts as 0 records.
            ItemCount = (Grid.CollectionView as DataGridCollectionView)?.ItemCount ?? 0;
            UpdateSummaryRow();
            // Changing the view can drop selected rows from the inner grid, so remembered items
            // that are now visible are selected again.
            if (SelectionMode == AvaloniaDataGridSelectionMode.Multiple && Grid.CollectionView != null)
            {
                foreach (var item in _selectedItems)
                {
                    if (!Grid.SelectedItems.Contains(item) && Grid.CollectionView.Contains(item))
                    {
                        Grid.SelectedItems.Add(item);
                    }
                }
            }
        }

        private void Columns_Changed(AvaloniaDataGridColumns columns)
        {
            Grid.Columns.Clear();
            foreach (var column in columns)
            {
                // Each wrapper column creates a fresh DataGrid column, so the inner grid's column
                // order follows the order of Columns.
                Grid.Columns.Add(column.CreateColumn());
            }
            SearchBar.IsVisible = columns.Any(x => x.Searchable) && CanSearch;
        }

        private void UpdateSummaryRow()
        {
            _lastUpdated.IsVisible = LastUpdated != DateTime.MinValue;
            _recordCount.Content = $" {ItemCount} records";
            // The record count shows only when ShowRecordCount is set and a source exists. The box
            // around both labels hides when neither label shows.
            _recordCount.IsVisible = ShowRecordCount && ItemsSource != null;
            _recordCountBox.IsVisible = _recordCount.IsVisible || _lastUpdated.IsVisible;
        }

        public void ClearSelection()
        {
            _selectedItems.Clear();
            Grid.SelectedItem = null;
            Grid.SelectedItems.Clear();
        }

        /// <summary>
        /// The RelayCommand attribute generates a SearchCommand for bindings. SearchText is read
        /// each time the filter runs, not when the command runs.
        /// </summary>
        [RelayCommand]
        private void Search()
        {
            if(Grid.CollectionView is not null)
            {
                Grid.CollectionView.Filter = DoFilter;
                Grid.CollectionView.Refresh();
                UpdateSummaryRow();
            }
        }

        private bool DoSearch(object? item)
        {
            // A blank search matches every row. Otherwise a row matches if any column's Filter
            // accepts it: with columns Name and City and the text "par", a row whose City matches
            // passes even if Name does not.
            if (SearchText.IsNullOrWhiteSpace()) return true;
            if (item == null) return false;
            foreach(var column in Columns)
            {
                if (column.Filter(item, SearchText)) return true;
            }
            return false;
        }

        private bool DoFilter(object? item)
        {
            // A row must pass the text search and, when FilterRow has a handler, that predicate
            // too. With no handler only the search applies.
            return DoSearch(item) && (FilterRow is null ? true : FilterRow(item));
        }

        /// <summary>
        /// Re-applies the same filter as Search, so callers can re-filter from code after
        /// FilterRow's conditions change.
        /// </summary>
        public void InvalidateGrid()
        {
            if(Grid.CollectionView is not null)
            {
                Grid.CollectionView.Filter = DoFilter;
                Grid.CollectionView.Refresh();
                UpdateSummaryRow();
            }
        }

        [RelayCommand]
        private void Refresh()
        {
            if (Grid.CollectionView is null) return;
            // Handlers run before the view refreshes, so they can reload the source and the
            // refresh then shows the new data.
            RefreshRequested?.Invoke(this, new AvaloniaDataGridRefreshRequestedEventArgs());
            Grid.CollectionView.Refresh();
        }



        private void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // In single mode the inner grid never keeps a selection: it is cleared at once. Taps
            // report the chosen item instead, through DataGrid_Tapped.
            if (SelectionMode == AvaloniaDataGridSelectionMode.Single && Grid.SelectedItems.Count > 0)
            {
                e.Handled = true;
                Grid.SelectedItem = null;
            }
            else if (SelectionMode == AvaloniaDataGridSelectionMode.Multiple)
            {
                // Rows that the inner grid selected on its own, and that are not in the remembered
                // set, are deselected again, so only DataGrid_Tapped changes the multi-selection.
                foreach (var item in e.AddedItems)
                {
                    if (!_selectedItems.Contains(item))
                    {
                        Grid.SelectedItems.Remove(item);
                    }
                }
                // Check for missed
                foreach (var item in _selectedItems)
                {
                    if (!Grid.SelectedItems.Contains(item) && Grid.CollectionView!.Contains(item))
                    {
                        Grid.SelectedItems.Add(item);
                    }
                }
                // Call the handler
                SelectionChanged?.Invoke(this, new AvaloniaDataGridSelectionChangedEventArgs(SelectedItems.ToArray()));
            }
        }

        private void DataGrid_Tapped(object? sender, TappedEventArgs e)
        {
            var point = e.GetPosition(Grid);

            // Finds the nearest cell or column-header ancestor of the tapped element. Taps
            // elsewhere, such as on empty space, are ignored.
            var visual = (e.Source as Visual)?.GetVisualAncestors().Where(x => x is DataGridCell or DataGridColumnHeader).FirstOrDefault();
            if (visual is null) return;

            if (visual is DataGridCell cell)
            {
                var cellsPresenter = cell.GetVisualParent<DataGridCellsPresenter>();
                if (cellsPresenter is null) return;

                // The cell's position among the presenter's children is used as an index into
                // Columns, so that order must match the order of Columns.
                var columnIndex = cellsPresenter.Children.IndexOf(cell);

                var row = cellsPresenter.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
                if (row is null) return;

                // Only rows that sit in the rows presenter are handled. The item is then read from
                // the view at the row's index.
                if (row.GetVisualParent<DataGridRowsPresenter>() is null) return;

                var rowIndex = row.Index;
                var item = (Grid.CollectionView as DataGridCollectionView)?.GetItemAt(rowIndex);

                if (SelectionMode == AvaloniaDataGridSelectionMode.Multiple)
                {
                    // Each tap toggles the item: it is removed from both sets if it was
                    // remembered, and otherwise added to both.
                    if (_selectedItems.Remove(item))
                    {
                        Grid.SelectedItems.Remove(item);
                    }
                    else
                    {
                        _selectedItems.Add(item);
                        Grid.SelectedItems.Add(item);
                    }

                }
                else
                {
                    // In single mode a column's Tapped callback takes priority. Without one,
                    // SelectionChanged reports the tapped item alone.
                    var column = Columns[columnIndex];
                    if (column.Tapped is not null)
                    {
                        column.Tapped?.Invoke(column, item);
                    }
                    else
                    {
                        SelectionChanged?.Invoke(this, new AvaloniaDataGridSelectionChangedEventArgs([item]));
                    }
                }
            }
            else if (visual is DataGridColumnHeader header)
            {
                var headerPresenter = header.GetVisualParent<DataGridColumnHeadersPresenter>();
                if (headerPresenter == null) return;
                var index = headerPresenter.Children.IndexOf(header);

                // Header taps pass a null item to the column's callback. Without a callback they
                // raise SelectionChanged with an empty array.
                var column = Columns[index];

                if(column.Tapped is not null)
                {
                    column.Tapped?.Invoke(column, null);
                }
                else
                {
                    SelectionChanged?.Invoke(this, new AvaloniaDataGridSelectionChangedEventArgs([]));
                }
            }
        }

        /// <summary>
        /// Called for each row during filtering together with the text search. A row is kept only
        /// when the predicate returns true.
        /// </summary>
        public event Predicate<object>? FilterRow;
        /// <summary>
        /// Raised for each row the inner grid loads, passing on the DataGrid's own event arguments.
        /// </summary>
        public event EventHandler<DataGridRowEventArgs>? LoadingRow;
    }
}
