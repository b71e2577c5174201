/*
 * Lays out a day of timed items as blocks on a canvas, grouped side by side into columns.
 * ItemsSource and Columns changes rebuild the Block controls (RecreateBlocksList), while size, row
 * and time changes only re-run layout. Render computes each group's sub-columns, row height and
 * column width, then places blocks, headers, dividers and hour labels. Render caches those sizes
 * in _rowHeight, _colWidth and _colSpace, and TryGetBlockFromPosition reuses them to turn a
 * pointer position into a column and time slot. Pointer presses start a one-second timer: a
 * release before it fires raises BlockClicked, and otherwise BlockHeld fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Metadata;
using DynamicData.Binding;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Components;

public partial class CalendarView : UserControl
{

    /// <summary>
    /// Minimum pixel height of one row. Render stretches rows beyond this when the viewport is
    /// taller than all rows at this height.
    /// </summary>
    public static readonly StyledProperty<double> RowHeightProperty =
        AvaloniaProperty.Register<CalendarView, double>(nameof(RowHeight), 100);

    /// <summary>
    /// Lower bound for the width of one sub-column. Render widens sub-columns to fill the viewport
    /// when there is room.
    /// </summary>
    public double MinimumColumnWidth
    {
        get => GetValue(MinimumColumnWidthProperty);
        set => SetValue(MinimumColumnWidthProperty, value);
    }

    public static readonly StyledProperty<double> MinimumColumnWidthProperty =
        AvaloniaProperty.Register<CalendarView, double>(nameof(MinimumColumnWidth), 50);

    public double RowHeight
    {
        get => GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    /// <summary>
    /// Length of time one row covers. The day has 24 / RowInterval.TotalHours rows, so the default
    /// of one hour gives 24 rows and 30 minutes gives 48.
    /// </summary>
    public TimeSpan RowInterval
    {
        get => GetValue(RowIntervalProperty);
        set => SetValue(RowIntervalProperty, value);
    }

    public static readonly StyledProperty<TimeSpan> RowIntervalProperty =
        AvaloniaProperty.Register<CalendarView, TimeSpan>(nameof(RowInterval), TimeSpan.FromHours(1));

    /// <summary>
    /// Evaluated on each Block with the item as DataContext. The result is the key that groups
    /// items into columns, and items whose key is null are skipped.
    /// </summary>
    [AssignBinding]
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IBinding? ColumnMapping
    {
        get => GetValue(ColumnMappingProperty);
        set => SetValue(ColumnMappingProperty, value);
    }

    public static readonly StyledProperty<IBinding?> ColumnMappingProperty =
        AvaloniaProperty.Register<CalendarView, IBinding?>(
            nameof(ColumnMapping)
        );

    /// <summary>
    /// Bound to each Block's StartTime, read as a TimeSpan from the start of the day.
    /// </summary>
    [AssignBinding]
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IBinding? StartTimeMapping
    {
        get => GetValue(StartTimeMappingProperty);
        set => SetValue(StartTimeMappingProperty, value);
    }

    public static readonly StyledProperty<IBinding?> StartTimeMappingProperty =
        AvaloniaProperty.Register<CalendarView, IBinding?>(
            nameof(StartTimeMapping)
        );

    /// <summary>
    /// Bound to each Block's EndTime. The block's height comes from EndTime minus StartTime.
    /// </summary>
    [AssignBinding]
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IBinding? EndTimeMapping
    {
        get => GetValue(EndTimeMappingProperty);
        set => SetValue(EndTimeMappingProperty, value);
    }

    public static readonly StyledProperty<IBinding?> EndTimeMappingProperty =
        AvaloniaProperty.Register<CalendarView, IBinding?>(nameof(EndTimeMapping));


    /// <summary>
    /// When the collection raises CollectionChanged, every change rebuilds all blocks and re-runs
    /// layout.
    /// </summary>
    public IEnumerable ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly StyledProperty<IEnumerable> ItemsSourceProperty =
        AvaloniaProperty.Register<CalendarView, IEnumerable>(nameof(ItemsSource));

    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IDataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public static readonly StyledProperty<IDataTemplate?> ItemTemplateProperty =
        AvaloniaProperty.Register<CalendarView, IDataTemplate?>(nameof(ItemTemplate));

    public IDataTemplate? HeaderTemplate
    {
        get => GetValue(HeaderTemplateProperty);
        set => SetValue(HeaderTemplateProperty, value);
    }

    public static readonly StyledProperty<IDataTemplate?> HeaderTemplateProperty =
        AvaloniaProperty.Register<CalendarView, IDataTemplate?>(nameof(HeaderTemplate));

    /// <summary>
    /// When non-null, this fixes which groups appear and in what order. Items whose ColumnMapping
    /// key is not in it are dropped. When null, groups are created in the order their keys first
    /// appear among the items.
    /// </summary>
    public IEnumerable Columns
    {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public static readonly StyledProperty<IEnumerable> ColumnsProperty =
        AvaloniaProperty.Register<CalendarView, IEnumerable>(nameof(Columns));

    public bool ShowColumns
    {
        get => GetValue(ShowColumnsProperty);
        set => SetValue(ShowColumnsProperty, value);
    }

    public static readonly StyledProperty<bool> ShowColumnsProperty =
        AvaloniaProperty.Register<CalendarView, bool>(nameof(ShowColumns));

    /// <summary>
    /// Raised when a press on a block or empty cell is released within one second. Empty cells give
    /// null content and the cell's one-row time range.
    /// </summary>
    public event EventHandler<CalendarBlockEventArgs>? BlockClicked;

    /// <summary>
    /// Raised once a press has lasted one second without release. The release that follows does not
    /// raise BlockClicked.
    /// </summary>
    public event EventHandler<CalendarBlockEventArgs>? BlockHeld;

    /// <summary>
    /// Sub-column width from the last Render, reused by pointer hit-testing.
    /// </summary>
    private double _colWidth;
    /// <summary>
    /// Gap between column groups from the last Render, also used in hit-testing.
    /// </summary>
    private double _colSpace;
    /// <summary>
    /// Stretched row height from the last Render, used to map pointer Y back to a row.
    /// </summary>
    private double _rowHeight;

    /// <summary>
    /// Only ItemsSource and Columns trigger a rebuild. RowHeight, MinimumColumnWidth and
    /// RowInterval only re-run layout, and the static constructor registers no handler for the
    /// mappings or templates.
    /// </summary>
    static CalendarView()
    {

        ItemsSourceProperty.Changed.AddClassHandler<CalendarView>(ItemsSource_Changed);
        RowHeightProperty.Changed.AddClassHandler<CalendarView>(Render_Changed);
        MinimumColumnWidthProperty.Changed.AddClassHandler<CalendarView>(Render_Changed);
        RowIntervalProperty.Changed.AddClassHandler<CalendarView>(Render_Changed);
        ColumnsProperty.Changed.AddClassHandler<CalendarView>(Columns_Changed);
    }

    private static void Columns_Changed(CalendarView? view, AvaloniaPropertyChangedEventArgs args)
    {
        if (view == null)
            return;
        // Detaches from the old collection before rendering, so its later changes no longer
        // rebuild this view.
        if (args.OldValue is INotifyCollectionChanged oldCollection)
        {
            oldCollection.CollectionChanged -= view.ColumnsCollection_Changed;
        }

        view.Render(true);

        if (args.NewValue is INotifyCollectionChanged newCollection)
        {
            newCollection.CollectionChanged += view.ColumnsCollection_Changed;
        }
    }

    private void ColumnsCollection_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Render(true);
    }

    private static void Render_Changed(CalendarView? view, AvaloniaPropertyChangedEventArgs args)
    {
        if (view == null)
            return;
        view.Render();
    }

    /// <summary>
    /// Maps each column key to its group of blocks, using the key's own equality. Its enumeration
    /// order is used only for counting; display order comes from _columns.
    /// </summary>
    private Dictionary<object, Column> _blocks = new();
    /// <summary>
    /// Property subscriptions on the current blocks, disposed at the next rebuild so discarded
    /// blocks stop triggering renders.
    /// </summary>
    private List<IDisposable> _oldSubscriptions = new();
    /// <summary>
    /// Column keys in display order, holding the same keys as _blocks.
    /// </summary>
    private List<object> _columns = new();

    public CalendarView()
    {
        InitializeComponent();
        // Keeps the label strip aligned vertically and the header strip horizontally with the main
        // scrolled canvas.
        ScrollViewer.GetPropertyChangedObservable(ScrollViewer.OffsetProperty).Subscribe(x =>
        {
            LabelScroll.Offset = new Vector(0, ScrollViewer.Offset.Y);
            HeaderScroll.Offset = new Vector(ScrollViewer.Offset.X, 0);
        });
    }

    private static void ItemsSource_Changed(CalendarView? view, AvaloniaPropertyChangedEventArgs args)
    {
        if (view == null)
            return;
        if (args.OldValue is INotifyCollectionChanged oldCollection)
        {
            oldCollection.CollectionChanged -= view.Collection_Changed;
        }

        view.Render(true);

        // Reads the property rather than args.NewValue, which holds the same collection at this
        // point.
        if (view.ItemsSource is INotifyCollectionChanged newCollection)
        {
            newCollection.CollectionChanged += view.Collection_Changed;
        }
    }

    private void Collection_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Render(true);
    }

    /// <summary>
    /// Layout only, because row height and column width both depend on ScrollViewer.Bounds.
    /// </summary>
    private void Scroll_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Render();
    }

    /// <summary>
    /// Nothing is rebuilt until all three mappings are set, so the previous blocks and
    /// subscriptions stay in place until then. A null ItemsSource shows no items.
    /// </summary>
    private void RecreateBlocksList()
    {
        if (ColumnMapping is null)
            return;
        if (StartTimeMapping is null)
            return;
        if (EndTimeMapping is null)
            return;

        // Past this point the old blocks are discarded, so their time and column subscriptions
        // must not call Render again.
        foreach (var disposable in _oldSubscriptions)
            disposable.Dispose();
        _oldSubscriptions.Clear();

        _blocks.Clear();
        _columns.Clear();

        bool addColumn = true;
        if (Columns != null)
        {
            addColumn = false;
            foreach (var column in Columns)
            {
                if (column != null)
                {
                    // A duplicate key in Columns would make two headers share one group, so it
                    // throws instead.
                    if (!_blocks.TryAdd(column, new()))
                        throw new Exception($"Duplicate column {column} in Calendar");
                    _columns.Add(column);
                }
            }
        }

        foreach (var item in ItemsSource ?? Array.Empty<object>())
        {
            if (item == null) continue;

            // The mapping bindings resolve against DataContext = item. Block.Column can therefore
            // be read right after construction to choose the group.
            var block = new Block()
            {
                [!Block.ColumnProperty] = ColumnMapping,
                [!Block.StartTimeProperty] = StartTimeMapping,
                [!Block.EndTimeProperty] = EndTimeMapping,
                [DataContextProperty] = item,
                [!ContentTemplateProperty] = this[!ItemTemplateProperty],
                Content = item
            };

            // A non-null transparent brush makes the whole block rectangle receive pointer
            // presses, not just the drawn template content.
            block.Background = new SolidColorBrush(Colors.Transparent, 1);

            if (block.Column == null)
                continue;

            if (!_blocks.TryGetValue(block.Column, out var column))
            {
                // With an explicit Columns list, items for unknown keys are ignored instead of
                // adding a group.
                if (!addColumn)
                    continue;
                column = new();
                _blocks.Add(block.Column, column);
                _columns.Add(block.Column);
            }

            // Skip(1) drops the value each observable emits on subscription. A changed key needs a
            // full rebuild because the block moves groups, while a changed time only needs
            // re-layout.
            _oldSubscriptions.Add(block.GetObservable(Block.ColumnProperty).Skip(1).Subscribe(x => { Render(true); }));
            _oldSubscriptions.Add(block.GetObservable(Block.StartTimeProperty).Skip(1)
                .Subscribe(x => { UpdateBlock(block); }));
            _oldSubscriptions.Add(
                block.GetObservable(Block.EndTimeProperty).Skip(1).Subscribe(x => { UpdateBlock(block); }));

            // Pressed marks the event handled, so the canvas's empty-cell handling does not also
            // run for the same press.
            block.PointerPressed += Block_PointerPressed;
            block.PointerReleased += Block_PointerReleased;
            column.Blocks.Add(block);
        }
    }

    /// <summary>
    /// Column.Columns caches each group's sub-column layout. Clearing it forces
    /// RecalculateBlockPositionsForDay to run again for every group, which is needed whenever block
    /// times change.
    /// </summary>
    private void Render(bool itemsChanged = false, bool recalculatePositions = false)
    {
        if (itemsChanged)
            RecreateBlocksList();
        if (recalculatePositions)
        {
            foreach (var (_, column) in _blocks)
                column.Columns = null;
        }

        // Example: RowInterval 1h gives 24 rows. With RowHeight 100 and a viewport 3000 high,
        // rowHeight is max(100, 125) = 125.
        double rows = 24 / RowInterval.TotalHours;
        double rowHeight = Math.Max(RowHeight, ScrollViewer.Bounds.Height /
                                               rows); // Height of each row. We make it at least RowHeight but possibly more if space allows.

        // Blocks survive layout-only renders, so the canvas is emptied before they are added
        // again.
        Canvas.Children.Clear();

        Canvas.Height = rowHeight * rows; // The size of the main canvas (containing all the blocks)

        double colMin = MinimumColumnWidth; // Minimum width of each column
        const int colSpace = 1;

        int nCols = 0;
        foreach (var (_, column) in _blocks)
        {
            // Recomputed only when cleared. An empty group still yields one empty sub-column, so
            // nCols is at least the number of groups.
            column.Columns ??= RecalculateBlockPositionsForDay(column.Blocks);
            nCols += column.Columns.Count;
        }

        // Gaps sit only between groups. Example: width 601, three groups with six sub-columns in
        // total gives (601 - 2) / 6 ≈ 99.8 per sub-column, unless MinimumColumnWidth is larger.
        double colWidth =
            Math.Max((ScrollViewer.Bounds.Width - colSpace * (_blocks.Count - 1)) /
                     nCols, colMin);

        HeaderCanvas.Children.Clear();
        _rowHeight = rowHeight;
        _colWidth = colWidth;
        _colSpace = colSpace;

        // Tracks the smallest block Y to scroll to. MaxValue means no block was placed.
        double top = double.MaxValue;
        double left = 0;
        int i = 0;
        foreach (var column in _columns)
        {
            if (_blocks.TryGetValue(column, out var block))
            {
                var header = new ContentControl()
                {
                    [!ContentTemplateProperty] = this[!HeaderTemplateProperty],
                    Content = column,
                    Width = colWidth * block.Columns!.Count
                };
                Canvas.SetLeft(header, left);
                HeaderCanvas.Children.Add(header);

                header.SizeChanged += ContentControl_SizeChanged;

                // left advances one sub-column at a time. A block starts at its own sub-column and
                // spans NColumns of them to the right.
                foreach (var c in block.Columns)
                {
                    foreach (var b in c)
                    {
                        double y = GetRow(b.StartTime) * rowHeight;
                        top = Math.Min(y, top);

                        Canvas.SetTop(b, y);
                        Canvas.SetLeft(b, left);
                        // The 5-pixel floor keeps zero-length or reversed blocks visible.
                        b.Height = Math.Max((GetRow(b.EndTime) - GetRow(b.StartTime)) * rowHeight, 5);
                        b.Width = colWidth * b.NColumns;

                        Canvas.Children.Add(b);
                    }

                    left += colWidth;
                }

                // i counts placed groups, so dividers and colSpace gaps go between groups and
                // never after the last one.
                if (i < _blocks.Count - 1)
                {
                    var divider = new Rectangle()
                    {
                        Width = 0.75,
                        Height = Canvas.Height,
                        Fill = new SolidColorBrush(Colors.LightGray, 1)
                    };
                    Canvas.SetLeft(divider, left);
                    Canvas.Children.Add(divider);
                    // The header copy of the divider binds its height to the header canvas bounds,
                    // which are set from the tallest header.
                    divider = new Rectangle()
                    {
                        Width = 0.75,
                        [!HeightProperty] = HeaderCanvas.WhenValueChanged(x => x.Bounds).Select(x => x.Height)
                            .ToBinding(),
                        Fill = new SolidColorBrush(Colors.LightGray, 1)
                    };
                    Canvas.SetLeft(divider, left);
                    HeaderCanvas.Children.Add(divider);
                    left += colSpace;
                }

                i += 1;
            }
        }

        Canvas.Width = left;
        HeaderCanvas.Width = left;

        // Example: first block at 8:00 with rowHeight 100 gives top 800 and a vertical offset of
        // 750. The half-row margin uses the RowHeight property, not the stretched height.
        // Horizontal scroll resets to 0 either way.
        if (top == double.MaxValue)
            ScrollViewer.Offset = new Vector(0, 0);
        else
            ScrollViewer.Offset = new Vector(0,
                Math.Max(top - RowHeight /
                    2, 0)); // Scroll down to the first appointment of the day (or nearly to provide info from the previous hour)

        // Render each hour's line and label
        List<Control> newControls = new();
        LabelCanvas.Children.Clear();
        LabelCanvas.Height = Canvas.Height;

        // Starts one interval down, so a one-hour interval draws 01:00 to 23:00, with no line or
        // label at 00:00 or 24:00.
        double y1 = rowHeight;
        for (var hour = RowInterval; hour < TimeSpan.FromHours(24); hour += RowInterval)
        {
            var divider = new Rectangle()
            {
                Width = Canvas.Width,
                Height = 0.75,
                Fill = new SolidColorBrush(Colors.LightGray, 1)
            };
            Canvas.SetLeft(divider, 0);
            Canvas.SetTop(divider, y1);
            newControls.Add(divider);

            // The negative top margin lifts each label so it sits roughly on its line, not below
            // it.
            var tbl = new TextBlock()
            {
                Text = hour.ToString("hh\\:mm"),
                Margin = new Thickness(0, -5, 0, 0)
            }.WithClass("ExtraSmall");
            tbl.SizeChanged += Block_SizeChanged;

            Canvas.SetTop(tbl, y1);
            LabelCanvas.Children.Add(tbl);

            y1 += rowHeight;
        }

        // Inserting at the front puts the grid lines before the blocks among the canvas children,
        // so blocks draw over them.
        Canvas.Children.InsertRange(0, newControls);
    }

    /// <summary>
    /// Depends on sizes cached by the last Render. Example: y 250 with rowHeight 100 and a one-hour
    /// interval gives row 2, 02:00 to 03:00. Returns false when X lies past the last group.
    /// </summary>
    private bool TryGetBlockFromPosition(PointerEventArgs e, [NotNullWhen(true)] out object? column, out TimeSpan start, out TimeSpan end)
    {
        var p = e.GetPosition(Canvas);

        int row = (int)Math.Floor(p.Y / _rowHeight);
        start = RowInterval * row;
        end = RowInterval * (row + 1);

        if (start.TotalHours < 0)
            start = TimeSpan.Zero;
        // The last row's end is clamped to one tick before 24:00, so it stays within a single day.
        if (end.TotalHours >= 24)
            end = TimeSpan.FromHours(24).Subtract(TimeSpan.FromTicks(1));

        column = null;

        double x = p.X;
        foreach (var c in _columns)
        {
            if (_blocks.TryGetValue(c, out var col))
            {
                // Each group's hit width includes the gap after it. Example: colWidth 100 with
                // groups of 2 and 1 sub-columns: x 250 exceeds 201, leaving 49, which falls in the
                // second group's 101.
                double w = col.Columns!.Count * _colWidth + _colSpace;
                if (x < w)
                {
                    column = c;
                    break;
                }

                x -= w;
            }
        }

        return column != null;
    }

    /// <summary>
    /// Non-null only while a press is waiting to become a hold. ReleasedAction uses that to tell a
    /// click from a hold.
    /// </summary>
    private CancellationTokenSource? cts;

    private void PressedAction(Action onHeld)
    {
        // A new press cancels any pending hold from an earlier press.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        // The token is bound when the continuation is scheduled, so cancelling skips onHeld. The
        // continuation runs on the UI context captured here, so handlers can touch controls.
        Task.Delay(1000).ContinueWith(task =>
        {
            // Clearing cts first makes the following release do nothing, so a hold never also
            // produces a click.
            cts = null;
            onHeld();
        }, cts.Token, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void ReleasedAction(Action onRelease)
    {
        // cts is null after a hold has fired, or when no press is pending.
        if (cts != null)
        {
            cts.Cancel();
            onRelease();
        }
    }

    private void Block_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Block block)
            return;

        e.Handled = true;
        PressedAction(() => { BlockHeld?.Invoke(this, new(block.Content, block.Column, block.StartTime, block.EndTime)); });
    }

    private void Block_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Block block)
            return;

        e.Handled = true;
        ReleasedAction(() => { BlockClicked?.Invoke(this, new(block.Content, block.Column, block.StartTime, block.EndTime)); });
    }

    /// <summary>
    /// Presses on blocks are already handled, so this path gives null content and the time slot of
    /// the row under the pointer.
    /// </summary>
    private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!TryGetBlockFromPosition(e, out var column, out var start, out var end))
            return;
        PressedAction(() => { BlockHeld?.Invoke(this, new(null, column, start, end)); });
    }

    private void Canvas_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!TryGetBlockFromPosition(e, out var column, out var start, out var end))
            return;
        ReleasedAction(() => { BlockClicked?.Invoke(this, new(null, column, start, end)); });
    }

    private void ContentControl_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The Canvas panel does not size itself to its children, so its height is set to the
        // tallest header.
        HeaderCanvas.Height = HeaderCanvas.Children.Select(x => x.Bounds.Height).Max();
    }

    private void Block_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Sizes the label strip to its widest label for the same reason.
        LabelCanvas.Width = LabelCanvas.Children.Select(x => x.Bounds.Width).Max();
    }

    /// <summary>
    /// Converts a time of day to a fractional row index. Example: 9:30 with a one-hour interval is
    /// row 9.5.
    /// </summary>
    private double GetRow(TimeSpan time)
    {
        return time.TotalHours / RowInterval.TotalHours;
    }

    /// <summary>
    /// One column group. Blocks holds every block in it, and Columns holds their sub-column layout,
    /// with null meaning it must be recomputed.
    /// </summary>
    private class Column
    {
        public List<List<Block>>? Columns { get; set; }
        public List<Block> Blocks { get; set; } = new();
    }



    /// <summary>
    /// This algorithm solves the block-overlapping problem by keeping a sorted list.
    /// The blocks are placed in column*row
    /// </summary>
    private static List<List<Block>> RecalculateBlockPositionsForDay(List<Block> dayBlocks)
    {
        // The greedy pass below assumes dayBlocks is ordered by StartTime.
        dayBlocks.SortBy(x => x.StartTime);
        var newBlocks =
            new List<List<Block>>(); // List of each columnar division of blocks. Where possible we want to move blocks across the columns to minimise the width.
        {
            var nextBlocks =
                dayBlocks; // While there are blocks that haven't been recalculated, pull out as many columns as necessary.
            while (nextBlocks.Count > 0)
            {
                var captured = new List<Block>(nextBlocks.Count - 1);
                var col = new List<Block>(nextBlocks.Count);
                var colEnd = TimeSpan.MinValue;
                Block? last = null;
                // Each pass fills one sub-column, taking a block only if it starts at or after the
                // end of the block last taken. The rest are deferred to the next pass. Example: A
                // 9–10, B 9:30–11, C 10–10:30 gives [A, C] and then [B].
                foreach (var point in nextBlocks)
                {
                    if (last != null && point.StartTime < colEnd)
                    {
                        captured.Add(point);
                    }
                    else
                    {
                        col.Add(point);
                        colEnd = point.EndTime;
                        last = point;
                    }
                }

                newBlocks.Add(col);
                nextBlocks = captured;
            }
        }

        // For each column of blocks, check the next columns to see how many additional columns we can jump into.
        for (int i = 0; i < newBlocks.Count; i++)
        {
            foreach (var point in newBlocks[i])
            {
                int nColumns = -1;
                for (int j = i + 1; j < newBlocks.Count; j++) // Progressively check the next columns
                {
                    foreach (var possible in newBlocks[j])
                    {
                        // Strict comparisons mean blocks that only touch, where one ends when the
                        // other starts, do not count as overlapping.
                        if (point.StartTime < possible.EndTime && point.EndTime > possible.StartTime)
                        {
                            // Overlapping
                            nColumns = j - i;
                            break;
                        }
                    }

                    if (nColumns > -1) break;
                }

                point.NColumns =
                    nColumns > -1
                        ? nColumns
                        : newBlocks.Count - i; // No other columns were overlapping, so can occupy all remaining columns
            }
        }

        // A group with no blocks still gets one empty sub-column, so its header keeps a width.
        if (newBlocks.Count == 0)
            newBlocks.Add(new());
        return newBlocks;
    }

    /// <summary>
    /// Re-lays out every group, not only the one holding this block.
    /// </summary>
    private void UpdateBlock(Block block)
    {
        Render(recalculatePositions: true);
    }

    private class Block : ContentControl
    {
        public object? Column
        {
            get => GetValue(ColumnProperty);
            set => SetValue(ColumnProperty, value);
        }

        public static readonly StyledProperty<object?> ColumnProperty =
            AvaloniaProperty.Register<Block, object?>(nameof(Column));

        public TimeSpan StartTime
        {
            get => GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        public static readonly StyledProperty<TimeSpan> StartTimeProperty =
            AvaloniaProperty.Register<Block, TimeSpan>(nameof(StartTime));

        public TimeSpan EndTime
        {
            get => GetValue(EndTimeProperty);
            set => SetValue(EndTimeProperty, value);
        }

        public static readonly StyledProperty<TimeSpan> EndTimeProperty =
            AvaloniaProperty.Register<Block, TimeSpan>(nameof(EndTime));


        /// <summary>
        /// Number of sub-columns the block spans. It stays -1 until RecalculateBlockPositionsForDay
        /// runs.
        /// </summary>
        public int NColumns { get; set; } = -1;

        public Block()
        {
        }

        public override string ToString()
        {
            return $"Block({Column}: {StartTime:hh\\:mm} - {EndTime:hh\\:mm})";
        }
    }
}
