/*
 * Shows a modal window that lets the user pick one row from a read-only dynamic grid of the given
 * row type, or of the supplied grid type, and reports the choice back through ID and OtherValues.
 * The grid is built, filtered, sized and preselected only in SourceInitialized, so OnDefineFilter
 * and OnCustomiseGrid handlers added after construction but before the window is shown still take
 * effect. Confirming with OK or a double-click copies the first selected row's ID and each
 * requested extra column into these properties, then closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public partial class PopupList : ThemableWindow
    {

        private Dictionary<string, string>? _filters;
        private IDynamicGrid? _grid;

        private Type _type;
        private Type? _gridType;
        private readonly string[] _othercolumns = Array.Empty<string>();

        public PopupList(Type type, Guid id, string[] OtherColumns,
            Dictionary<string, string>? Filters = null, Type? gridType = null)
        {
            InitializeComponent();

            // Starts empty and gets one null placeholder per extra column in SourceInitialized,
            // because its keys decide which columns AsLookup and CheckSelectedAndClose read.
            OtherValues = new Dictionary<string, object>();
            _filters = Filters;
            _othercolumns = OtherColumns;
            _type = type;
            _gridType = gridType;
            ID = id;

            // Grid creation waits for this event, so the constructor never touches the grid.
            SourceInitialized += PopupList_SourceInitialized;
        }
        
        public delegate void CustomiseGridEvent(IDynamicGrid grid);
        public event CustomiseGridEvent? OnCustomiseGrid;
        
        public Guid ID { get; set; }

        public Dictionary<string, object> OtherValues { get; private set; }

        /// <summary>
        /// Reads each OtherValues key's column from the first selected row, not the stored values,
        /// drops nulls and blank text, and joins the rest; for example "ABC", "" and "Main" give
        /// "ABC / Main". It needs the grid to exist and at least one row to be selected.
        /// </summary>
        public string AsLookup()
        {
            var values = new List<object>();
            foreach (var col in OtherValues.Keys.ToArray())
            {
                var cols = col.Split("->");
                values.Add(_grid.SelectedRows.First().Get<object>(cols.First(), true)!);
            }

            return string.Join(" / ",
                values.Where(x => x != null && !string.IsNullOrWhiteSpace(x.ToString())));
        }
        
        public event OnDefineFilter? OnDefineFilter;

        private void PopupList_SourceInitialized(object? sender, EventArgs e)
        {
            // With no grid type given, DynamicDataGrid<> is closed over the row type.
            _grid =
                Activator.CreateInstance(_gridType ??
                                         typeof(DynamicDataGrid<>).MakeGenericType(_type)) as IDynamicGrid;
            _grid.Margin = new Thickness(5, 5, 5, 0);
            ((DependencyObject)_grid).SetValue(Grid.ColumnProperty, 0);
            ((DependencyObject)_grid).SetValue(Grid.ColumnSpanProperty, 3);
            ((DependencyObject)_grid).SetValue(Grid.RowProperty, 0);
            // ReSharper disable once SuspiciousTypeConversion.Global
            foreach (var col in _othercolumns)
            {
                // Only the part before the first "->" names the grid column; the full string stays
                // the OtherValues key.
                var cols = col.Split("->");
                _grid.AddHiddenColumn(cols.First());
                OtherValues[col] = null;
            }

            layoutGrid.Children.Add(_grid as UIElement);

            // Set DataGridSettings
            _grid.Reconfigure(options =>
            {
                // Clearing first leaves only column selection, row filtering and read-only
                // switched on.
                options.Clear();
                options.SelectColumns = true;
                options.FilterRows = true;
                options.ReadOnly = true;
            });

            var settings = _grid as IDynamicDataGrid;
            if (settings != null)
            {
                // A tag already set on the grid is kept.
                settings.ColumnsTag ??= "Popup";
            }

            // Forwards the grid's filter definition to this window's subscribers.
            _grid.OnDefineFilter += t => OnDefineFilter?.Invoke(t);

            // Visual filters and caller customisation are applied between this refresh and the
            // later one.
            _grid.Refresh(true, false);

            if (_filters != null)
            {
                foreach (var filter in _filters.Keys)
                {
                    // Each key names a column and its value is matched with a Contains filter.
                    _grid.AddVisualFilter(filter, _filters[filter], Syncfusion.Data.FilterType.Contains);
                }
            }

            OnCustomiseGrid?.Invoke(_grid);
            
            _grid.Refresh(false, true);
            
            var screen = WpfScreen.GetScreenFrom(this);

            // Width grows to the grid's desired width but never shrinks and stays 200 below the
            // working area; with a 1920 working area and a desired 2000 it becomes 1720.
            var maxW = (int) screen.WorkingArea.Width - 200;
            var desiredW = _grid.DesiredWidth();
            if (desiredW > maxW)
                desiredW = maxW;
            if (desiredW > this.Width)
                this.Width = desiredW;

            var maxH = (int) screen.WorkingArea.Height - 200;
            // Height is taken from the final width, so a width of 1000 asks for 600, capped at the
            // working height minus 200.
            var desiredH = (int) (Width * 0.6);
            if (desiredH > maxH)
                desiredH = maxH;
            if (desiredH > Height)
                Height = desiredH;

            // Preselects the row whose ID equals the one passed in; no match leaves nothing
            // selected.
            _grid.SelectedRows =
                (from x in _grid.Data.Rows where x.Get<Guid>("ID", true).Equals(ID) select x).ToArray();

            _grid.OnDoubleClick += Grid_OnDoubleClick;
        }

        private void Grid_OnDoubleClick(object sender, HandledEventArgs args)
        {
            if (_grid.SelectedRows.Any())
            {
                CheckSelectedAndClose();
            }

            // Marked handled even with no selection, so the double-click goes no further.
            args.Handled = true;
        }


        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (_grid.SelectedRows.Any())
            {
                CheckSelectedAndClose();
            }
            else
            {
                MessageBox.Show("Please select an Item first");
            }
        }

        private void CheckSelectedAndClose()
        {
            // Only the first selected row is used when several are selected.
            ID = _grid.SelectedRows.First().Get<Guid>("ID", true);
            foreach (var col in OtherValues.Keys.ToArray())
            {
                var cols = col.Split("->");
                OtherValues[col] = _grid.SelectedRows.First().Get<object>(cols.First(), true);
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
