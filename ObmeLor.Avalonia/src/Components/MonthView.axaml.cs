/*
 * Draws a six-week month grid on a Canvas and lays each item from ItemsSource across it as a
 * horizontal bar, using bindings that read each item's start date, end date and colour. Property,
 * collection and size changes all go through Render, which merges them into one DoRender posted to
 * the UI thread. DoRender rebuilds the Block list only when items changed, then clears and redraws
 * the grid lines, weekday header, day cells, overflow badges and bar segments. Bars are split per
 * week row and stacked into levels, and a day with more bars than fit shows a red count badge that
 * opens a scaled-in popup listing all of that day's items. Pointer handlers share one cancellation
 * source, so a press raises a held event after one second, or a clicked event if it is released
 * sooner, and hit-testing and popup placement read the layout values that DoRender cached.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Reactive.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Styling;
using Avalonia.Threading;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using Color = Avalonia.Media.Color;

namespace ObmeLor.Avalonia.Components;

public partial class MonthView : UserControl
{
    /// <summary>
    /// Changing this value schedules a redraw through Render_Changed.
    /// </summary>
    public static readonly StyledProperty<double> MinimumBlockHeightProperty =
        AvaloniaProperty.Register<CalendarView, double>(nameof(MinimumBlockHeight), 15);

    public double MinimumBlockHeight
    {
        get { return GetValue(MinimumBlockHeightProperty); }
        set { SetValue(MinimumBlockHeightProperty, value); }
    }

    /// <summary>
    /// Binding applied to each Block's StartDate with the item as DataContext, so it is evaluated
    /// against each item rather than against this control.
    /// </summary>
    [AssignBinding]
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IBinding? StartDateMapping
    {
        get => GetValue(StartDateMappingProperty);
        set => SetValue(StartDateMappingProperty, value);
    }

    public static readonly StyledProperty<IBinding?> StartDateMappingProperty =
        AvaloniaProperty.Register<MonthView, IBinding?>(nameof(StartDateMapping));

    /// <summary>
    /// Same as StartDateMapping but for EndDate; the end day is inclusive, so a bar covers every
    /// day from start date through end date.
    /// </summary>
    [AssignBinding]
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IBinding? EndDateMapping
    {
        get => GetValue(EndDateMappingProperty);
        set => SetValue(EndDateMappingProperty, value);
    }

    public static readonly StyledProperty<IBinding?> EndDateMappingProperty =
        AvaloniaProperty.Register<MonthView, IBinding?>(nameof(EndDateMapping));

    /// <summary>
    /// Bound to the Background of every bar's inner border, whose DataContext is the item, so each
    /// bar can take its colour from its own item; when null, bars get no background from it.
    /// </summary>
    [AssignBinding]
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IBinding? ColourMapping
    {
        get => GetValue(ColourMappingProperty);
        set => SetValue(ColourMappingProperty, value);
    }

    public static readonly StyledProperty<IBinding?> ColourMappingProperty =
        AvaloniaProperty.Register<MonthView, IBinding?>(nameof(ColourMapping));

    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<MonthView, IEnumerable?>(nameof(ItemsSource));

    /// <summary>
    /// Any enumerable works; when it also implements INotifyCollectionChanged, its change
    /// notifications cause a full rebuild of the block list.
    /// </summary>
    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public static readonly StyledProperty<IDataTemplate?> ItemTemplateProperty =
        AvaloniaProperty.Register<MonthView, IDataTemplate?>(nameof(ItemTemplate));

    /// <summary>
    /// Template for each bar's content; bar presenters bind their ContentTemplate to this property,
    /// so changing it also reaches bars already drawn.
    /// </summary>
    [InheritDataTypeFromItems(nameof(ItemsSource))]
    public IDataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public static readonly StyledProperty<DayOfWeek> FirstDayOfWeekProperty =
        AvaloniaProperty.Register<MonthView, DayOfWeek>(nameof(FirstDayOfWeek), DayOfWeek.Sunday);

    /// <summary>
    /// Day shown in the leftmost column; all column arithmetic offsets weekdays by this value
    /// modulo 7.
    /// </summary>
    public DayOfWeek FirstDayOfWeek
    {
        get => GetValue(FirstDayOfWeekProperty);
        set => SetValue(FirstDayOfWeekProperty, value);
    }

    /// <summary>
    /// The default is DateTime.Now evaluated once when the static property is registered, not each
    /// time a control is created.
    /// </summary>
    public static readonly StyledProperty<DateTime> CurrentDateProperty =
        AvaloniaProperty.Register<MonthView, DateTime>(nameof(CurrentDate), DateTime.Now);

    /// <summary>
    /// Only its year and month pick the displayed grid; its month also decides which day numbers
    /// are black and which are gray.
    /// </summary>
    public DateTime CurrentDate
    {
        get => GetValue(CurrentDateProperty);
        set => SetValue(CurrentDateProperty, value);
    }

    /// <summary>
    /// Each layout-affecting property funnels into Render(false); ItemsSource has its own handler
    /// because it must also move the collection-change subscription.
    /// </summary>
    static MonthView()
    {
        MinimumBlockHeightProperty.Changed.AddClassHandler<MonthView>(Render_Changed);
        ItemsSourceProperty.Changed.AddClassHandler<MonthView>(ItemsSource_Changed);
        FirstDayOfWeekProperty.Changed.AddClassHandler<MonthView>(Render_Changed);
        CurrentDateProperty.Changed.AddClassHandler<MonthView>(Render_Changed);
    }

    private static void Render_Changed(MonthView view, AvaloniaPropertyChangedEventArgs args)
    {
        view.Render(false);
    }

    /// <summary>
    /// Subscriptions watching each Block's start and end dates; they are disposed whenever the
    /// block list is rebuilt or emptied so old blocks stop triggering redraws.
    /// </summary>
    private List<IDisposable> _oldSubscriptions = new();

    /// <summary>
    /// Raised on a cell release that arrives while the one-second hold timer is still pending.
    /// </summary>
    public event EventHandler<MonthViewCellEventArgs>? CellClicked;

    /// <summary>
    /// Raised when a cell stays pressed for one second; a release after that does not also raise
    /// CellClicked.
    /// </summary>
    public event EventHandler<MonthViewCellEventArgs>? CellHeld;

    /// <summary>
    /// Block counterparts of the cell events, carrying the item (Block.Content) instead of a date.
    /// </summary>
    public event EventHandler<MonthViewBlockEventArgs>? BlockClicked;

    public event EventHandler<MonthViewBlockEventArgs>? BlockHeld;

    /// <summary>
    /// Posted to the UI thread with the first and last displayed dates whenever the 42-day window
    /// moves.
    /// </summary>
    public event EventHandler<MonthViewDateRangeEventArgs>? DateRangeChanged;

    /// <summary>
    /// One Block per non-null item, ordered by start date; rebuilt only by RecreateBlocksList.
    /// </summary>
    private List<Block> _blocks = new();

    /// <summary>
    /// Per-item element whose StartDate and EndDate come through the mapping bindings with the item
    /// as DataContext; one Block can produce several on-screen segments, one per week row it
    /// crosses, and all of them share its Hovered flag.
    /// </summary>
    private class Block : StyledElement
    {
        public DateTime StartDate
        {
            get => GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        public DateTime EndDate
        {
            get => GetValue(EndTimeProperty);
            set => SetValue(EndTimeProperty, value);
        }

        public bool Hovered
        {
            get => GetValue(HoveredProperty);
            set => SetValue(HoveredProperty, value);
        }

        /// <summary>
        /// The source item, used as DataContext and content of every control drawn for this block
        /// and as the payload of block events.
        /// </summary>
        public object? Content { get; set; } = null;

        /// <summary>
        /// Formats only the day parts of both dates.
        /// </summary>
        public override string ToString()
        {
            return $"Block({StartDate:yyyy-MM-dd} - {EndDate:yyyy-MM-dd})";
        }

        public static readonly StyledProperty<DateTime> StartTimeProperty =
            AvaloniaProperty.Register<Block, DateTime>(nameof(StartDate), default);

        public static readonly StyledProperty<DateTime> EndTimeProperty =
            AvaloniaProperty.Register<Block, DateTime>(nameof(EndDate), default);

        public static readonly StyledProperty<bool> HoveredProperty =
            AvaloniaProperty.Register<Block, bool>(nameof(Hovered), default);

        public int NColumns { get; set; } = -1;
    }

    /// <summary>
    /// Ties a Block to one day; Level is the stacking row the block holds on that day, with -1
    /// meaning not yet placed.
    /// </summary>
    class DayBlockEntry
    {
        public DayBlockEntry(Block block, int level)
        {
            Block = block;
            Level = level;
        }

        public Block Block { get; set; }

        public int Level { get; set; } = 0;
    }

    /// <summary>
    /// Per-day bookkeeping built by DoRender: every Block that covers the date, and how many of
    /// them could not be shown there.
    /// </summary>
    class DayBlock : StyledElement
    {
        public DateTime Date { get; set; }

        public int Level { get; set; } = 0;

        /// <summary>
        /// A styled property, so the badge text and visibility bound to it when cells are built
        /// update when layout assigns a value later in the same pass.
        /// </summary>
        public int Overflow
        {
            get => GetValue(OverflowProperty);
            set => SetValue(OverflowProperty, value);
        }

        public List<DayBlockEntry> Blocks { get; set; } = new();

        public static readonly StyledProperty<int> OverflowProperty =
            AvaloniaProperty.Register<Block, int>(nameof(Overflow), 0);
    }

    /// <summary>
    /// Diameter of the round day-number label; with its 2-unit margin it occupies 22 units,
    /// matching blockTopOffset in DoRender.
    /// </summary>
    private const double _dayLabelWidth = 18;
    /// <summary>
    /// Cell size and gap cached by the last DoRender that ran on a non-zero canvas; hit-testing and
    /// popup placement read them.
    /// </summary>
    private double _colWidth = 0;
    private double _colSpace = 0;
    private double _rowHeight = 0;
    /// <summary>
    /// Cell rectangle currently tinted as pressed, reset to transparent on the next press or on
    /// click.
    /// </summary>
    private Rectangle? _selectedRectangle = null;
    /// <summary>
    /// Dim overlay and popup of the open overflow view, plus the day it shows; ClosePopup resets
    /// all three to null.
    /// </summary>
    private Control? _magnifiedDayBackground = null;
    private Control? _magnifiedDayControl = null;
    private DayBlock? _magnifiedDay = null;
    /// <summary>
    /// First date shown in the grid, always a FirstDayOfWeek; row and column arithmetic elsewhere
    /// counts days from it.
    /// </summary>
    private DateTime _startDate;

    public MonthView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Last window reported through DateRangeChanged, kept so the event fires only when the window
    /// actually changes.
    /// </summary>
    private (DateTime, DateTime)? _lastDateRange = null;

    /// <summary>
    /// Detaches from the old collection before rendering and attaches to the new one afterwards, so
    /// the old collection can no longer trigger rebuilds.
    /// </summary>
    private static void ItemsSource_Changed(MonthView view, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.OldValue is INotifyCollectionChanged oldObservable)
            oldObservable.CollectionChanged -= view.Collection_Changed;

        view.Render(true);

        if (view.ItemsSource is INotifyCollectionChanged newObservable)
            newObservable.CollectionChanged += view.Collection_Changed;
    }

    private void Collection_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Render(true);
    }

    /// <summary>
    /// A resize only changes geometry, so blocks are not rebuilt.
    /// </summary>
    private void Canvas_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        Render(false);
    }

    /// <summary>
    /// Replaces _blocks with one Block per item. With no ItemsSource everything is cleared; if
    /// either date mapping is missing it returns early and keeps the previous blocks and
    /// subscriptions.
    /// </summary>
    private void RecreateBlocksList()
    {
        if (ItemsSource is not IEnumerable items)
        {
            foreach (var subscription in _oldSubscriptions)
                subscription.Dispose();
            _oldSubscriptions.Clear();
            _blocks.Clear();
            return;
        }

        var startDateMapping = StartDateMapping;
        var endDateMapping = EndDateMapping;

        if (startDateMapping == null || endDateMapping == null)
            return;

        foreach (var subscription in _oldSubscriptions)
            subscription.Dispose();

        _oldSubscriptions.Clear();
        _blocks.Clear();

        // Null items are skipped; each Block binds its dates through the mappings against its
        // item.
        foreach (var item in items)
        {
            if (item == null)
                continue;
            var block = new Block
            {
                [!Block.StartTimeProperty] = startDateMapping,
                [!Block.EndTimeProperty] = endDateMapping,
                [DataContextProperty] = item,
                Content = item
            };

            // GetObservable emits the current value on subscribe, so Skip(1) limits redraws to
            // later changes of the bound dates.
            _oldSubscriptions.Add(block.GetObservable(Block.StartTimeProperty).Skip(1)
                .Subscribe(x => UpdateBlock(block)));
            _oldSubscriptions.Add(block.GetObservable(Block.EndTimeProperty).Skip(1)
                .Subscribe(x => UpdateBlock(block)));

            _blocks.Add(block);
        }

        // Order matters: DoRender places blocks in list order, so earlier-starting blocks claim
        // lower levels.
        _blocks.SortBy(x => x.StartDate);
    }

    private void UpdateBlock(Block block)
    {
        Render(false);
    }

    /// <summary>
    /// Modulo that stays non-negative for positive b, e.g. FloorMod(-1, 7) = 6 where -1 % 7 gives
    /// -1.
    /// </summary>
    private static int FloorMod(int a, int b)
    {
        return ((a % b) + b) % b;
    }

    /// <summary>
    /// _itemsChanged records whether any pending request needs a block rebuild; _rerendering is
    /// true while a DoRender is queued but has not run yet.
    /// </summary>
    private bool _itemsChanged = false;
    private bool _rerendering = false;

    /// <summary>
    /// Merges requests: many calls before the dispatcher runs produce one DoRender, and OR-ing the
    /// flag keeps a later layout-only call from dropping a pending rebuild.
    /// </summary>
    private void Render(bool itemsChanged = false)
    {
        _itemsChanged |= itemsChanged;
        if (!_rerendering)
        {
            _rerendering = true;
            Dispatcher.UIThread.InvokeAsync(DoRender);
        }
    }

    /// <summary>
    /// Flags are reset first so requests made during this pass queue a fresh one; then the grid and
    /// every bar are rebuilt from scratch.
    /// </summary>
    void DoRender()
    {
        _rerendering = false;

        var itemsChanged = _itemsChanged;
        _itemsChanged = false;

        if (itemsChanged)
        {
            RecreateBlocksList();
        }
        
        // Grid start is the FirstDayOfWeek on or before the 1st. Example: a Wednesday 1st (3) with
        // Sunday (0) first gives offset 3, so the grid starts three days earlier; a Sunday 1st
        // with Monday first gives FloorMod(-1, 7) = 6.
        var firstDay = new DateTime(CurrentDate.Year, CurrentDate.Month, 1);
        var firstDayOffset = FloorMod((int)firstDay.DayOfWeek - (int)FirstDayOfWeek, 7);

        var startDate = firstDay.AddDays(-firstDayOffset);

        _startDate = startDate;
        
        // Six rows of seven days make 42 dates, so the inclusive window ends 41 days after the
        // start; because the event is posted, handlers run after this pass.
        var dateRange = (_startDate, _startDate.AddDays(41));
        if (_lastDateRange != dateRange)
        {
            _lastDateRange = dateRange;
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                DateRangeChanged?.Invoke(this, new MonthViewDateRangeEventArgs(dateRange.Item1, dateRange.Item2));
            });
        }
            
        // All earlier children are dropped; with a zero-size canvas nothing is drawn, though the
        // date range above has already been updated.
        Canvas.Children.Clear();
        HeaderCanvas.Children.Clear();
        var colSpace = 1;
        if (Canvas.Bounds is { Width: 0 } or { Height: 0 })
            return;
        // Seven columns share the width minus six 1-unit gaps, e.g. a 706-wide canvas gives
        // columns of 100; rows likewise split the height minus five gaps into six.
        var colWidth = (Canvas.Bounds.Width - (6 * colSpace)) / 7;
        var rowHeight = (Canvas.Bounds.Height - (5 * colSpace)) / 6;
        _colSpace = colSpace;
        _rowHeight = rowHeight;
        _colWidth = colWidth;

        // Bars start below the 22-unit day label and leave 1 unit at the bottom. With rowHeight
        // 100 the remaining 77 units fit 5 bars, each stretched to blockExtra 15.4 to fill the
        // space; if none fit, blockExtra falls back to 15 and every bar overflows.
        var blockHeight = 15; // height of blocks in rows, including spacing
        var blockTopOffset = 22;
        var totalBlockHeight = rowHeight - blockTopOffset - 1;

        var blocksPerRow = (int)Math.Floor(totalBlockHeight / blockHeight);
        var blockExtra = blocksPerRow == 0 ? blockHeight : totalBlockHeight / blocksPerRow;

        // Five horizontal and six vertical separators, each placed in the 1-unit gap just before
        // the next row or column.
        for (var i = 1; i < 6; i++)
        {
            var lineRectangle = new Rectangle()
            {
                Width = Canvas.Bounds.Width,
                Height = 0.75,
                Fill = new SolidColorBrush(Colors.LightGray, 1)
            };
            Canvas.SetTop(lineRectangle, (rowHeight + colSpace) * i - colSpace);
            Canvas.Children.Add(lineRectangle);
        }

        for (var i = 1; i < 7; i++)
        {
            var lineRectangle = new Rectangle()
            {
                Height = Canvas.Bounds.Height,
                Width = 0.75,
                Fill = new SolidColorBrush(Colors.LightGray, 1)
            };
            Canvas.SetLeft(lineRectangle, (colWidth + colSpace) * i - colSpace);
            Canvas.Children.Add(lineRectangle);
        }


        // Column i shows weekday FirstDayOfWeek + i, labelled with the first three letters of the
        // enum name; its vertical position is set once the text is measured.
        for (var i = 0; i < 7; i++)
        {
            var dow = (DayOfWeek)FloorMod((int)FirstDayOfWeek + i, 7);
            var block = new TextBlock
                {
                    Text = dow.ToString().Substring(0, 3),
                    Margin = new Thickness(0),
                    Foreground = new SolidColorBrush(dow == DateTime.Today.DayOfWeek && DateTime.Today.Month == CurrentDate.Month
                        ? Colors.CornflowerBlue
                        : Colors.Black),
                    Width = colWidth,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
                .WithClasses("ExtraSmall", "Bold");
            block.SizeChanged += HeaderBlock_SizeChanged;
            Canvas.SetLeft(block, i * (colWidth + colSpace));

            HeaderCanvas.Children.Add(block);
        }

        // Per-day records keyed by date, filled here for the 42 visible days and below for any
        // other day a block covers.
        var allBlocks = new Dictionary<DateTime, DayBlock>();

        for (var row = 0; row < 6; row++)
        {
            for (var col = 0; col < 7; col++)
            {
                var date = _startDate.AddDays(col + row * 7);
                var block = allBlocks.GetValueOrAdd(date);
                block.Date = date;
                // A transparent fill rather than none keeps the cell hit-testable, so it receives
                // the press and release that drive selection, CellHeld and CellClicked.
                var cell = new Rectangle()
                {
                    Fill = new SolidColorBrush(Colors.Transparent, 1),
                    Width = _colWidth,
                    Height = _rowHeight
                };
                cell.PointerPressed += Cell_PointerPressed;
                cell.PointerReleased += Cell_PointerReleased;
                Canvas.SetLeft(cell, col * (colWidth + colSpace));
                Canvas.SetTop(cell, row * (rowHeight + colSpace));
                Canvas.Children.Add(cell);

                // Day-number label, filled when the date is today and in the current month; it is
                // not hit-testable, so presses fall through to the cell under it.
                var background = new Border
                {
                    Margin = new Thickness(2),
                    Background = new SolidColorBrush(
                        date == DateTime.Today && CurrentDate.Month == date.Month
                            ? Colors.CornflowerBlue
                            : Colors.Transparent, 1),
                    Width = _dayLabelWidth,
                    Height = _dayLabelWidth,
                    CornerRadius = new CornerRadius(9),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = date.Day.ToString(),
                        Foreground = new SolidColorBrush(date.Month == CurrentDate.Month
                            ? Colors.Black
                            : Colors.Gray, 1),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 10
                    }.WithClass("Bold")
                };
                Canvas.SetLeft(background, col * (colWidth + colSpace));
                Canvas.SetTop(background, row * (rowHeight + colSpace));
                Canvas.Children.Add(background);

                // Red count badge at the cell's top right, bound to the day's Overflow so it shows
                // only after layout below records hidden bars; its Tag carries the DayBlock that
                // the popup lists.
                var overflowBorder = new Border
                {
                    Margin = new Thickness(2),
                    Background = new SolidColorBrush(Colors.Red, 1),
                    Width = _dayLabelWidth,
                    Height = _dayLabelWidth,
                    CornerRadius = new CornerRadius(9),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] =
                            block.GetObservable(DayBlock.OverflowProperty).Select(x => $"+{x}").ToBinding(),
                        Foreground = new SolidColorBrush(Colors.White, 1),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 10
                    }.WithClass("Bold"),
                    [!Visual.IsVisibleProperty] =
                        block.GetObservable(DayBlock.OverflowProperty).Select(x => x > 0).ToBinding(),
                    Tag = block
                };
                overflowBorder.PointerPressed += OverflowBorder_PointerPressed;
                overflowBorder.PointerReleased += OverflowBorder_PointerReleased;
                // Canvas.SetRight measures from the canvas's right edge, so the distance is the
                // width minus the cell's right edge.
                Canvas.SetRight(overflowBorder, Canvas.Bounds.Width - (col * (colWidth + colSpace) + colWidth));
                Canvas.SetTop(overflowBorder, row * (rowHeight + colSpace));
                Canvas.Children.Add(overflowBorder);
            }
        }

        // Holds the bar borders used for hover tracking; cleared because the previous bars have
        // just been removed.
        _blockControls.Clear();

        // First pass registers every block on every day it covers, end day included, at level -1,
        // so each day knows its full count before any placement.
        foreach (var block in _blocks)
        {
            for (var date = block.StartDate.Date; date <= block.EndDate.Date; date = date.AddDays(1))
            {
                allBlocks.GetValueOrAdd(date).Blocks.Add(new DayBlockEntry(block, -1));
            }
        }

        // Second pass draws each block in sorted order as one segment per week row.
        foreach (var block in _blocks)
        {
            // Rows come from the floored day offset, so days before the grid give negative rows,
            // e.g. three days before _startDate gives -1; blocks wholly above row 0 or below row 5
            // are skipped, and the rest are clipped to the visible rows.
            var startRow = (int)Math.Floor((block.StartDate.Date - _startDate).Days / 7.0);
            var endRow = (int)Math.Floor((block.EndDate.Date - _startDate).Days / 7.0);

            if (startRow > 5 || endRow < 0)
                continue;

            for (var row = Math.Max(startRow, 0); row <= Math.Min(endRow, 5); row++)
            {
                // Because _startDate is a FirstDayOfWeek, a weekday's offset from it is its
                // column; rows the block only passes through start at column 0 or end at column 6.
                var startCol = row == startRow ? FloorMod((int)block.StartDate.DayOfWeek - (int)FirstDayOfWeek, 7) : 0;
                var endCol = row == endRow ? FloorMod((int)block.EndDate.DayOfWeek - (int)FirstDayOfWeek, 7) : 6;

                var startTime = _startDate.AddDays(row * 7 + startCol);
                var endTime = _startDate.AddDays(row * 7 + endCol);


                // Scans the segment's days from the left, and the first day with a free level
                // below blocksPerRow decides the level. Each full day before it moves the
                // segment's visible start one column right and records its hidden count; e.g. 7
                // blocks on a day with blocksPerRow 5 shows +2.
                var level = -1;
                Control control;
                for (var dt = startTime; dt <= endTime; dt = dt.AddDays(1))
                {
                    var day = allBlocks.GetValueOrAdd(dt);
                    var n = 0;
                    while (day.Blocks.Any(x => x.Level == n))
                        n++;

                    if (n < blocksPerRow)
                    {
                        level = n;
                        break;
                    }

                    startCol++;
                    day.Overflow = Math.Max(day.Blocks.Count - blocksPerRow, 0);
                }

                // No day in this row had room, so this segment is not drawn and only the badges
                // account for it.
                if (level < 0)
                    continue;

                // The level is written to this block's entry on each day of the row so later
                // blocks see it as taken; First finds an entry because the first pass added one
                // for every covered day.
                for (var dt = startTime; dt <= endTime; dt = dt.AddDays(1))
                {
                    allBlocks.GetValueOrAdd(dt).Blocks.First(x => x.Block == block).Level = level;
                }

                // A right margin of 3 appears only where the block actually ends, so segments that
                // continue on the next row stay flush with the row's edge.
                control = CreateControl(block,
                    new Thickness(1, 1, endTime == block.EndDate.Date ? 3 : 0, 1));
                // Width spans the inclusive columns with their gaps, e.g. columns 2 to 4 at width
                // 100 give 2 * 101 + 100 = 302; the top stacks levels at blockExtra spacing below
                // the day label.
                Canvas.SetLeft(control, startCol * (colWidth + colSpace));
                Canvas.SetTop(control, level * blockExtra + blockTopOffset + row * (rowHeight + colSpace));
                control.Width = (endCol - startCol) * (colWidth + colSpace) + colWidth;
                control.Height = blockExtra;
                Canvas.Children.Add(control);
            }
        }
    }

    /// <summary>
    /// Clears any earlier selection; if a popup was open the press only closes it. Otherwise the
    /// cell under the pointer is tinted and the hold timer starts.
    /// </summary>
    private void Cell_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Rectangle rect)
            return;

        if (_selectedRectangle != null)
        {
            _selectedRectangle.Fill = new SolidColorBrush(Colors.Transparent, 1);
            _selectedRectangle = null;
        }

        if (ClosePopup())
            return;

        if (!TryGetDateFromPosition(e, out var date))
            return;

        _selectedRectangle = rect;
        _selectedRectangle.Fill = new SolidColorBrush(Colors.LightBlue, 0.5);

        PressedAction(() => CellHeld?.Invoke(this, new MonthViewCellEventArgs(date)));
    }

    /// <summary>
    /// CellClicked fires only while the hold timer is still pending, that is, when the release
    /// comes within a second; the tint is cleared in the same action.
    /// </summary>
    private void Cell_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Rectangle rect)
            return;

        if (!TryGetDateFromPosition(e, out var date))
            return;

        ReleasedAction(() =>
        {
            if (_selectedRectangle != null)
            {
                _selectedRectangle.Fill = new SolidColorBrush(Colors.Transparent, 1);
                _selectedRectangle = null;
            }
            CellClicked?.Invoke(this, new MonthViewCellEventArgs(date));
        });
    }

    private void RootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
    }

    /// <summary>
    /// Removes the popup and its overlay and reports whether one was open, so callers can treat the
    /// press as a dismissal.
    /// </summary>
    private bool ClosePopup()
    {
        if (_magnifiedDayControl != null)
        {
            _magnifiedDay = null;
            Canvas.Children.Remove(_magnifiedDayControl);
            Canvas.Children.Remove(_magnifiedDayBackground!);
            _magnifiedDayControl = null;
            _magnifiedDayBackground = null;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handled so the release goes no further; releasing on the badge of the day already shown
    /// keeps the current popup.
    /// </summary>
    private void OverflowBorder_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Border {Tag: DayBlock dayBlock})
            return;

        e.Handled = true;

        if (_magnifiedDay == dayBlock)
            return;

        // An open popup for another day is replaced rather than stacked.
        if (_magnifiedDayControl != null)
        {
            Canvas.Children.Remove(_magnifiedDayControl);
            Canvas.Children.Remove(_magnifiedDayBackground!);
        }

        _magnifiedDay = dayBlock;

        // Dim overlay over the whole canvas, added before the popup so the popup draws above it; a
        // release on it closes the popup.
        _magnifiedDayBackground = new Rectangle
        {
            Fill = new SolidColorBrush(Colors.Black, 0.2),
            Width = Canvas.Bounds.Width,
            Height = Canvas.Bounds.Height
        };
        Canvas.Children.Add(_magnifiedDayBackground);
        _magnifiedDayBackground.PointerReleased += _magnifiedDayBackground_PointerReleased;

        var popoutBorder = new Border()
        {
            BorderBrush = new SolidColorBrush(Colors.LightGray),
            BorderThickness = new Thickness(0.75),
            Width = _colWidth * 1.5,
            Background = new SolidColorBrush(Colors.White),
            BoxShadow = new BoxShadows(new BoxShadow
            {
                Color = Colors.Gray, OffsetX = 0, OffsetY = 0, Blur = 10
            })
        };
        
        popoutBorder.PointerPressed += PopoutBorder_PointerPressed;
        var panel = new StackPanel();
        // Header of the weekday's first three letters, the day number and the culture's
        // abbreviated month name; gray when the date's month differs from today's month.
        var header = new TextBlock
        {
            Text = $"{dayBlock.Date.DayOfWeek.ToString().Substring(0, 3)} {dayBlock.Date.Day} {dayBlock.Date:MMM}",
            Foreground = new SolidColorBrush(dayBlock.Date.Month == DateTime.Today.Month
                ? Colors.Black
                : Colors.Gray),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2),
            FontSize = 10
        }.WithClass("Bold");
        panel.Children.Add(header);

        // Lists every block registered on the day, including those already drawn in the grid,
        // using the same bar controls as the grid.
        foreach (var entry in dayBlock.Blocks)
        {
            var control = CreateControl(entry.Block, new Thickness(1));
            panel.Children.Add(control);
        }

        popoutBorder.Child = panel;

        _magnifiedDayControl = popoutBorder;

        // Recovers the cell from the day offset, e.g. 17 days gives row 2, column 3, and centres
        // the popup on that cell.
        var diff = dayBlock.Date - _startDate;
        var days = diff.Days;
        var row = (int)Math.Floor(days / 7.0);
        var col = days - row * 7;

        var centre = new Point(col * (_colWidth + _colSpace) + _colWidth / 2,
            row * (_rowHeight + _colSpace) + _rowHeight / 2);

        // Placement waits for the popup's measured size; it is then clamped inside the canvas, and
        // pinned to the top when taller than the canvas.
        popoutBorder.SizeChanged += (o, e) =>
        {
            Canvas.SetLeft(popoutBorder,
                Math.Clamp(centre.X - popoutBorder.Bounds.Width / 2, 0,
                    Canvas.Bounds.Width - popoutBorder.Bounds.Width));
            Canvas.SetTop(popoutBorder,
                Math.Clamp(centre.Y - popoutBorder.Bounds.Height / 2, 0,
                    Math.Max(0, Canvas.Bounds.Height - popoutBorder.Bounds.Height)));
        };

        // The popup grows and fades in from zero scale and opacity over 0.1 seconds, while the
        // overlay only fades.
        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(0.1),
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0),
                    Setters =
                    {
                        new Setter
                        {
                            Property = Visual.OpacityProperty,
                            Value = 0d,
                        },
                        new Setter
                        {
                            Property = ScaleTransform.ScaleXProperty,
                            Value = 0.0,
                        },
                        new Setter
                        {
                            Property = ScaleTransform.ScaleYProperty,
                            Value = 0.0,
                        }
                    },
                },
                new KeyFrame()
                {
                    Cue = new Cue(1.0),
                    Setters =
                    {
                        new Setter
                        {
                            Property = Visual.OpacityProperty,
                            Value = 1.0,
                        },
                        new Setter
                        {
                            Property = ScaleTransform.ScaleXProperty,
                            Value = 1.0,
                        },
                        new Setter
                        {
                            Property = ScaleTransform.ScaleYProperty,
                            Value = 1.0,
                        }
                    },
                }
            }
        };
        var animation2 = new Animation()
        {
            Duration = TimeSpan.FromSeconds(0.1),
            Children =
            {
                new KeyFrame()
                {
                    Cue = new Cue(0),
                    Setters =
                    {
                        new Setter
                        {
                            Property = Visual.OpacityProperty,
                            Value = 0.0,
                        }
                    },
                },
                new KeyFrame()
                {
                    Cue = new Cue(1.0),
                    Setters =
                    {
                        new Setter
                        {
                            Property = Visual.OpacityProperty,
                            Value = 1.0,
                        }
                    },
                }
            }
        };

        animation.RunAsync(popoutBorder).LogIfFail();
        animation2.RunAsync(_magnifiedDayBackground!).LogIfFail();

        // Added as the last child, so it draws on top of the overlay.
        Canvas.Children.Add(_magnifiedDayControl);
    }

    private void _magnifiedDayBackground_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        ClosePopup();
    }

    /// <summary>
    /// Marks the press handled so it stops bubbling; the popup itself opens on release.
    /// </summary>
    private void OverflowBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border {Tag: DayBlock})
            return;
        e.Handled = true;
    }

    /// <summary>
    /// Marks presses inside the popup handled so they stop bubbling at the popup.
    /// </summary>
    private void PopoutBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    private List<Border> _blockControls = new();

    /// <summary>
    /// Builds one bar: an outer container around an inner border that carries the item as
    /// DataContext, so ColourMapping and ItemTemplate resolve against it, and the Block as Tag for
    /// the pointer handlers. The grid and the popup both use it.
    /// </summary>
    private Control CreateControl(Block block, Thickness margin)
    {
        var container = new Border();

        var inner = new Border
        {
            [DataContextProperty] = block.Content,
            Margin = margin,
            Tag = block,
        };

        if (ColourMapping != null)
            inner[!Border.BackgroundProperty] = ColourMapping;
        
        inner.PointerEntered += InnerBorder_PointerEntered;
        inner.PointerExited += InnerBorder_PointerExited;
        inner.PointerPressed += InnerBorder_PointerPressed;
        inner.PointerReleased += InnerBorder_PointerReleased;
        
        // The outline follows the shared Hovered flag, so every segment of a multi-row block
        // lights up together.
        inner[!Border.BorderBrushProperty] =
            block.GetObservable(Block.HoveredProperty).Select(x =>
                x ? new SolidColorBrush(Colors.Black, 1) : new SolidColorBrush(Colors.Transparent, 1))
                .ToBinding();
        
        inner.BorderThickness = new Thickness(1);
        container.Child = inner;

        var presenter = new ContentControl
        {
            Content = block.Content,
            [!ContentTemplateProperty] = this[!ItemTemplateProperty]
        };

        inner.Child = presenter;
        // Registered so the hover handlers can check every border that belongs to the same block.
        _blockControls.Add(inner);

        return container;
    }

    /// <summary>
    /// While the popup is open, a press on a bar that HasParent places outside it closes the popup;
    /// the press is then marked handled and the hold timer starts for BlockHeld.
    /// </summary>
    private void InnerBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border {Tag: Block block})
            return;
        
        if (_magnifiedDayControl != null && !AvaloniaUtils.HasParent(sender as Border, _magnifiedDayControl))
        {
            ClosePopup();
        }
        e.Handled = true;
        
        PressedAction(() => BlockHeld?.Invoke(this, new MonthViewBlockEventArgs(block.Content)));
    }
    
    private void InnerBorder_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Border {Tag: Block block})
            return;
        
        e.Handled = true;
        ReleasedAction(() => BlockClicked?.Invoke(this, new MonthViewBlockEventArgs(block.Content)));
    }

    /// <summary>
    /// Recomputed from all of the block's borders instead of being set from this event alone, so
    /// moving from one segment to another keeps the block highlighted.
    /// </summary>
    private void InnerBorder_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Border {Tag: Block block})
            return;

        block.Hovered = _blockControls.Where(x => x.Tag == block).Any(x => x.IsPointerOver);
    }

    /// <summary>
    /// Same recomputation as on exit.
    /// </summary>
    private void InnerBorder_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Border {Tag: Block block})
            return;

        block.Hovered = _blockControls.Where(x => x.Tag == block).Any(x => x.IsPointerOver);
    }

    /// <summary>
    /// Maps the pointer to a grid cell using the cached sizes, clamped to rows 0 to 5 and columns 0
    /// to 6, e.g. y = 250 with rows of 100 plus a 1 gap gives row 2; it always returns true.
    /// </summary>
    private bool TryGetDateFromPosition(PointerEventArgs e, out DateTime date)
    {
        var position = e.GetPosition(Canvas);
        var row = Math.Clamp((int)Math.Floor(position.Y / (_rowHeight + _colSpace)), 0, 5);
        var col = Math.Clamp((int)Math.Floor(position.X / (_colWidth + _colSpace)), 0, 6);

        date = _startDate.AddDays(row * 7 + col);
        return true;
    }

    /// <summary>
    /// Pending hold timer shared by cells and bars; null when none has been started or after a hold
    /// has fired.
    /// </summary>
    private CancellationTokenSource? cts;

    /// <summary>
    /// Restarts the one-second hold timer. Unless its token is cancelled first, the continuation
    /// runs on the synchronization context captured here, then clears cts so that a later release
    /// is not taken as a click.
    /// </summary>
    private void PressedAction(Action onHeld)
    {
        cts?.Cancel();
        cts = new CancellationTokenSource();

        Task.Delay(1000)
            .ContinueWith(task =>
            {
                cts = null;
                onHeld();
            }, cts.Token, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Acts only while a hold is pending: it cancels the hold so the held action never runs, then
    /// performs the click action instead.
    /// </summary>
    private void ReleasedAction(Action onRelease)
    {
        if (cts != null)
        {
            cts.Cancel();
            onRelease();
        }
    }

    /// <summary>
    /// Centres each weekday label vertically in the header once its height is known.
    /// </summary>
    private void HeaderBlock_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not TextBlock block)
            return;
        Canvas.SetTop(block, HeaderCanvas.Bounds.Height / 2 - block.Bounds.Height / 2);
    }
}
