/*
 * Shows flat CoreTable rows as a parent/child tree in a tree grid control and passes user actions
 * on to an IDynamicGridUIComponentParent. RefreshData copies each row that survives FilterRows
 * into an inner table row, adds one computed value per action column, records the inner-to-source
 * pairing in _rowMap, and adds the inner row to CoreTreeNodes under its ID and parent key. The
 * tree binds to those nodes, and every callback maps a node back through _rowMap before calling
 * Parent. RefreshColumns builds tree columns and ColumnList in step, so a tree column index is
 * also a ColumnList index; it also clears the items source, so data has to be loaded again after
 * it. A summary row is inserted into the control's template on Loaded, and direct cell edits share
 * one _editingObject from the start of an edit to its end.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.UI.Xaml.TreeGrid.Cells;
using Syncfusion.UI.Xaml.TreeGrid.Filtering;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid
{
    public partial class DynamicGridTreeUIComponent<T, TKey> : IDynamicGridUIComponent<T>, IDynamicGridGridUIComponent
        where T : BaseObject, new()
    {

        private IDynamicGridUIComponentParent<T> _parent;
        /// <summary>
        /// Passed to CoreTreeNodes as its null key, and returned by GetIDKey and GetParentKey when
        /// no key column and no key delegate is configured.
        /// </summary>
        private TKey NullKey;
        /// <summary>
        /// Key delegates from the delegate constructor or Init; GetIDKey and GetParentKey use them
        /// only when the matching key column is null.
        /// </summary>
        private Func<CoreRow, TKey> IDKey;
        private Func<CoreRow, TKey> ParentKey;
        private Action<T, TKey> SetParentKey;
        /// <summary>
        /// Key columns built from the expression constructor; when set they take precedence over
        /// the delegates when keys are read or written.
        /// </summary>
        private Column<T> IDColumn;
        private Column<T> ParentColumn;
        
        /// <summary>
        /// Setting the parent creates the five cell-style converters that LoadDataColumn binds cell
        /// styles to, so Parent has to be assigned before columns are loaded. It also registers the
        /// key properties with the parent as hidden columns; GetIDKey and GetParentKey read those
        /// properties from each row.
        /// </summary>
        public IDynamicGridUIComponentParent<T> Parent
        {
            get => _parent;
            set
            {
                _parent = value;
                CellBackgroundConverter =
                    new CellStyleConverter<Brush>(this, GetCellBackground);
                CellForegroundConverter =
                    new CellStyleConverter<Brush>(this, GetCellForeground);
                CellFontSizeConverter =
                    new CellStyleConverter<double?>(this, GetCellFontSize);
                CellFontStyleConverter =
                    new CellStyleConverter<FontStyle?>(this, GetCellFontStyle);
                CellFontWeightConverter =
                    new CellStyleConverter<FontWeight?>(this, GetCellFontWeight);

                if (IDColumn != null) _parent.AddHiddenColumn(IDColumn.Property);
                if (ParentColumn != null) _parent.AddHiddenColumn(ParentColumn.Property);
            }
        }

        /// <summary>
        /// When at least one handler is attached, it replaces the default Add Item entry in the row
        /// context menu; a handler that adds no items stops that menu from opening.
        /// </summary>
        public event OnContextMenuOpening<TKey> OnContextMenuOpening;
        
        FrameworkElement IDynamicGridUIComponent.Control => _tree;

        public bool ShowNumbers
        {
            get => _shownumbers;
            set => _shownumbers = value;
        }

        public bool ShowHeader
        {
            get => _showHeader;
            set
            {
                _showHeader = value;
                // A height of 0 hides the header row; 30 matches the height the constructor sets.
                _tree.HeaderRowHeight = value ? 30 : 0;
            }
        }

        public bool AutoSizeExpander
        {
            get => _autoSizeExpander;
            set
            {
                _autoSizeExpander = value;
                _tree.AllowAutoSizingExpanderColumn = value;
            }
        }

        public DynamicTreeGridLines GridLines
        {
            get => _gridLines;
            set
            {
                _gridLines = value;
                // Any value other than the three named ones, including None, turns all grid lines
                // off.
                _tree.GridLinesVisibility = value switch
                {
                    DynamicTreeGridLines.Both       => GridLinesVisibility.Both,
                    DynamicTreeGridLines.Vertical   => GridLinesVisibility.Vertical,
                    DynamicTreeGridLines.Horizontal => GridLinesVisibility.Horizontal,
                    _                               => GridLinesVisibility.None
                };
            }
        }

        public DynamicTreeGridExpandMode ExpandMode
        {
            // Reads the tree's expand mode back into the component's enum; any mode other than
            // root or all nodes reads as None.
            get => _tree.AutoExpandMode switch
            {
                AutoExpandMode.RootNodes => DynamicTreeGridExpandMode.Root,
                AutoExpandMode.AllNodes  => DynamicTreeGridExpandMode.All,
                _                        => DynamicTreeGridExpandMode.None
            };
            set => _tree.AutoExpandMode = value switch
            {
                DynamicTreeGridExpandMode.Root => AutoExpandMode.RootNodes,
                DynamicTreeGridExpandMode.All  => AutoExpandMode.AllNodes,
                _                              => AutoExpandMode.None
            };
        }

        public void ExpandAll()
        {
            _tree.ExpandAllNodes();
        }

        public void CollapseAll()
        {
            _tree.CollapseAllNodes();
        }

        /// <summary>
        /// True when no node in the view's node list is expanded, which includes an empty list.
        /// </summary>
        public bool Collapsed()
        {
            return !_tree.View.Nodes.Any(x => x.IsExpanded);
        }

        /// <summary>
        /// Both limits feed CalculateRowHeight, so changing either one immediately re-clamps the
        /// current row height.
        /// </summary>
        public double MinRowHeight
        {
            get => minRowHeight;
            set
            {
                minRowHeight = value;
                CalculateRowHeight();
            }
        }

        public double MaxRowHeight
        {
            get => maxRowHeight;
            set
            {
                maxRowHeight = value;
                CalculateRowHeight();
            }
        }

        IList<DynamicColumnBase> IDynamicGridGridUIComponent.ColumnList => ColumnList;
        /// <summary>
        /// The double row height is truncated for the interface, so 30.7 is reported as 30.
        /// </summary>
        int IDynamicGridGridUIComponent.RowHeight => (int)RowHeight;

        /// <summary>
        /// With delegate keys IDColumn and ParentColumn stay null, so no hidden key columns are
        /// registered and SetParent writes parent keys through setParentKey.
        /// </summary>
        public DynamicGridTreeUIComponent(Func<CoreRow, TKey> idKey, Func<CoreRow, TKey> parentKey,TKey nullKey, Action<T, TKey> setParentKey) : this()
        {
            Init(idKey, parentKey, nullKey, setParentKey);
        }

        /// <summary>
        /// The parent key expression may be null, in which case SetParent does nothing. IDKey,
        /// ParentKey and SetParentKey stay unset, so keys come only from these columns.
        /// </summary>
        public DynamicGridTreeUIComponent(Expression<Func<T, TKey>> idColumn, Expression<Func<T, TKey>> parentIDColumn, TKey nullKey = default!) : this()
        {
            IDColumn = new Column<T>(CoreUtils.GetFullPropertyName(idColumn));
            if (parentIDColumn != null) ParentColumn = new Column<T>(CoreUtils.GetFullPropertyName(parentIDColumn));

            NullKey = nullKey;
            
        }

        /// <summary>
        /// Lets a subclass that uses the parameterless constructor supply key delegates later; it
        /// replaces NullKey as well.
        /// </summary>
        protected void Init(Func<CoreRow, TKey> idKey, Func<CoreRow, TKey> parentKey, TKey nullKey, Action<T, TKey> setParentKey)
        {
            IDKey = idKey;
            ParentKey = parentKey;
            NullKey = nullKey;
            SetParentKey = setParentKey;
        }

        /// <summary>
        /// Builds and wires the tree control with fixed defaults. Nothing done here touches Parent,
        /// which is only assigned later through the property.
        /// </summary>
        public DynamicGridTreeUIComponent()
        {
            // Equal limits pin the row height at 30 until a caller widens the range.
            minRowHeight = 30;
            maxRowHeight = 30;

            FilterPredicates = new Dictionary<string, string>();

            ColumnList = new List<DynamicColumnBase>();
            ActionColumns = new List<DynamicActionColumn>();
            Summaries = new List<Summary>();

            _rowMap = new Dictionary<CoreRow, CoreRow>();

            _lookups = new Dictionary<string, CoreTable>();

            ColumnsMenu = new ContextMenu();
            // The column menu is emptied and filled again by the parent each time it opens.
            ColumnsMenu.Opened += ColumnsMenu_ContextMenuOpening;

            _tree = new SfTreeGrid();

            // The tree reads each node's child collection from a property named Children.
            _tree.ChildPropertyName = "Children";

            _tree.AutoGenerateColumns = false;

            // Every node expands automatically once the items are bound.
            ExpandMode = DynamicTreeGridExpandMode.All;

            _tree.HeaderRowHeight = 30;
            _tree.HeaderContextMenu = ColumnsMenu;

            _tree.SelectionChanging += _tree_SelectionChanging;
            _tree.SelectionChanged += _tree_SelectionChanged;

            // A click on an expander toggles the node without changing the selection.
            _tree.AllowSelectionOnExpanderClick = false;
            _tree.AllowAutoSizingExpanderColumn = false;

            _tree.CellTapped += _tree_CellTapped;
            
            _tree.CellDoubleTapped += _tree_CellDoubleTapped;

            _tree.KeyUp += _tree_KeyUp;

            _tree.Loaded += _tree_Loaded;

            _tree.CellToolTipOpening += _tree_CellToolTipOpening;

            _tree.ItemsSourceChanged += _tree_ItemsSourceChanged;
            
            _menu = new ContextMenu();

            var item = new MenuItem()
            {
                Header = "Add Child Folder"
            };
            // Passes the selected node's ID as the parent key, so the new item becomes its child,
            // and opens the editor for it.
            item.Click +=
                (_, _) => DoAddItem(((_tree.SelectedItem as CoreTreeNode<TKey>)!).ID, true);
            _menu.Items.Add(item);

            _tree.ContextMenuOpening += _tree_ContextMenuOpening;

            _tree.ContextMenu = _menu;

            // Rows get a white style below, so this gray shows only in the area that rows don't
            // cover.
            _tree.Background = new SolidColorBrush(Colors.DimGray);

            var style = new Style(typeof(TreeGridRowControl));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.White)));
            _tree.RowStyle = style;

            var filterstyle = new Style(typeof(TreeGridFilterControl));
            // The filter popup hides its sort options and applies a filter only when the user
            // confirms it.
            filterstyle.Setters.Add(new Setter(TreeGridFilterControl.SortOptionVisibilityProperty, Visibility.Collapsed));
            filterstyle.Setters.Add(new Setter(TreeGridFilterControl.ImmediateUpdateColumnFilterProperty, false));
            _tree.FilterPopupStyle = filterstyle;

            _tree.FilterChanged += _tree_FilterChanged;
            _tree.FilterLevel = FilterLevel.Extended;

            _tree.SelectionForeground = DynamicGridUtils.SelectionForeground;
            _tree.SelectionBackground = DynamicGridUtils.SelectionBackground;

            // A single tap starts editing a cell, but only once OptionsChanged has switched
            // editing on.
            _tree.EditTrigger = EditTrigger.OnTap;

            _tree.CurrentCellBeginEdit += _tree_CurrentCellBeginEdit;
            _tree.CurrentCellEndEdit += _tree_CurrentCellEndEdit;
            _tree.CurrentCellDropDownSelectionChanged += _tree_CurrentCellDropDownSelectionChanged;

            _tree.PreviewKeyUp += _tree_PreviewKeyUp;

            // The custom controller makes Escape cancel a direct edit.
            _tree.SelectionController = new TreeGridSelectionControllerExt(_tree, this);

            // Column widths are set explicitly by ResizeColumns rather than by the control's
            // sizer.
            _tree.ColumnSizer = TreeColumnSizer.None;

            _tree.RowHeight = 30;
            _tree.SetValue(Grid.RowProperty, 0);
            _tree.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);

            // Row dragging stays off until OptionsChanged enables it with its handlers.
            _tree.AllowDraggingRows = false;

            _tree.Drop += _tree_Drop;
            _tree.DragOver += _tree_DragOver;
            
            // A template whose content is null replaces the default row drag visual.
            _tree.RowDragDropTemplate = TemplateGenerator.CreateDataTemplate(() => null);

            _tree.SizeChanged += _tree_SizeChanged;

            // Expanding or collapsing changes the visible rows, so column sizes are recalculated
            // and summaries, which count only view nodes, are recomputed.
            _tree.NodeCollapsed += (o, args) =>
            {
                ResizeColumns(_tree, _tree.Width - 2, _tree.Height - 2);
                CalculateSummaries();
            };
            
            _tree.NodeExpanded += (o, args) =>
            {
                ResizeColumns(_tree, _tree.Width - 2, _tree.Height - 2);
                CalculateSummaries();

            };

            
        }

        /// <summary>
        /// A new items source means a new node set, so summaries are recomputed over it.
        /// </summary>
        private void _tree_ItemsSourceChanged(object sender, TreeGridItemsSourceChangedEventArgs e)
        {
            CalculateSummaries();
        }

        private void _tree_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred through the dispatcher so the control's template parts exist when they are
            // searched for.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {

                // True only on the first Loaded; the row insertion below must happen once, or the
                // header and panel would be shifted down again on each reload.
                var allocateScroll = _summaryRow == null;

                _summaryRow ??= new Grid()
                {
                    Visibility = Nodes != null && Summaries.Count > 0 ? Visibility.Visible : Visibility.Collapsed
                };

                var scroll = _tree.FindChild<ScrollViewer>("PART_ScrollViewer");
                // When the scroll viewer or its first grid isn't found, the summary row is never
                // placed, but RebuildSummaryRow still runs below.
                var mainGrid = scroll?.FindVisualChildren<Grid>(false).FirstOrDefault();

                if (scroll != null && mainGrid != null)
                {
                    
                    if (allocateScroll) // Complicated logic here:
                    {
                        // The first time we access mainGrid, it only has two rows, the first (column header gridz) and the second (treegridpanel).
                        // Unfortunately, we are unable to insert a new row between the two, however we can add a new row and then move the column header and treegridpanel downward.
                        var originalFirst = mainGrid.RowDefinitions[0];
                        // Rows become header, a new auto-height row for summaries, then the panel;
                        // the new row sits at index 1.
                        var originalsecond = mainGrid.RowDefinitions[1];
                        mainGrid.RowDefinitions.Clear();
                        
                        mainGrid.RowDefinitions.Add(originalFirst);
                        mainGrid.AddRow(GridUnitType.Auto);
                        mainGrid.RowDefinitions.Add(originalsecond);

                        // Children in row 1 or below move down one row. Of the children in row 0,
                        // only scroll bars get their span widened by one, so one with span 2
                        // becomes span 3 and still covers the panel.
                        foreach (var child in mainGrid.Children.OfType<UIElement>())
                        {
                            var row = Grid.GetRow(child);
                            if (row >= 1)
                                Grid.SetRow(child, row + 1);
                            else
                            {
                                var rowSpan = Grid.GetRowSpan(child);
                                if (row + rowSpan >= 1)
                                {
                                    if (child is System.Windows.Controls.Primitives.ScrollBar)
                                        Grid.SetRowSpan(child, rowSpan + 1);
                                }
                            }
                        }
                    }

                    var treePanel = scroll.FindChild<TreeGridPanel>("PART_TreeGridPanel");
                    // Looked up by name so a later Loaded reuses the scroll viewer already added
                    // rather than adding a second one.
                    var summaryScroll = mainGrid.FindChild<ScrollViewer>("PART_SummaryScroll");

                    if (summaryScroll == null)
                    {
                        summaryScroll = new ScrollViewer()
                        {
                            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, Name = "PART_SummaryScroll", 
                            Content = _summaryRow
                        };

                        // Detaches the earlier sync handler so the tree's scroll viewer holds only
                        // one.
                        if (_summaryScrollChangedHandler != null)
                            scroll.ScrollChanged -= _summaryScrollChangedHandler;

                        // Mirrors the tree's horizontal offset so summary cells stay under their
                        // columns; the summary viewer's own bars are hidden because it is moved
                        // only from here.
                        _summaryScrollChangedHandler = (o, e) =>
                        {
                            summaryScroll.ScrollToHorizontalOffset(scroll.HorizontalOffset);
                        };
                        scroll.ScrollChanged += _summaryScrollChangedHandler;
                        
                        // Placed in the new row 1, column 0.
                        mainGrid.AddChild(summaryScroll, 1, 0,1,1);
                    }

                    var transform = new TranslateTransform();
                    summaryScroll.RenderTransform = transform;
                    
                    // When the panel is taller than the total height of its rows, the summary row
                    // is shifted up by the gap plus one so it sits just under the last row.
                    // Example: panel 500 high with rows totalling 300 gives Y = -201; rows filling
                    // the panel give Y = 0.
                    var onSize = (double height) =>
                    {
                        var rowHeight = treePanel.RowHeights.TotalExtent;
                        if (rowHeight < height)
                        {
                            var difference = height - rowHeight;
                            transform.Y = -difference - 1;
                        }
                        else transform.Y = 0;
                    };
                    
                    treePanel.SizeChanged += (o, e) => onSize(e.NewSize.Height);
                    // Filtering changes the row extent without resizing the panel, so the offset
                    // is recomputed on filter changes too.
                    _tree.FilterChanged += (o, e) => onSize(treePanel.ActualHeight);
                    onSize(treePanel.ActualHeight);

                }
                
                // Rebuilds the summary cells to match the current columns and widths.
                RebuildSummaryRow();

            });
        }
        
        /// <summary>
        /// Returns the source rows of the direct children of the given key; children with no
        /// mapping in _rowMap are dropped.
        /// </summary>
        public IEnumerable<CoreRow> GetChildren(TKey id) => Nodes.GetChildren(id).Select(x => MapRow(x.Row)).NotNull();

        private CoreTreeNode<TKey> GetNodeFromIndex(int rowIndex)
        {
            // Null when the row index isn't a data node, such as a header row.
            return _tree.GetNodeAtRowIndex(rowIndex)?.Item as CoreTreeNode<TKey>;
        }

        /// <summary>
        /// Returns the source row, not the inner row the tree displays.
        /// </summary>
        private CoreRow GetRowFromIndex(int rowIndex)
        {
            return MapRow(GetNodeFromIndex(rowIndex)?.Row);
        }

        private void _tree_CellDoubleTapped(object sender, TreeGridCellDoubleTappedEventArgs e)
        {

            // Runs after the current event handling completes, then reports the source row and
            // column to the parent.
            _tree.Dispatcher.BeginInvoke(() =>
            {
                Parent.DoubleClickCell(GetRowFromIndex(e.RowColumnIndex.RowIndex),
                    GetColumn(e.RowColumnIndex.ColumnIndex));
            });
        }

        private void _tree_KeyUp(object sender, KeyEventArgs e)
        {
            if (sender != _tree) return;

            Parent.HandleKey(e);
        }
        
        #region Tapping Cells

        /// <summary>
        /// Tree column indices equal ColumnList indices, so the header's column position finds the
        /// dynamic column; true marks the menu as opened from a header.
        /// </summary>
        private void HeaderCell_RightMouseButtonEvent(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TreeGridHeaderCell cell) return;
            
            var index = _tree.Columns.IndexOf(cell.Column);
            var column = GetColumn(index);
            if (column == null) return;

            Parent.OpenColumnMenu(column, true);
        }

        /// <summary>
        /// A left click on an action column's header runs that column with no rows.
        /// </summary>
        private void HeaderCell_LeftMouseButtonEvent(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TreeGridHeaderCell cell) return;
            
            var index = _tree.Columns.IndexOf(cell.Column);
            var column = GetColumn(index);
            if (column == null) return;

            if (column is DynamicActionColumn col)
                Parent.ExecuteActionColumn(col, null);
        }
        
        /// <summary>
        /// Ignored while the tree is disabled. A left click on an action cell runs the column over
        /// the current selection; a right click runs a menu column, or otherwise opens the column
        /// menu for a cell.
        /// </summary>
        private void _tree_CellTapped(object sender, TreeGridCellTappedEventArgs e)
        {
            if (!_tree.IsEnabled) return;
            var column = GetColumn(e.RowColumnIndex.ColumnIndex);
            if (column == null) return;

            if (e.ChangedButton == MouseButton.Left)
            {
                if (column is DynamicActionColumn col)
                    Parent.ExecuteActionColumn(col, SelectedRows);
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                if (column is DynamicMenuColumn menuColumn)
                {
                    Parent.ExecuteActionColumn(menuColumn, null);
                    return;
                }
                
                Parent.OpenColumnMenu(column, false);
            }
        }

        #endregion

        #region Selection Changed Events

        public CoreRow[] SelectedRows
        {
            // Maps each selected node back to its source row and drops nodes with no mapping.
            get => _tree.SelectedItems.OfType<CoreTreeNode<TKey>>().Select(x => GetRow(x)).NotNull().ToArray();
            // Clears the selection and then selects, for each row, the node found under that row's
            // ID key, so the rows given must carry their key values.
            set
            {
                _tree.SelectedItems.Clear();
                foreach (var item in value)
                {
                    _tree.SelectedItems.Add(Nodes.Find(GetIDKey(item)));
                }
            }
        }

        private void _tree_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // Only reported once the parent is ready and not refreshing, so selection changes made
            // while data is being reloaded aren't sent back.
            if (Parent.IsReady)
                if (!Parent.IsRefreshing)
                    Parent.SelectItems(SelectedRows);
        }

        /// <summary>
        /// Lets the parent veto a selection change through the Cancel flag.
        /// </summary>
        private void _tree_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
        {
            var args = new DynamicGridSelectionChangingEventArgs();
            Parent.BeforeSelection(args);

            if (args.Cancel) e.Cancel = true;
        }

        #endregion

        #region Filtering

        /// <summary>
        /// Keeps each column's filter predicates serialized under its mapping name so
        /// RefreshColumns can restore them after rebuilding columns; cleared predicates remove the
        /// entry. The record count and summaries are then taken from the filtered view.
        /// </summary>
        private void _tree_FilterChanged(object sender, TreeGridFilterChangedEventArgs e)
        {
            if (e.FilterPredicates == null)
            {
                if (FilterPredicates.ContainsKey(e.Column.MappingName))
                    FilterPredicates.Remove(e.Column.MappingName);
            }
            else
            {
                FilterPredicates[e.Column.MappingName] = Serialization.Serialize(e.FilterPredicates, true);
            }

            Parent.UIFilterChanged(this);
            UpdateRecordCount();
            CalculateSummaries();
        }

        /// <summary>
        /// Blank values are ignored. The column name is matched to a mapping name ignoring case
        /// with dots turned into underscores, so "Customer.Name" matches "Customer_Name"; an
        /// unmatched name adds nothing.
        /// </summary>
        public void AddVisualFilter(string column, string value, FilterType filtertype = FilterType.Contains)
        {
            if (value.IsNullOrWhiteSpace())
                return;
            
            var treeCol = _tree.Columns.FirstOrDefault(x => string.Equals(x.MappingName?.ToUpper(), column?.Replace(".", "_").ToUpper()));
            treeCol?.FilterPredicates.Add(new FilterPredicate()
            {
                FilterType = filtertype,
                FilterValue = value
            });
        }

        /// <summary>
        /// Builds one predicate per tree column, relying on the tree and ColumnList sharing
        /// indices. Data columns AND their converted tree predicates with the parent's column
        /// filter; action columns contribute only the parent filter, keyed by their
        /// "[_ActionColumnN]" mapping name.
        /// </summary>
        public List<Tuple<string, Func<CoreRow, bool>>> GetFilterPredicates()
        {
            var preds = new List<Tuple<string, Func<CoreRow, bool>>>();
            foreach (var column in _tree.Columns)
            {
                var colIndex = _tree.Columns.IndexOf(column);
                var col = ColumnList[colIndex];

                var filter = Parent.GetColumnFilter(col);

                if (col is DynamicGridColumn gridcol)
                {
                    var f = gridcol.ConvertColumnPredicates(column.FilterPredicates);
                    if (filter != null)
                    {
                        // Copying f into oldPred makes the lambda call the earlier predicate;
                        // capturing f itself would make the new predicate call itself.
                        var oldPred = f;
                        if (oldPred is not null)
                        {
                            f = row => oldPred(row) && filter.FilterRow(row);
                        }
                        else
                        {
                            f = filter.FilterRow;
                        }
                    }
                    
                    if (f != null)
                        preds.Add(new Tuple<string, Func<CoreRow, bool>>(gridcol.ColumnName, f));
                }
                else if (col is DynamicActionColumn && filter != null)
                {
                    preds.Add(new Tuple<string, Func<CoreRow, bool>>(column.MappingName, filter.FilterRow));
                }
            }

            return preds;
        }

        /// <summary>
        /// The view filter receives nodes, so the predicate is wrapped to see source rows, and
        /// nodes with no mapping are hidden. Null removes the filter.
        /// </summary>
        public void SetFilter(Func<CoreRow, bool> predicate)
        {
            if (predicate != null)
            {
                _tree.View.Filter = o =>
                {
                    var row = GetRow(o as CoreTreeNode<TKey>);
                    return row != null && predicate(row);
                };
            }
            else
                _tree.View.Filter = null;

            _tree.View.RefreshFilter();
            // When filtering leaves no nodes in the view, a full view refresh follows the filter
            // refresh.
            if (_tree.View.Nodes.Count == 0)
                _tree.View.Refresh();
        }

        #endregion

        #region Columns Menu & Options

        private void ColumnsMenu_ContextMenuOpening(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu) return;
            
            menu.Items.Clear();
            Parent.LoadColumnsMenu(menu);
        }

        /// <summary>
        /// Brings the tree in line with the parent's current options. Returns true only when the
        /// direct-edit state flipped, because the cell styles built in LoadDataColumn depend on
        /// that state.
        /// </summary>
        public bool OptionsChanged()
        {
            ColumnsMenu.Visibility = Parent.Options.SelectColumns ? Visibility.Visible : Visibility.Hidden;

            var directedit = Parent.IsDirectEditMode();
            var changed = false;
            if (_tree.AllowEditing != directedit)
            {
                // Direct editing switches to cell navigation so single cells take focus and edits.
                _tree.NavigationMode = directedit ? NavigationMode.Cell : NavigationMode.Row;
                _tree.AllowEditing = directedit;
                changed = true;
            }
            
            if (Parent.Options.DragSource || Parent.Options.ReorderRows)
            {
                // First time allowing dragging, configure the row drag, and hook up the appropriate
                // event handlers.
                if (!_tree.AllowDraggingRows)
                {
                    _tree.AllowDraggingRows = true;
                    _tree.RowDragDropController.DragStart += RowDragDropController_DragStart;
                    _tree.RowDragDropController.DragOver += RowDragDropController_DragOver;
                }
            }
            else
            {
                // Not required any more, so remove the dragging and handlers.
                if (_tree.AllowDraggingRows)
                {
                    _tree.AllowDraggingRows = false;
                    _tree.RowDragDropController.DragStart -= RowDragDropController_DragStart;
                    _tree.RowDragDropController.DragOver -= RowDragDropController_DragOver;
                }
            }

            if (Parent.Options.DragTarget || Parent.Options.ReorderRows)
            {
                // First time allowing dropping, configure the row drag, and hook up the appropriate
                // event handlers.
                if (!_tree.AllowDrop)
                {
                    _tree.AllowDrop = true;
                    _tree.RowDragDropController.Drop += RowDragDropController_Drop;
                    _tree.RowDragDropController.Dropped += RowDragDropController_Dropped;
                }
            }
            else
            {
                if (_tree.AllowDrop)
                {
                    _tree.AllowDrop = false;
                    _tree.RowDragDropController.Drop -= RowDragDropController_Drop;
                    _tree.RowDragDropController.Dropped -= RowDragDropController_Dropped;
                }
            }

            // Multi-select uses extended selection; otherwise one row at a time.
            _tree.SelectionMode = Parent.Options.MultiSelect ? GridSelectionMode.Extended : GridSelectionMode.Single;

            return changed;
        }

        #endregion

        #region Tool Tips

        /// <summary>
        /// Only action columns that supply a tooltip delegate get one; a template is built at each
        /// opening from the column and the hovered source row.
        /// </summary>
        private void _tree_CellToolTipOpening(object sender, TreeGridCellToolTipOpeningEventArgs e)
        {
            var column = GetColumn(e.RowColumnIndex.ColumnIndex);

            if (column is not DynamicActionColumn col) return;

            var toolTip = col.ToolTip;
            if (toolTip == null) return;

            var row = GetRowFromIndex(e.RowColumnIndex.RowIndex);

            e.ToolTip.Template = TemplateGenerator.CreateControlTemplate(typeof(ToolTip), () => toolTip(col, row));
        }

        #endregion

        #region Styling

        /// <summary>
        /// Styling hooks for subclasses; returning null makes CellStyleConverter fall back to the
        /// parameter's default value, DependencyProperty.UnsetValue, so the cell keeps its normal
        /// style.
        /// </summary>
        protected virtual Brush GetCellBackground(CoreRow row, DynamicColumnBase column) => null;
        protected virtual Brush GetCellForeground(CoreRow row, DynamicColumnBase column) => null;
        protected virtual double? GetCellFontSize(CoreRow row, DynamicColumnBase column) => null;
        protected virtual FontStyle? GetCellFontStyle(CoreRow row, DynamicColumnBase column) => null;
        protected virtual FontWeight? GetCellFontWeight(CoreRow row, DynamicColumnBase column) => null;

        /// <summary>
        /// Called from BeforeRefresh, so an override takes effect at the next refresh.
        /// </summary>
        protected virtual Brush GetCellSelectionForegroundBrush()
        {
            return DynamicGridUtils.SelectionForeground;
        }

        protected virtual Brush GetCellSelectionBackgroundBrush()
        {
            return DynamicGridUtils.SelectionBackground;
        }

        /// <summary>
        /// Every header gets gray background, black text and size 12. Action columns lose their
        /// border and get a one-unit right and bottom margin instead; image columns without header
        /// text show the image the column returns for a null row; vertical headers use the
        /// application's "VerticalColumnHeader" template.
        /// </summary>
        protected virtual Style GetHeaderCellStyle(DynamicColumnBase column)
        {
            var style = new Style(typeof(TreeGridHeaderCell));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
            if (column is DynamicActionColumn actionColumn)
            {
                style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 1, 1)));
                
                if (column is DynamicImageColumn imagecol && imagecol.HeaderText.IsNullOrWhiteSpace())
                {
                    var img = imagecol.Image?.Invoke(null);
                    if (img != null)
                    {
                        style.AddSetter(Control.PaddingProperty, new Thickness(4));
                        style.AddSetter(ContentControl.ContentTemplateProperty, TemplateGenerator.CreateDataTemplate(() => new Image()
                        {
                            Source = img
                        }));
                    }
                }

                if (actionColumn.VerticalHeader && !actionColumn.HeaderText.IsNullOrWhiteSpace())
                {
                    style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
                    style.Setters.Add(new Setter(Control.TemplateProperty,
                        Application.Current.Resources["VerticalColumnHeader"] as ControlTemplate));
                }

            }

            return style;
        }

        /// <summary>
        /// Summary cells use the alignment a data column gives for double values, falling back to
        /// right; text columns use their own alignment treated as string values; anything else
        /// aligns right.
        /// </summary>
        protected virtual Style GetSummaryCellStyle(DynamicColumnBase column)
        {
            var style = new Style(typeof(SummaryCellControl));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
            
            if (column is DynamicGridColumn gridcol)
                style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, gridcol?.HorizontalAlignment(typeof(double)) ?? HorizontalAlignment.Right));
            else if (column is DynamicTextColumn textcol)
                style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
                    DynamicGridUtils.HorizontalAlignment(textcol.Alignment, typeof(string))));
            else
                style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Colors.Gray)));
            // Only the top and right edges get a border, so adjacent cells don't draw double
            // lines.
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0.75, 0.75, 0)));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.DemiBold));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4)));
                
            return style;
        }
        #endregion

        #region General Grid events

        /// <summary>
        /// CalculateRowHeight overwrites this whenever data rows exist.
        /// </summary>
        public double RowHeight
        {
            get => _tree.RowHeight;
            set => _tree.RowHeight = value;
        }

        public double HeaderRowHeight
        {
            get => _tree.HeaderRowHeight;
            set => _tree.HeaderRowHeight = value;
        }

        /// <summary>
        /// Row height is recalculated on every resize; columns are resized only when the parent is
        /// ready and not refreshing, with two units taken off each dimension as in the expand,
        /// collapse and RefreshColumns calls.
        /// </summary>
        private void _tree_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateRowHeight();

            if (Parent.IsReady)
                if (!Parent.IsRefreshing)
                        ResizeColumns(_tree, e.NewSize.Width - 2, e.NewSize.Height - 2);
        }

        int IDynamicGridUIComponent.DesiredWidth()
        {
            // The explicit interface member isn't reachable through this, so the call binds to a
            // DesiredWidth extension method.
            return this.DesiredWidth();
        }

        /// <summary>
        /// The menu is rebuilt on every opening. Subscribers to OnContextMenuOpening fill it for
        /// the selected node; otherwise, when the parent allows adding rows, one Add Item entry
        /// adds and edits a child of the selected node.
        /// </summary>
        private void _tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            _menu.Items.Clear();
            if (OnContextMenuOpening != null)
            {
                OnContextMenuOpening((_tree.SelectedItem as CoreTreeNode<TKey>)!, _menu);
                if (_menu.Items.Count == 0)
                {
                    e.Handled = true;
                }
            }
            else if (Parent.Options.AddRows)
            {
                _menu.AddItem("Add Item", null, ((_tree.SelectedItem as CoreTreeNode<TKey>)!).ID, selectedid => DoAddItem(selectedid, true));
            }
        }

        /// <summary>
        /// The parent creates the blank item; SetParent then stores the given key as its parent
        /// key.
        /// </summary>
        protected T DoCreateItem(TKey parent)
        {
            var result = Parent.CreateItem();
            SetParent(result, parent);
            return result;
        }

        /// <summary>
        /// With edit true the new item goes through the parent's editor, and the grid refreshes
        /// only when the editor reports a save; with edit false it is saved straight away. Any
        /// exception is shown in an error window instead of propagating.
        /// </summary>
        protected void DoAddItem(TKey id, bool edit)
        {
            try
            {
                var item = DoCreateItem(id);

                if (edit)
                {
                    if (Parent.EditItems(new[] {item}))
                    {
                        Parent.DoChanged();
                        Parent.Refresh(false, true);
                    }
                }
                else
                {
                    Parent.SaveItem(item);

                    Parent.DoChanged();
                    Parent.Refresh(false, true);
                }
            }
            catch (Exception e)
            {
                ObmeLor.Wpf.MessageWindow.ShowError("An error occurred while adding an item", e);
            }
        }

        /// <summary>
        /// Precedence is key column, then key delegate, then NullKey; GetParentKey below follows
        /// the same order.
        /// </summary>
        private TKey GetIDKey(CoreRow row)
        {
            if (IDColumn != null) return row.Get<TKey>(IDColumn.Property);
            if (IDKey != null) return IDKey(row);

            return NullKey;
        }

        private TKey GetParentKey(CoreRow row)
        {
            if (ParentColumn != null) return row.Get<TKey>(ParentColumn.Property);
            if (ParentKey != null) return ParentKey(row);

            return NullKey;
        }

        /// <summary>
        /// Writes through the parent column's property setter when one exists, else through the
        /// delegate; with neither the object is left unchanged.
        /// </summary>
        private void SetParent(T obj, TKey key)
        {
            if (ParentColumn != null)
                ParentColumn.PropertyDefinition.Setter()(obj, key);
            else if (SetParentKey != null) SetParentKey(obj, key);
        }

        #endregion

        #region GetRow functions

        /// <summary>
        /// A row with its ID and parent key read once. Being a record, instances compare by all
        /// three values, which the hash sets in FilterRows depend on.
        /// </summary>
        protected record TreeRowKeys<TRow, T1, T2>(TRow Row, T1 ID, T2 Parent);

        private CoreRow GetRow(CoreTreeNode<TKey> node)
        {
            return MapRow(node?.Row);
        }

        /// <summary>
        /// Maps an inner table row to its source row; null for a null row or one with no entry in
        /// _rowMap.
        /// </summary>
        private CoreRow MapRow(CoreRow row)
        {
            if (row == null) return null;

            return _rowMap.GetValueOrDefault(row);
        }
        
        /// <summary>
        /// Reverse lookup: scans every _rowMap entry for the source row, so cost grows with the row
        /// count, then asks Nodes for the node holding the matching inner row.
        /// </summary>
        private CoreTreeNode<TKey> GetNode(CoreRow row)
        {
            foreach (var (treerow, gridrow) in _rowMap)
            {
                if (row == gridrow)
                    return Nodes.Find(treerow);
            }
            return null;
        }

        public CoreRow[] GetVisibleRows()
        {
            // Returns an empty array when the tree has no view yet.
            return _tree.View?.Nodes.Select(x => GetRow(x.Item as CoreTreeNode<TKey>)).NotNull().ToArray() ?? new CoreRow[0];
        }

        public void ExpandRow(CoreRow row)
        {
            // Finds the data node by the row's ID key and then its view node; nothing happens when
            // either isn't found.
            var node = _tree.View.Nodes.GetNode(Nodes.Find(GetIDKey(row)));
            if (node != null)
                _tree.ExpandNode(node);
        }

        /// <summary>
        /// Out-of-range indices, such as negative ones from non-data cells, give null instead of
        /// throwing.
        /// </summary>
        private DynamicColumnBase GetColumn(int index)
        {
            if (index < 0 || index >= ColumnList.Count)
                return null;
            return ColumnList[index];
        }

        #endregion
        
        #region Filtering Events

        /// <summary>
        /// Filterable columns filter on display text, update immediately and allow blanks, and sort
        /// only when they are data columns and the parent allows sorting. Other columns filter on
        /// values and never sort.
        /// </summary>
        private void ApplyFilterStyle(TreeGridColumn column, bool filtering, bool isactioncolumn)
        {
            if (filtering)
            {
                column.ImmediateUpdateColumnFilter = true;
                column.ColumnFilter = ColumnFilter.DisplayText;
                column.AllowBlankFilters = true;
                column.AllowSorting = !isactioncolumn && Parent.CanSort();
            }
            else
            {
                column.ColumnFilter = ColumnFilter.Value;
                column.AllowSorting = false;
            }
        }

        /// <summary>
        /// Reloads every parent data row through FilterRows with the existing rows cleared, then
        /// tells the parent the visible set changed.
        /// </summary>
        private void Filter_FilterChanged(IDynamicGridColumnFilter filter)
        {
            AddRows(Parent.Data.Rows, true);
            Parent.UIFilterChanged(this);
        }

        /// <summary>
        /// A row passes only if every column filter the parent supplies accepts it; columns without
        /// a filter, or no columns at all, let it through.
        /// </summary>
        private bool FilterRow(CoreRow row)
        {
            foreach (var column in ColumnList)
            {
                var filter = Parent.GetColumnFilter(column);
                if (filter != null && !filter.FilterRow(row))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps every row that passes FilterRow together with all of its ancestors and
        /// descendants, in input order. Example: root A with child B and grandchild C, where only B
        /// matches: the first pass adds A as an ancestor and C as a descendant, the next pass adds
        /// nothing and the loop stops, so A, B and C are all returned.
        /// </summary>
        private IEnumerable<CoreRow> FilterRows(IEnumerable<CoreRow> rows)
        {
            var items = rows.Select(x => new TreeRowKeys<CoreRow, TKey, TKey>(x, GetIDKey(x), GetParentKey(x))).ToArray();

            // Dictionary keys can't be null, so a null key is replaced by this sentinel object.
            // Two rows with the same ID make ToDictionary throw.
            var nullKey = new object();
            var itemsByID = items.ToDictionary(x => (object)x.ID ?? nullKey);

            var level = items.Where(x => FilterRow(x.Row)).ToHashSet();

            // Rows that pass the filters, together with all of their ancestors and descendants, are kept.
            var ancestors = level.ToHashSet();
            // ancestors grows upward from the matching rows one level per pass; descendants takes
            // any row whose parent is already in it. The loop ends after a pass that adds to
            // neither set.
            var descendants = level.ToHashSet();

            var changed = true;
            while (changed)
            {
                changed = false;

                var parents = new HashSet<TreeRowKeys<CoreRow, TKey, TKey>>();
                foreach (var item in level)
                {
                    if (itemsByID.TryGetValue((object)item.Parent ?? nullKey, out var parent))
                    {
                        changed |= ancestors.Add(parent);
                        parents.Add(parent);
                    }
                }

                foreach (var item in items)
                {
                    if (itemsByID.TryGetValue((object)item.Parent ?? nullKey, out var parent) && descendants.Contains(parent))
                        changed |= descendants.Add(item);
                }

                // Only the newly found parents are walked in the next pass.
                level = parents;
            }

            return items.Where(x => ancestors.Contains(x) || descendants.Contains(x)).Select(x => x.Row);
        }

        /// <summary>
        /// Adds a filter button to the header only when row filtering is on, the parent can filter,
        /// and the column has a filter. Header alignment is set to Stretch so the two-column grid
        /// fills the cell, the original alignment moves to the content, and the button sits in the
        /// auto-width column on the right.
        /// </summary>
        private void SetFilterUIButton(TreeGridColumn gridColumn, DynamicColumnBase column)
        {
            if (!Parent.Options.FilterRows || !Parent.CanFilter()) return;

            var filter = Parent.GetColumnFilter(column);
            if (filter == null) return;
            
            var vertical = column is DynamicActionColumn col && col.VerticalHeader &&
                           !col.HeaderText.IsNullOrWhiteSpace();

            var origAlignment = gridColumn.HorizontalHeaderContentAlignment;
            gridColumn.HorizontalHeaderContentAlignment = HorizontalAlignment.Stretch;

            gridColumn.HeaderTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                var grid = new Grid();
                grid.AddColumn(GridUnitType.Star);
                grid.AddColumn(GridUnitType.Auto);
                var content = new ContentControl()
                {
                    HorizontalAlignment = origAlignment,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A binding with no path shows the header's data context as the content.
                content.SetBinding(ContentControl.ContentProperty, new Binding());
                grid.AddChild(content, 0, 0, 1, 1);
            
                var ui = new DynamicGridColumnFilterUIButton(filter);
                grid.AddChild(ui, 0, 1, 1, 1);
                if (vertical)
                {
                    // Vertical headers rotate the button to match the rotated text and let the
                    // text stretch.
                    ui.LayoutTransform = new RotateTransform(90);
                    content.HorizontalAlignment = HorizontalAlignment.Stretch;
                }

                return grid;
            });
        }
        
        #endregion

        #region Grid Initialisation

        /// <summary>
        /// At most one entry per column that defines a summary; cleared and rebuilt by
        /// RefreshColumns.
        /// </summary>
        private List<Summary> Summaries;

        /// <summary>
        /// An action column's position in ActionColumns gives its mapping name "[_ActionColumnN]".
        /// The brackets make the binding path an indexer on the node for the inner table column
        /// "_ActionColumnN" that RefreshData creates, so the indices must stay aligned.
        /// </summary>
        private void LoadActionColumn(DynamicActionColumn column)
        {
            var index = ActionColumns.Count;
            var columnname = $"[_ActionColumn{index}]";
            ActionColumns.Add(column);

            var summary = column.Summary();
            if (summary != null)
            {
                var s = new Summary(column, summary, null, null);
                Summaries.Add(s);
            }
            
            // Image columns bind an Image to the computed value, sized to the row height less 8
            // when each cell is created; a width of 0 makes the column one row height wide.
            if (column is DynamicImageColumn)
            {
                TreeGridTemplateColumn templateCol = new TreeGridTemplateColumn();
                templateCol.CellTemplateSelector = new TemplateColumnSelector(this, row =>
                {
                    var image = new Image();
                    image.Width = _tree.RowHeight - 8;
                    image.Height = _tree.RowHeight - 8;
                    image.SetBinding(Image.SourceProperty, new Binding(columnname));
                    return image;
                });
                templateCol.AllowEditing = false;
                templateCol.UpdateTrigger = UpdateSourceTrigger.Explicit;
                templateCol.Width = column.Width == 0 ? _tree.RowHeight : column.Width;
                templateCol.Padding = new Thickness(4);
                templateCol.ColumnSizer = TreeColumnSizer.None;

                templateCol.HeaderText = column.HeaderText;
                templateCol.MappingName = columnname;

                ApplyFilterStyle(templateCol, false, true);
                SetFilterUIButton(templateCol, column);

                templateCol.ShowToolTip = column.ToolTip != null;
                templateCol.ShowHeaderToolTip = column.ToolTip != null;
                
                var headerStyle = GetHeaderCellStyle(column);
                headerStyle.Setters.Add(new EventSetter(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HeaderCell_LeftMouseButtonEvent)));
                headerStyle.Setters.Add(new EventSetter(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(HeaderCell_RightMouseButtonEvent)));
                templateCol.HeaderStyle = headerStyle;
                
                _tree.Columns.Add(templateCol);
                ColumnList.Add(column);
            }
            else if (column is DynamicTextColumn textcol)
            {
                // Text action columns wrap their text and are neither editable nor sortable.
                var textCol = new TreeGridTextColumn();
                textCol.TextWrapping = TextWrapping.WrapWithOverflow;
                textCol.TextAlignment = DynamicGridUtils.TextAlignment(textcol.Alignment ,typeof(string));
                textCol.AllowEditing = false;
                textCol.AllowSorting = false;
                textCol.UpdateTrigger = UpdateSourceTrigger.Explicit;
                textCol.MappingName = columnname;
                textCol.Width = column.Width;
                textCol.ColumnSizer = TreeColumnSizer.None;

                textCol.HeaderText = column.HeaderText;

                textCol.ShowHeaderToolTip = column.ToolTip != null;

                ApplyFilterStyle(textCol, false, true);
                SetFilterUIButton(textCol, column);

                var headerStyle = GetHeaderCellStyle(column);
                headerStyle.Setters.Add(new EventSetter(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HeaderCell_LeftMouseButtonEvent)));
                headerStyle.Setters.Add(new EventSetter(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(HeaderCell_RightMouseButtonEvent)));

                textCol.HeaderStyle = headerStyle;
                
                _tree.Columns.Add(textCol);
                ColumnList.Add(column);
            }

            else if (column is DynamicTemplateColumn templatecol)
            {
                // Template action columns build their own element per row through
                // TemplateColumnSelector, which hands the delegate the source row.
                var templateCol = new TreeGridTemplateColumn();
                templateCol.CellTemplateSelector = new TemplateColumnSelector(this, templatecol.Template);
                templateCol.AllowEditing = false;
                templateCol.UpdateTrigger = UpdateSourceTrigger.Explicit;
                templateCol.Width = templatecol.Width;
                templateCol.ColumnSizer = TreeColumnSizer.None;
                templateCol.HeaderText = column.HeaderText;

              
                templateCol.AllowSorting = false;
                templateCol.ShowToolTip = false;
                templateCol.ShowHeaderToolTip = false;
                templateCol.MappingName = columnname;

                ApplyFilterStyle(templateCol, false, true);
                SetFilterUIButton(templateCol, column);

                var headerStyle = GetHeaderCellStyle(column);
                headerStyle.Setters.Add(new EventSetter(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(HeaderCell_LeftMouseButtonEvent)));
                headerStyle.Setters.Add(new EventSetter(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(HeaderCell_RightMouseButtonEvent)));
                templateCol.HeaderStyle = headerStyle;
                
                _tree.Columns.Add(templateCol);
                ColumnList.Add(column);
                
            }
        }
        
        /// <summary>
        /// The parent may swap the editor first. When no editor column can be created the column is
        /// left out of both the tree and ColumnList, which keeps their indices aligned.
        /// </summary>
        private void LoadDataColumn(DynamicGridColumn column)
        {
            column.Editor = Parent.CustomiseEditor(column, column.Editor);

            if (this.CreateEditorColumn<T>(column, out var editorColumn))
            {
                if (editorColumn is IDynamicGridEditorColumn<T> editor)
                {
                    // The entity is read when asked for, so editors see the object of the edit in
                    // progress, or null between edits.
                    editor.GetEntity = () => _editingObject?.Object;
                    editor.EntityChanged += DoEntityChanged;
                }

                var gridColumn = editorColumn.CreateTreeGridColumn();

                var summary = editorColumn.Summary();
                if (summary != null)
                    Summaries.Add(new Summary(column, summary, null, null));

                ApplyFilterStyle(gridColumn, editorColumn.Filtered, false);
                
                var headerStyle = GetHeaderCellStyle(column);
                gridColumn.HeaderStyle = headerStyle;
                SetFilterUIButton(gridColumn, column);

                var style = new Style();

                // In direct edit mode cells get fixed colors: light yellow where the editor allows
                // direct editing, white smoke where editing is blocked. The first data column
                // loaded also sets the expander cell's style.
                if (Parent.IsDirectEditMode())
                {
                    if (column.Editor == null || !editorColumn.Editable || !column.Editor.Editable.IsDirectEditable())
                    {
                        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.WhiteSmoke)));
                        gridColumn.AllowEditing = false;
                    }
                    else
                    {
                        style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.LightYellow)));
                        gridColumn.AllowEditing = true;
                    }

                    style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
                    if (ColumnList.Count == 0)
                        _tree.ExpanderCellStyle = style;
                }
                else
                {

                    // Outside direct edit mode each style property binds with no path, so the
                    // converter gets the row's node and asks the overridable Get hooks for that
                    // row and column.
                    style.Setters.Add(new Setter(Control.BackgroundProperty, new Binding()
                    {
                        Converter = CellBackgroundConverter,
                        ConverterParameter = new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue)
                    }));
                    style.Setters.Add(new Setter(Control.ForegroundProperty, new Binding()
                    {
                        Converter = CellForegroundConverter,
                        ConverterParameter = new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue)
                    }));
                    style.Setters.Add(new Setter(Control.FontSizeProperty, new Binding()
                    {
                        Converter = CellFontSizeConverter,
                        ConverterParameter = new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue)
                    }));
                    style.Setters.Add(new Setter(Control.FontStyleProperty, new Binding()
                    {
                        Converter = CellFontStyleConverter,
                        ConverterParameter = new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue)
                    }));
                    style.Setters.Add(new Setter(Control.FontWeightProperty, new Binding()
                    {
                        Converter = CellFontWeightConverter,
                        ConverterParameter = new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue)
                    }));

                    gridColumn.CellStyle = style;

                    if (ColumnList.Count == 0)
                        _tree.ExpanderCellStyle = style;
                }

                _tree.Columns.Add(gridColumn);
                ColumnList.Add(column);
                
                // Extra columns the editor needs are loaded by the parent as hidden columns.
                foreach (var extra in editorColumn.ExtraColumns)
                    Parent.AddHiddenColumn(extra);
            }
        }

        /// <summary>
        /// One stacked header row per grouping. Each group spans from its start column to its end
        /// column by ColumnList index, with the start pushed past the previous group's end so
        /// groups never overlap: groups over columns 0-2 and 1-4 become 0-2 and 3-4. A missing end
        /// column makes the group one column wide.
        /// </summary>
        private void LoadStackedHeaders(DynamicGridColumnGroupings groupings)
        {
            _tree.StackedHeaderRows.Clear();
            foreach (var grouping in groupings)
            {
                var row = new StackedHeaderRow();
                var minCol = 0;
                foreach (var group in grouping.Groups)
                {
                    var start = Math.Max(minCol, ColumnList.IndexOf(group.StartColumn));
                    var end = Math.Max(start, ColumnList.IndexOf(group.EndColumn));

                    if (end < start)
                    {
                        minCol = end + 1;
                        continue;
                    }

                    var cols = Enumerable.Range(start, end - start + 1).Select(i => _tree.Columns[i]).ToArray();
                    var col = new StackedColumn()
                    {
                        HeaderText = group.Header,
                        ChildColumns = string.Join(',', cols.Select(x => x.MappingName))
                    };
                    row.StackedColumns.Add(col);
                    minCol = end + 1;
                }
                _tree.StackedHeaderRows.Add(row);
            }

            if (groupings.Count > 0)
            {
                // The custom renderer is registered only when there are stacked headers, replacing
                // any earlier one.
                _tree.CellRenderers.Remove("StackedHeader");
                _tree.CellRenderers.Add("StackedHeader",new StackedHeaderRenderer());
            }
        }

        /// <summary>
        /// Detaches the items source, rebuilds all columns inside a suspend and resume, and
        /// restores saved filters. Action column indices restart at zero because ActionColumns is
        /// cleared, so data must be loaded again with RefreshData afterwards.
        /// </summary>
        public void RefreshColumns(IEnumerable<DynamicColumnBase> columns, DynamicGridColumnGroupings groupings)
        {
            _tree.ItemsSource = null;

            _tree.Columns.Suspend();

            ColumnList.Clear();
            _tree.Columns.Clear();
            Summaries.Clear();
            ActionColumns.Clear();

            foreach (var column in columns)
            {
                var filter = Parent.GetColumnFilter(column);
                // The handler is removed before it is added, so a filter reused across rebuilds
                // keeps a single subscription.
                if (filter != null)
                {
                    // The handler is removed before it is added, so a filter reused across
                    // rebuilds keeps a single subscription.
                    filter.FilterChanged -= Filter_FilterChanged;
                    filter.FilterChanged += Filter_FilterChanged;
                }

                if (column is DynamicActionColumn actionColumn)
                {
                    LoadActionColumn(actionColumn);
                }
                else if (column is DynamicGridColumn dataColumn)
                {
                    LoadDataColumn(dataColumn);
                }
            }
            
            LoadStackedHeaders(groupings);

            _tree.Columns.Resume();
            _tree.RefreshColumns();

            
            // Saved predicates are reapplied to columns that still exist by mapping name; entries
            // for columns that are gone are discarded.
            foreach (var key in FilterPredicates.Keys.ToArray())
            {
                if (_tree.Columns.Any(x => string.Equals(x.MappingName, key)))
                {
                    var o = Serialization.Deserialize<List<FilterPredicate>>(FilterPredicates[key]);

                    foreach (var pred in o)
                    {
                        _tree.Columns[key].FilterPredicates.Add(pred);
                    }
                }
                else FilterPredicates.Remove(key);
            }

            ResizeColumns(_tree, _tree.ActualWidth - 2, _tree.ActualHeight - 2);
        }

        /// <summary>
        /// Skipped when the parent has no data or the width isn't positive. Sizes at or below zero
        /// become NaN width with auto sizing, other sizes are fixed: sizes 0, 120 and -5 give auto,
        /// 120 and auto. The summary row is rebuilt afterwards because it copies column widths.
        /// </summary>
        private void ResizeColumns(SfTreeGrid grid, double width, double height)
        {
            if (Parent.Data == null || width <= 0) return;
            
            grid.Dispatcher.BeginInvoke(() =>
            {
                
                foreach (var (i, size) in this.CalculateColumnSizes(width, false))
                {
                    var s = Math.Max(0, size);
                    _tree.Columns[i].Width = s.IsEffectivelyEqual(0) ? double.NaN : s;
                    _tree.Columns[i].ColumnSizer = s.IsEffectivelyEqual(0) ? TreeColumnSizer.Auto : TreeColumnSizer.None;
                }

                _tree.TreeGridColumnSizer.Refresh();

                RebuildSummaryRow();
            });
        }

        #endregion

        #region Styling

        /// <summary>
        /// On Escape the pending direct edit is cancelled and false is returned without calling the
        /// base handler; every other key goes to the base controller.
        /// </summary>
        private class TreeGridSelectionControllerExt : TreeGridRowSelectionController
        {
            private DynamicGridTreeUIComponent<T, TKey> Grid;

            public TreeGridSelectionControllerExt(SfTreeGrid treeGrid, DynamicGridTreeUIComponent<T, TKey> grid) : base(treeGrid)
            {
                this.Grid = grid;
            }

            public override bool HandleKeyDown(KeyEventArgs args)
            {
                if (args.Key == Key.Escape)
                {
                    Grid.CancelEdit();
                    return false;
                }

                return base.HandleKeyDown(args);
            }
        }

        /// <summary>
        /// Turns the node a cell is bound to into its source row and asks a styling hook for a
        /// value. It returns UnsetValue when there is no row or the parameter is of the wrong type,
        /// and the parameter's default when the hook returns null; failures in the row lookup count
        /// as no row.
        /// </summary>
        private class CellStyleConverter<TValue> : IValueConverter
        {
            private readonly DynamicGridTreeUIComponent<T, TKey> _component;

            private readonly Func<CoreRow, DynamicColumnBase, TValue> _converter;

            public CellStyleConverter(DynamicGridTreeUIComponent<T, TKey> component, Func<CoreRow, DynamicColumnBase, TValue> converter)
            {
                _component = component ?? throw new ArgumentNullException(nameof(component));
                _converter = converter ?? throw new ArgumentNullException(nameof(converter));
            }

            private CoreRow GetRow(object item)
            {
                try
                {
                    if (item is CoreTreeNode<TKey> node)
                    {
                        return _component.GetRow(node);
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var row = GetRow(value);

                if (row == null) return DependencyProperty.UnsetValue;

                if (parameter is not DynamicGridCellStyleParameters args) return DependencyProperty.UnsetValue;

                var result = _converter(row, args.Column);
                if (result == null) return args.DefaultValue;

                return result;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        private class StackedHeaderRenderer : TreeGridStackedHeaderCellRenderer
        {
            private Style Style;
            
            public StackedHeaderRenderer() : base()
            {
                // Stacked header cells share this style: gray, black text, size 12, no border and
                // a one-unit right and bottom margin, matching the action column headers.
                var style = new Style(typeof(TreeGridStackedHeaderCell));
                style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
                style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
                style.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
                style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 1, 1)));
                Style = style;
            }
            
            public override void OnInitializeEditElement(TreeDataColumnBase dataColumn, TreeGridStackedHeaderCell uiElement, object dataContext)
            {
                uiElement.Style = Style;
                base.OnInitializeEditElement(dataColumn, uiElement, dataContext);
            }
        }

        public partial class TemplateColumnSelector : DataTemplateSelector
        {
            public Func<CoreRow, FrameworkElement> DataTemplate { get; init; }

            public DynamicGridTreeUIComponent<T, TKey> Parent { get; init; }

            /// <summary>
            /// Builds a new template for each call around the delegate and the node's source row;
            /// items that aren't nodes or have no mapped row get no template.
            /// </summary>
            public override DataTemplate SelectTemplate(object item, DependencyObject container)
            {
                if (item is not CoreTreeNode<TKey> node) return null;
                
                var row = Parent.MapRow(node.Row);
                if (row == null) return null;
                
                return TemplateGenerator.CreateDataTemplate(() => DataTemplate(row));
            }
        }
        
        private partial class Summary
        {
            public DynamicColumnBase Column { get; set; }

            public IDynamicGridSummary SummaryDefinition { get; set; }

            public SummaryCellControl Control { get; set; }

            /// <summary>
            /// Data holds the last computed result and Control the cell showing it;
            /// CalculateSummary updates both, and RebuildSummaryRow sets Control.
            /// </summary>
            public object Data { get; set; }
        }

        protected class SummaryCellControl : ContentControl
        {
            /// <summary>
            /// The template binds a border's brush, thickness, background and padding, and the
            /// presenter's alignment, to the control's own properties, so the setters from
            /// GetSummaryCellStyle take effect.
            /// </summary>
            public SummaryCellControl()
            {
                var template = new ControlTemplate(typeof(ContentControl));
                var border = new FrameworkElementFactory(typeof(Border));
                
                WPFUtils.Bind<ContentControl, Brush>(border, Border.BorderBrushProperty, x => x.BorderBrush, null, BindingMode.Default);
                WPFUtils.Bind<ContentControl, Thickness>(border, Border.BorderThicknessProperty, x => x.BorderThickness, null, BindingMode.Default);
                
                WPFUtils.Bind<ContentControl, Brush>(border, Border.BackgroundProperty, x => x.Background, null, BindingMode.Default);
                WPFUtils.Bind<ContentControl, Thickness>(border, Border.PaddingProperty, x => x.Padding, null, BindingMode.Default);
                
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                WPFUtils.Bind<ContentControl, HorizontalAlignment>(content, HorizontalAlignmentProperty, x => x.HorizontalContentAlignment, null, BindingMode.Default);
                WPFUtils.Bind<ContentControl, VerticalAlignment>(content, VerticalAlignmentProperty, x => x.VerticalContentAlignment, null, BindingMode.Default);

                border.AppendChild(content);
                template.VisualTree = border;
                Template = template;
            }
        }

        #endregion

        #region Data Binding

        /// <summary>
        /// Replaced by every RefreshData and null until the first one.
        /// </summary>
        public CoreTreeNodes<TKey> Nodes { get; set; }

        /// <summary>
        /// Hides the summary row during the reload; RefreshData shows it again when summaries
        /// exist.
        /// </summary>
        public void BeforeRefresh()
        {
            if (_summaryRow != null) _summaryRow.Visibility = Visibility.Collapsed;
            _tree.SelectionForeground = GetCellSelectionForegroundBrush();
            _tree.SelectionBackground = GetCellSelectionBackgroundBrush();
        }

        /// <summary>
        /// The inner table holds the source columns plus one column per action column, BitmapImage
        /// for image columns and string otherwise. Every row kept by FilterRows is copied, mapped
        /// in _rowMap and added to a fresh node set under its keys before the tree is bound to it.
        /// </summary>
        public void RefreshData(CoreTable data)
        {
            var nodes = new CoreTreeNodes<TKey>(NullKey);

            _rowMap.Clear();

            _innerTable = new CoreTable();
            _innerTable.LoadColumns(data.Columns);
            
            for (var i = 0; i < ActionColumns.Count; i++)
            {
                _innerTable.Columns.Add(new CoreColumn()
                {
                    ColumnName = $"_ActionColumn{i}",
                    DataType = ActionColumns[i] is DynamicImageColumn ? typeof(BitmapImage) : typeof(string)
                });
            }
            
            foreach (var row in FilterRows(data.Rows))
            {
                var innerRow = _innerTable.NewRow();

                ProcessRow(innerRow, row);

                _innerTable.Rows.Add(innerRow);
                _rowMap[innerRow] = row;
                nodes.Add(GetIDKey(row), GetParentKey(row), innerRow);
            }
            
            // Attached to the new node set only, so edits on rows loaded here reach
            // Nodes_ColumnChanged.
            nodes.ColumnChanged += Nodes_ColumnChanged;

            Nodes = nodes;
            
            _tree.ItemsSource = nodes.Nodes;

            if (_summaryRow != null && Summaries.Count > 0) _summaryRow.Visibility = Visibility.Visible;
            
            CalculateSummaries();
            CalculateRowHeight();
            // This call takes one unit off the width and none off the height, unlike the other
            // ResizeColumns calls.
            ResizeColumns(_tree, _tree.ActualWidth - 1, _tree.ActualHeight);
            UpdateRecordCount();
        }

        /// <summary>
        /// Does nothing before the first RefreshData. _invalidating stays set while rows load so
        /// node changes aren't taken as user edits. FilterRows sees only the rows passed in, so
        /// ancestors or descendants from earlier batches don't help keep a row.
        /// </summary>
        private void AddRows(IEnumerable<CoreRow> rows, bool clearRows)
        {
            if (_innerTable == null) return;

            _invalidating = true;
            
            if (clearRows)
            {
                _innerTable.Rows.Clear();
                Nodes.Clear();
                _rowMap.Clear();
            }

            foreach (var row in FilterRows(rows))
            {
                var innerRow = _innerTable.NewRow();

                ProcessRow(innerRow, row);

                _innerTable.Rows.Add(innerRow);
                _rowMap[innerRow] = row;
                Nodes.Add(GetIDKey(row), GetParentKey(row), innerRow);
            }

            CalculateSummaries();
            CalculateRowHeight();
            UpdateRecordCount();

            _invalidating = false;
        }

        public void AddPage(IEnumerable<CoreRow> page)
        {
            // Appends to the rows already loaded instead of replacing them.
            AddRows(page, false);
        }
        
        /// <summary>
        /// Copies the source values, then stores each action column's computed value under
        /// "_ActionColumnN", where N is the column's index in ActionColumns.
        /// </summary>
        private void ProcessRow(CoreRow innerRow, CoreRow row)
        {
            innerRow.LoadValues(row.Values);
            for (var i = 0; i < ActionColumns.Count; i++)
            {
                var col = ActionColumns[i];
                innerRow[$"_ActionColumn{i}"] = col.Data(row);
            }
        }
        
        /// <summary>
        /// Spreads the available height over all loaded rows and clamps it. Example: height 602, no
        /// padding, 10 rows gives (602 - 2) / 10 = 60, clamped to 30 with the default limits, or
        /// left at 60 when the maximum is 80. If the minimum exceeds the maximum, the minimum wins.
        /// </summary>
        private void CalculateRowHeight()
        {
            if (_innerTable != null && _innerTable.Rows.Count > 0)
            {
                var rowheight = (_tree.ActualHeight - (_tree.Padding.Top + _tree.Padding.Bottom) - 2) / _innerTable.Rows.Count;
                _tree.RowHeight = Math.Max(Math.Min(rowheight, MaxRowHeight), MinRowHeight);
            }
        }

        private void UpdateRecordCount()
        {
            // Uses the view's node count, which reflects filtering, and the parent's total row
            // count when the tree has no view.
            var count = _tree.View != null ? _tree.View.Nodes.Count : Parent.Data.Rows.Count;
            Parent.UpdateRecordCount(count);
        }

        /// <summary>
        /// Recopies the source row into its inner row and refreshes the node's display, then
        /// updates summaries; _invalidating stops these writes from counting as user edits.
        /// </summary>
        public void InvalidateRow(CoreRow row)
        {
            _invalidating = true;
            var treenode = GetNode(row);
            if (treenode != null)
            {
                ProcessRow(treenode.Row, row);
                treenode.InvalidateData();
            }

            CalculateSummaries();
            _invalidating = false;
        }

        public void UpdateCell(CoreRow row, string column, object value)
        {
            var node = GetNode(row);

            if (node != null)
            {
                node[column] = value;
                node.InvalidateData();
            }
        }

        /// <summary>
        /// A data column copies its value from the source row; an action column recomputes its
        /// value under the name built from its index in ActionColumns.
        /// </summary>
        public void UpdateCell(CoreRow row, DynamicColumnBase column)
        {
            var node = GetNode(row);

            if (node != null)
            {
                switch (column)
                {
                    case DynamicGridColumn gridColumn:
                        node[gridColumn.ColumnName] = row[gridColumn.ColumnName];
                        break;
                    case DynamicActionColumn actionColumn:
                    {
                        var index = ActionColumns.IndexOf(actionColumn);
                        node[$"_ActionColumn{index}"] = actionColumn.Data(row);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies every value of the source row and every action column value onto the node, then
        /// refreshes its display; CancelEdit uses this to restore a node to its source values.
        /// </summary>
        public void UpdateRow(CoreRow row, CoreTreeNode<TKey> dataRow)
        {
            foreach (var (key, value) in row)
            {
                dataRow[key] = value;
            }
            
            for (var i = 0; i < ActionColumns.Count; i++)
            {
                dataRow[$"_ActionColumn{i}"] = ActionColumns[i].Data(row);
            }
            
            dataRow.InvalidateData();
        }

        public void UpdateRow(CoreRow row)
        {
            var treeRow = GetNode(row);
            if (treeRow != null)
            {
                UpdateRow(row, treeRow);
            }
        }

        public void ScrollIntoView(CoreRow row)
        {
            // Adds one to the row's index before asking the tree to scroll to it, keeping column
            // 0.
            _tree.ScrollInView(new Syncfusion.UI.Xaml.ScrollAxis.RowColumnIndex(row.Index + 1, 0));
        }
        #endregion

        #region Direct Editing & Events

        /// <summary>
        /// A period typed in a time span editor with the caret before position 2 moves the caret to
        /// position 3. In direct edit mode, Tab commits the cell, moves focus right and starts
        /// editing there, and Escape clears bChanged so the end of the edit writes nothing.
        /// </summary>
        private void _tree_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.OemPeriod)
            {
                if (e.OriginalSource is TimeSpanEdit ue && ue.SelectionStart < 2)
                {
                    ue.SelectionStart = 3;
                }
            }
            else if (e.Key == Key.Tab)
            {
                if (Parent.IsDirectEditMode())
                {
                    _tree.SelectionController.CurrentCellManager.EndEdit();
                    _tree.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
                    _tree.SelectionController.CurrentCellManager.BeginEdit();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {

                if (Parent.IsDirectEditMode())
                {
                    this.bChanged = false;
                }
            }
        }
        
        /// <summary>
        /// Holds the loaded entity, its source row and its node for the length of one direct edit.
        /// </summary>
        private class DirectEditingObject
        {
            public T Object { get; set; }
            public CoreRow Row { get; set; }

            public CoreTreeNode<TKey> Node { get; set; }

            public DirectEditingObject(T obj, CoreRow row, CoreTreeNode<TKey> node)
            {
                Object = obj;
                Row = row;
                Node = node;
            }
        }

        private DirectEditingObject _editingObject;

        /// <summary>
        /// Loads the entity only when no edit object exists; an existing one is returned unchanged,
        /// even when a different row is passed.
        /// </summary>
        private DirectEditingObject EnsureEditingObject(CoreRow row)
        {
            if (_editingObject == null)
                _editingObject = new DirectEditingObject(Parent.LoadItem(row), row, GetNode(row));
            return _editingObject;
        }

        /// <summary>
        /// Ignored outside an edit; otherwise passes the column change on with the entity and
        /// source row.
        /// </summary>
        private void DoEntityChanged(IDynamicColumnBase column, DynamicColumnEntityChangedEventArgs args)
        {
            if (_editingObject == null) return;
            Parent.EntityChanged(_editingObject.Object, _editingObject.Row, args.ColumnName, args.Changes);
        }
        
        /// <summary>
        /// Sends the updates for the edited entity to the parent; a failure is shown in an error
        /// window and the edit state is left as it is.
        /// </summary>
        private void UpdateData(string column, Dictionary<CoreColumn, object> updates)
        {
            if (_editingObject == null) return;

            var row = _editingObject.Row;

            try
            {
                Parent.UpdateData(_editingObject.Object, row, column, updates);
            }
            catch (Exception e)
            {
                ObmeLor.Wpf.MessageWindow.ShowError($"Error saving {typeof(T)}", e);
            }
        }

        /// <summary>
        /// Reads the edited value from the node and converts it to the data column's type; a null
        /// becomes that type's default, so an empty int cell writes 0.
        /// </summary>
        private void UpdateData(CoreTreeNode<TKey> node, int columnIndex)
        {
            var column = GetColumn(columnIndex);

            if (column is DynamicGridColumn gridcol)
            {
                var col = Parent.Data.Columns.FirstOrDefault(x => x.ColumnName.Equals(gridcol.ColumnName));
                if (col != null)
                {
                    var raw = node?[col.ColumnName];
                    if (raw == null)
                        raw = CoreUtils.GetDefault(col.DataType);
                    else
                        raw = CoreUtils.ChangeType(raw, col.DataType);

                    UpdateData(col.ColumnName, new Dictionary<CoreColumn, object> {{col, raw}});
                }
            }
        }

        #endregion

        #region TreeGridEvents

        /// <summary>
        /// Set while this component writes into nodes, so Nodes_ColumnChanged ignores those writes.
        /// </summary>
        private bool _invalidating;
        /// <summary>
        /// Set when the user changes a value during an edit; the end of the edit writes back and
        /// reports a change only when it is set.
        /// </summary>
        private bool bChanged;
        /// <summary>
        /// Starts an edit session for the row. A combo column with no items is filled from its
        /// lookup editor, cached per column name in _lookups, as pairs keyed by the first lookup
        /// column and showing "Display".
        /// </summary>
        private void _tree_CurrentCellBeginEdit(object sender, TreeGridCurrentCellBeginEditEventArgs e)
        {
            var row = GetRowFromIndex(e.RowColumnIndex.RowIndex);
            if (row == null) return;

            EnsureEditingObject(row);
            
            if (_tree.Columns[e.RowColumnIndex.ColumnIndex] is TreeGridComboBoxColumn combo)
            {
                if (combo.ItemsSource == null)
                {
                    if (GetColumn(e.RowColumnIndex.ColumnIndex) is DynamicGridColumn column)
                    {
                        var columnName = column.ColumnName;
                        if (column.Editor is ILookupEditor editor)
                        {
                            if (!_lookups.ContainsKey(columnName))
                                _lookups[columnName] = editor.Values(columnName);
                            combo.ItemsSource = _lookups[columnName].ToDictionary(_lookups[columnName].Columns[0].ColumnName, "Display", "");
                            combo.SelectedValuePath = "Key";
                            combo.DisplayMemberPath = "Value";
                        }
                    }
                }
            }

            bChanged = false;
        }

        /// <summary>
        /// Reacts only to changes on mapped rows in columns that are both grid columns and data
        /// columns. The column's summary is recomputed; checkbox changes are saved at once and end
        /// the edit session, and other changes during an edit set bChanged.
        /// </summary>
        private void Nodes_ColumnChanged(CoreTreeNode<TKey> node, string column)
        {
            if (_invalidating) return;

            var row = GetRow(node);
            if (row == null) return;

            var datacol = Parent.Data.Columns.FirstOrDefault(x => x.ColumnName.Equals(column));
            var col = ColumnList.OfType<DynamicGridColumn>().FirstOrDefault(x => x.ColumnName.Equals(column));

            if (col == null || datacol == null) return;

            CalculateSummary(col);

            if (col.Editor is CheckBoxEditor)
            {
                // Yes, it's checkbox.
                // Figure out the rows that need updating
                EnsureEditingObject(row);

                if (_editingObject != null)
                {
                    var newval = node[column];
                    _invalidating = true;
                    UpdateData(column, new Dictionary<CoreColumn, object>
                    {
                        {datacol, newval}
                    });
                    _invalidating = false;
                }
                _editingObject = null;
            }

            if (_editingObject != null) bChanged = true;
        }


        // This event is raised for ComboBoxes.
        private void _tree_CurrentCellDropDownSelectionChanged(object sender, CurrentCellDropDownSelectionChangedEventArgs e)
        {
            // Accepts only Tuple<object, string> options on data columns. The column name is split
            // at its last dot: "Customer.Code" gives prefix "Customer" and field "Code".
            var row = GetRowFromIndex(e.RowColumnIndex.RowIndex);
            if (row == null) return;

            EnsureEditingObject(row);

            if (_editingObject != null)
            {
                if (e.SelectedItem is not Tuple<object, string> option) return;
                
                if (GetColumn(e.RowColumnIndex.ColumnIndex) is not DynamicGridColumn column) return;

                var columnname = column.ColumnName;
                var update = new Dictionary<CoreColumn, object>();

                var lastIndex = columnname.LastIndexOf('.');

                string prefix;
                string field;

                if (lastIndex == -1)
                {
                    prefix = "";
                    field = columnname;
                }
                else
                {
                    prefix = columnname[..lastIndex];
                    field = columnname[(lastIndex + 1)..];
                }

                // Only lookup editors are handled; other editors leave the selection unsaved here.
                if (column.Editor is ILookupEditor editor)
                {
                    // We have set the value to be the internal value of the lookup.
                    var lookup = editor.Values(columnname);

                    // The lookup row whose field equals the chosen key is used, or a new blank row
                    // when none matches.
                    var newrow = lookup.Rows.FirstOrDefault(r => Equals(r[field], option.Item1)) ?? lookup.NewRow(true);

                    // Now to find columns in the original data set.
                    foreach (var c in lookup.Columns)
                    {
                        // Every lookup column present in the data under the same prefix is
                        // updated, so lookup columns ID, Code and Name write Customer.ID,
                        // Customer.Code and Customer.Name.
                        string columnname2 = string.IsNullOrWhiteSpace(prefix) ? c.ColumnName : string.Join(".", prefix, c.ColumnName);
                        var coldef2 = Parent.Data.Columns.FirstOrDefault(x => string.Equals(x.ColumnName, columnname2));
                        if (coldef2 != null)
                        {
                            update[coldef2] = newrow[c.ColumnName];
                        }
                    }

                    UpdateData(columnname, update);
                    bChanged = true;
                }
            }
        }

        /// <summary>
        /// Clears the edit state before ending the edit so the end-edit handler writes nothing,
        /// discards the cell's pending value, then restores the node from the untouched source row.
        /// </summary>
        private void CancelEdit()
        {
            var editingObject = _editingObject;
            bChanged = false;
            _editingObject = null;
            _tree.SelectionController.CurrentCellManager.EndEdit(false);
            if (editingObject != null) UpdateRow(editingObject.Row, editingObject.Node);
        }

        /// <summary>
        /// Writes the edited cell back only when a change was recorded, then reports it and clears
        /// the edit session in every case.
        /// </summary>
        private void _tree_CurrentCellEndEdit(object sender, CurrentCellEndEditEventArgs e)
        {
            if (_editingObject != null && bChanged)
                UpdateData(_editingObject.Node, e.RowColumnIndex.ColumnIndex);
            if (bChanged)
                Parent.DoChanged();
            bChanged = false;
            _editingObject = null;
        }

        #endregion

        #region Drop

        private void _tree_DragOver(object sender, DragEventArgs e)
        {
            // External drags are passed to the parent only when the grid accepts drops.
            if (!Parent.Options.DragTarget) return;
            Parent.DragOver(sender, e);
        }
        
        private void _tree_Drop(object sender, DragEventArgs e)
        {
            if (!Parent.Options.DragTarget) return;
            Parent.Drop(sender, e);
        }
        
        private void RowDragDropController_DragStart(object sender, TreeGridRowDragStartEventArgs e)
        {
            // Dragged nodes are mapped to source rows; unmapped ones are dropped.
            var rows = e.DraggingNodes.Select(node => MapRow((node.Item as CoreTreeNode<TKey>)?.Row)).NotNull().ToArray();

            Parent.DragStart(sender, rows);
        }

        private void RowDragDropController_DragOver(object sender, TreeGridRowDragOverEventArgs e)
        {
            // Blocks every drag within the tree while reordering is off, and drags from outside
            // sources always.
            if (!Parent.Options.ReorderRows)
            {
                // Stop any drag-drop activity within the component.
                e.Handled = true;
                return;
            }

            // Stop any drag-drop from external sources.
            if (e.IsFromOutSideSource)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Rows dropped above or below a target take the target's parent key and become its
        /// siblings. The parent then moves them to the target's index, or one past it for a drop
        /// below: target index 5 gives 5 above and 6 below. Unlike DropRowsAsChildren, no save call
        /// is made here.
        /// </summary>
        protected virtual void DropRows(DropPosition position, CoreTreeNode<TKey> targetNode, CoreRow[] rows)
        {
            var parentid = GetParentKey(targetNode.Row);

            var objects = rows.ToArray<T>();

            foreach (var obj in objects)
            {
                SetParent(obj, parentid);
            }

            Parent.UpdateRows(rows, objects);
            Parent.InvalidateGrid();
            Parent.MoveRows(rows, position == DropPosition.DropBelow ? targetNode.Row.Index + 1 : targetNode.Row.Index);
        }

        /// <summary>
        /// Rows dropped onto a target take its ID as their parent key, are saved, and the grid is
        /// invalidated; no move follows.
        /// </summary>
        protected virtual void DropRowsAsChildren(CoreTreeNode<TKey> targetNode, CoreRow[] rows)
        {
            var parentid = GetIDKey(targetNode.Row);

            var objects = rows.ToArray<T>();
            foreach (var obj in objects)
            {
                SetParent(obj, parentid);
            }

            Parent.SaveItems(objects);
            Parent.UpdateRows(rows, objects);
            Parent.InvalidateGrid();
        }

        /// <summary>
        /// Acts only when reordering is on, the drop is positioned, comes from within the tree,
        /// carries nodes and lands on a data node. Rows are sorted by source index so they keep
        /// their relative order.
        /// </summary>
        private void RowDragDropController_Dropped(object sender, TreeGridRowDroppedEventArgs e)
        {
            if (!Parent.Options.ReorderRows)
            {
                return;
            }

            if (e.DropPosition == DropPosition.None || e.IsFromOutSideSource)
                return;

            if (e.Data.GetData("Nodes") is not ObservableCollection<TreeNode> nodes) return;

            if (e.TargetNode.Item is not CoreTreeNode<TKey> targetNode) return;

            var rows = nodes.Select(x => MapRow((x.Item as CoreTreeNode<TKey>)?.Row)).NotNull().OrderBy(x => x.Index)
                .ToArray();

            if (e.DropPosition is DropPosition.DropAbove or DropPosition.DropBelow)
            {
                DropRows(e.DropPosition, targetNode, rows);
            }
            else if (e.DropPosition == DropPosition.DropAsChild)
            {
                DropRowsAsChildren(targetNode, rows);
            }
        }

        private void RowDragDropController_Drop(object sender, TreeGridRowDropEventArgs e)
        {
            // Swallows drops while reordering is off.
            if (!Parent.Options.ReorderRows) 
                e.Handled = true;
        }
        #endregion

        #region Summary Row

        /// <summary>
        /// Does nothing before Loaded has created the summary row. Builds one cell per tree column
        /// at that column's current width and links each summary to its cell so later recalculation
        /// updates it in place; widths are captured only here, which is why ResizeColumns calls it.
        /// </summary>
        private void RebuildSummaryRow()
        {
            if (_summaryRow == null) return;
            
            _summaryRow.RowDefinitions.Clear();
            _summaryRow.ColumnDefinitions.Clear();
            _summaryRow.Children.Clear();
            _summaryRow.AddRow().MinHeight = _tree.RowHeight;
            foreach (var (i, column) in _tree.Columns.WithIndex())
            {
                _summaryRow.AddColumn(column.ActualWidth);
                var content = new SummaryCellControl();

                var col = GetColumn(i);
                if (col != null)
                {
                    content.Style = GetSummaryCellStyle(col);

                    var sum = Summaries.FirstOrDefault(x => x.Column == col);
                    if (sum != null)
                    {
                        content.Content = sum.Data;
                        sum.Control = content;
                    }
                }

                _summaryRow.AddChild(content, 0, _summaryRow.ColumnDefinitions.Count - 1, 1, 1);
            }
        }

        private void CalculateSummaries()
        {
            foreach (var column in ColumnList)
            {
                CalculateSummary(column);
            }
        }

        /// <summary>
        /// Works over the view's nodes when a view exists, so filtered and collapsed rows are left
        /// out, and over all nodes otherwise. Count uses N0, so 1234 shows as "1,234" in an English
        /// culture. Sums add only values of the aggregate type and format them with the summary's
        /// format string, such as "N2". Custom summaries aggregate the source rows; template
        /// summaries return their own element; anything else gives null.
        /// </summary>
        private object CalculateSummaryData(IDynamicGridSummary summary, DynamicColumnBase column)
        {
            var nodes = _tree.View?.Nodes == null
                ? Nodes.Nodes
                : _tree.View.Nodes.Select(x => x.Item as CoreTreeNode<TKey>).NotNull();
            
            if (summary is DynamicGridCountSummary)
            {
                return string.Format("{0:N0}",nodes.Count());
            }
            else if (summary is DynamicGridSumSummary sumsummary)
            {
                if (column is DynamicGridColumn gridColumn)
                {
                    var values = nodes.Select(x => GetRow(x)).NotNull().Select(x => x[gridColumn.ColumnName]);
                    // Values of another type count as zero, so an int column summed as double
                    // gives 0.
                    object result = sumsummary.AggregateType switch
                    {
                        not null when sumsummary.AggregateType == typeof(double) => values.Sum(x => x is double val ? val : 0d),
                        not null when sumsummary.AggregateType == typeof(int) => values.Sum(x => x is int val ? val : 0),
                        not null when sumsummary.AggregateType == typeof(TimeSpan) => values.Aggregate(TimeSpan.Zero, (cur, x) => x is TimeSpan val ? cur + val : cur),
                        _ => null
                    };
                    
                    if (result != null) return string.Format("{0:" + sumsummary.Format + "}", result);
                }
            }
            else if (summary is DynamicGridCustomSummary customsummary)
            {
                var rows = nodes.Select(x => GetRow(x)).NotNull();
                var result = customsummary.Aggregate(rows);
                if (result != null)
                {
                    return string.Format("{0:" + customsummary.Format + "}", result);
                }
            } else if (summary is DynamicGridTemplateSummary templatesummary)
            {
                return templatesummary.Template();
            }

            return null;
        }

        /// <summary>
        /// Uses the first summary defined for the column and skips columns no longer in ColumnList;
        /// the result is stored and pushed into its cell when one exists.
        /// </summary>
        private void CalculateSummary(DynamicColumnBase column)
        {
            var (i, sum) = Summaries.WithIndex()
                .FirstOrDefault(x => x.Value.Column == column);
            if (sum == null) return;
            if (ColumnList.IndexOf(sum.Column) == -1) return;

            var result = CalculateSummaryData(sum.SummaryDefinition, column);

            sum.Data = result;
            
            if (sum.Control != null)
                sum.Control.Content = sum.Data;
        }

        /// <summary>
        /// Null until the tree's first Loaded creates it.
        /// </summary>
        private Grid _summaryRow;

        #endregion

        #region Data

        private readonly ContextMenu ColumnsMenu; // right click menu on columns
        private ContextMenu _menu; // right click menu on the grid (add/edit/copy/delete)
        private SfTreeGrid _tree;
        private bool _shownumbers;
        private bool _showHeader;
        private bool _autoSizeExpander;
        private DynamicTreeGridLines _gridLines;
        private double minRowHeight;
        private double maxRowHeight;
        /// <summary>
        /// Kept so a later Loaded can detach the previous scroll-sync handler.
        /// </summary>
        private ScrollChangedEventHandler _summaryScrollChangedHandler;
        private CellStyleConverter<Brush> CellBackgroundConverter;
        private CellStyleConverter<Brush> CellForegroundConverter;
        private CellStyleConverter<double?> CellFontSizeConverter;
        private CellStyleConverter<FontStyle?> CellFontStyleConverter;
        private CellStyleConverter<FontWeight?> CellFontWeightConverter;
        
        /// <summary>
        /// Serialized filter predicates by column mapping name, kept across column rebuilds.
        /// </summary>
        private readonly Dictionary<string, string> FilterPredicates;

        /// <summary>
        /// One entry per tree column at the same index; GetColumn and every index-based lookup
        /// depend on this.
        /// </summary>
        private readonly List<DynamicColumnBase> ColumnList;
        /// <summary>
        /// Position in this list gives each action column's inner table column name
        /// "_ActionColumnN".
        /// </summary>
        private List<DynamicActionColumn> ActionColumns;

        /// <summary>
        /// Maps each inner table row the tree shows to the source row it was copied from.
        /// </summary>
        private Dictionary<CoreRow, CoreRow> _rowMap;
        /// <summary>
        /// Holds the displayed copies of the source rows; null until the first RefreshData.
        /// </summary>
        private CoreTable _innerTable;
        /// <summary>
        /// Lookup tables by column name, filled the first time a combo column is edited.
        /// </summary>
        private readonly Dictionary<string, CoreTable> _lookups;

        #endregion
    }
}
