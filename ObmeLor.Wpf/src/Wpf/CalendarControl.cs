/*
 * Lays out bound items as time blocks on a grid of dates, columns and time rows, drawn on four
 * canvases whose scroll offsets are kept in step with the main one. Each item is wrapped in a
 * Block whose Date, Column, StartTime and EndTime come from the mapping bindings; RefreshColumns
 * groups the blocks into per-date, per-column buckets, and DoRender splits overlapping blocks into
 * sub-columns and redraws the cells, regions, blocks, headers and row lines. Every property or
 * collection change goes through Render, which merges dirty flags and queues a single DoRender on
 * the dispatcher. Mouse input drives a 500 ms hold timer, drag-and-drop moves and thumb resizes,
 * and raises BlockClicked, BlockRightClicked and BlockHeld. The position lookups walk _columnList
 * with the widths saved by the last render, so they match what was drawn last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ObmeLor.Core;
using ObmeLor.WPF;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace ObmeLor.Wpf;

/// <summary>
/// A ContentControl that builds its own visual tree in the constructor and redraws it in code, with
/// no control template.
/// </summary>
public class CalendarControl : ContentControl
{

    /// <summary>
    /// First time shown at the top of the grid. Row numbers and pixel positions are measured from
    /// this value, and a change only redraws.
    /// </summary>
    public static readonly DependencyProperty StartHourProperty =
        DependencyProperty.Register("StartHour", typeof(TimeSpan), typeof(CalendarControl), new PropertyMetadata(TimeSpan.Zero, Render_Changed));
    
    /// <summary>
    /// Row cells and row lines are drawn only while the row time is below this value. The default
    /// of 24 hours covers a full day.
    /// </summary>
    public static readonly DependencyProperty EndHourProperty =
        DependencyProperty.Register("EndHour", typeof(TimeSpan), typeof(CalendarControl), new PropertyMetadata(TimeSpan.FromHours(24), Render_Changed));

    /// <summary>
    /// Smallest pixel height of one row before Zoom is applied. DoRender uses max(RowHeight,
    /// viewport height / row count) × Zoom. With a 600 px viewport and 24 rows the fit is 25, so
    /// the default 100 gives 100 × Zoom.
    /// </summary>
    public static readonly DependencyProperty RowHeightProperty =
        DependencyProperty.Register("RowHeight", typeof(double), typeof(CalendarControl), new PropertyMetadata(100.0, Render_Changed));
    
    /// <summary>
    /// Multiplier on the computed row height. A value of 2 doubles the canvas height and every
    /// time-to-pixel conversion.
    /// </summary>
    public static readonly DependencyProperty ZoomProperty =
        DependencyProperty.Register("Zoom", typeof(double), typeof(CalendarControl), new PropertyMetadata(1.0, Render_Changed));

    /// <summary>
    /// Lower bound on the computed column width. When many columns share a narrow viewport, the
    /// width stops here and the horizontal scrollbar appears instead.
    /// </summary>
    public static readonly DependencyProperty MinimumColumnWidthProperty =
        DependencyProperty.Register("MinimumColumnWidth", typeof(double), typeof(CalendarControl), new PropertyMetadata(50.0, Render_Changed));

    /// <summary>
    /// ConstantSubColumns gives each overlap sub-column the full column width, so a date/column
    /// with overlaps grows wider. ConstantWidth keeps one column width and divides it among the
    /// sub-columns.
    /// </summary>
    public static readonly DependencyProperty ColumnWidthModeProperty =
        DependencyProperty.Register("ColumnWidthMode", typeof(CalendarColumnWidthMode), typeof(CalendarControl), new PropertyMetadata(CalendarColumnWidthMode.ConstantSubColumns, Render_Changed));

    /// <summary>
    /// Height floor for a drawn block, so a block with zero or tiny duration can still be seen and
    /// clicked.
    /// </summary>
    public static readonly DependencyProperty MinimumBlockHeightProperty =
        DependencyProperty.Register("MinimumBlockHeight", typeof(double), typeof(CalendarControl), new PropertyMetadata(5.0, Render_Changed));

    /// <summary>
    /// Duration of one row. All time/pixel conversions divide by this value, so a 30-minute
    /// interval with 24 hours shown gives 48 rows.
    /// </summary>
    public static readonly DependencyProperty RowIntervalProperty =
        DependencyProperty.Register("RowInterval", typeof(TimeSpan), typeof(CalendarControl), new PropertyMetadata(TimeSpan.FromHours(1), Render_Changed));

    public TimeSpan StartHour
    {
        get => (TimeSpan) GetValue(StartHourProperty);
        set => SetValue(StartHourProperty, value);
    }
    
    public TimeSpan EndHour
    {
        get => (TimeSpan) GetValue(EndHourProperty);
        set => SetValue(EndHourProperty, value);
    }

    public double MinimumColumnWidth
    {
        get => (double) GetValue(MinimumColumnWidthProperty);
        set => SetValue(MinimumColumnWidthProperty, value);
    }
    
    public CalendarColumnWidthMode ColumnWidthMode
    {
        get => (CalendarColumnWidthMode) GetValue(ColumnWidthModeProperty);
        set => SetValue(ColumnWidthModeProperty, value);
    }

    public double MinimumBlockHeight
    {
        get => (double) GetValue(MinimumBlockHeightProperty);
        set => SetValue(MinimumBlockHeightProperty, value);
    }
    
    public double RowHeight
    {
        get => (double) GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }
    
    public double Zoom
    {
        get => (double) GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public TimeSpan RowInterval
    {
        get => (TimeSpan) GetValue(RowIntervalProperty);
        set => SetValue(RowIntervalProperty, value);
    }

    /// <summary>
    /// Bindings applied to every Block, with the item as DataContext. Date, Column, StartTime and
    /// EndTime are all required; if any is null, RecreateBlocksList leaves the old blocks in place.
    /// These are plain properties, so setting them does not trigger a render.
    /// </summary>
    public BindingBase DateMapping { get; set; }
    public BindingBase ColumnMapping { get; set; }
    public BindingBase StartTimeMapping { get; set; }
    public BindingBase EndTimeMapping { get; set; }
    /// <summary>
    /// Only consulted when both StartTimeMapping and EndTimeMapping are TwoWay Bindings. When it is
    /// null in that case, every block can be adjusted.
    /// </summary>
    public BindingBase CanAdjustMapping { get; set; }

    /// <summary>
    /// Items to show. A new value rebuilds all blocks, and an INotifyCollectionChanged source is
    /// watched for later changes.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(CalendarControl),
            new PropertyMetadata(ItemsSource_Changed));

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty) as IEnumerable;
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Template for each block's content. Each Block's ContentControl binds its ContentTemplate to
    /// this property on the owning control.
    /// </summary>
    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(CalendarControl));

    public DataTemplate? ItemTemplate
    {
        get => GetValue(ItemTemplateProperty) as DataTemplate;
        set => SetValue(ItemTemplateProperty, value);
    }

    /// <summary>
    /// Template for the date header labels; their content is the DateTime key.
    /// </summary>
    public static readonly DependencyProperty DateTemplateProperty =
        DependencyProperty.Register(nameof(DateTemplate), typeof(DataTemplate), typeof(CalendarControl));

    public DataTemplate? DateTemplate
    {
        get => GetValue(DateTemplateProperty) as DataTemplate;
        set => SetValue(DateTemplateProperty, value);
    }

    /// <summary>
    /// Template for the column header labels; their content is the column key object.
    /// </summary>
    public static readonly DependencyProperty HeaderTemplateProperty =
        DependencyProperty.Register(nameof(HeaderTemplate), typeof(DataTemplate), typeof(CalendarControl));

    public DataTemplate? HeaderTemplate
    {
        get => GetValue(HeaderTemplateProperty) as DataTemplate;
        set => SetValue(HeaderTemplateProperty, value);
    }

    /// <summary>
    /// Buckets of blocks per date, then per column key, rebuilt by RefreshColumns. Column keys are
    /// matched by the dictionary's default equality, so two equal keys name one column.
    /// </summary>
    private Dictionary<DateTime, Dictionary<object, Column>> _blocks = new();
    /// <summary>
    /// Optional fixed set of column keys. When set, every date gets all of these columns and blocks
    /// in other columns are skipped; when null, columns are collected from the blocks themselves.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(IEnumerable), typeof(CalendarControl), new PropertyMetadata(Columns_Changed));

    public IEnumerable? Columns
    {
        get => GetValue(ColumnsProperty) as IEnumerable;
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>
    /// Unhooks the old collection, asks for a regroup, and hooks the new one. Render only queues
    /// DoRender, so the new handler is already attached before the rebuild actually runs.
    /// </summary>
    private static void Columns_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CalendarControl calendarControl)
        {
            return;
        }

        if (e.OldValue is INotifyCollectionChanged oldNotify)
        {
            oldNotify.CollectionChanged -= calendarControl.ColumnsCollection_Changed;
        }
        calendarControl.Render(columnsChanged: true);
        
        if (e.NewValue is INotifyCollectionChanged notify)
        {
            notify.CollectionChanged += calendarControl.ColumnsCollection_Changed;
        }
    }

    
    
    /// <summary>
    /// Optional fixed set of dates. When set, blocks on any other date are dropped; when null,
    /// dates are collected from the blocks.
    /// </summary>
    public static readonly DependencyProperty DatesProperty =
        DependencyProperty.Register(nameof(Dates), typeof(IEnumerable<DateTime>), typeof(CalendarControl),
            new PropertyMetadata(Dates_Changed));
    
    public IEnumerable<DateTime>? Dates
    {
        get => GetValue(DatesProperty) as IEnumerable<DateTime>;
        set => SetValue(DatesProperty, value);
    }

    /// <summary>
    /// Same unhook, render, hook sequence as Columns_Changed, for the dates collection.
    /// </summary>
    private static void Dates_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CalendarControl calendarControl)
        {
            return;
        }

        if (e.OldValue is INotifyCollectionChanged oldNotify)
        {
            oldNotify.CollectionChanged -= calendarControl.DatesCollection_Changed;
        }
        calendarControl.Render(columnsChanged: true);
        
        if (e.NewValue is INotifyCollectionChanged notify)
        {
            notify.CollectionChanged += calendarControl.DatesCollection_Changed;
        }
    }

    /// <summary>
    /// Background spans drawn under the cells, each tied to one date and column key by its Date and
    /// Column.
    /// </summary>
    public static readonly DependencyProperty RegionsProperty =
        DependencyProperty.Register(nameof(Regions), typeof(IEnumerable<CalendarRegion>), typeof(CalendarControl),
            new PropertyMetadata(Regions_Changed));

    public IEnumerable<CalendarRegion>? Regions
    {
        get => GetValue(RegionsProperty) as IEnumerable<CalendarRegion>;
        set => SetValue(RegionsProperty, value);
    }

    /// <summary>
    /// Detaches from every old region and from the old collection, then UpdateRegionBinding reads
    /// Regions, which already holds the new value, to attach to the new regions.
    /// </summary>
    private static void Regions_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CalendarControl calendarControl)
        {
            return;
        }

        if (e.OldValue is IEnumerable<CalendarRegion> oldRegions)
        {
            foreach (CalendarRegion oldValue in oldRegions)
            {
                oldValue.PropertyChanged -= calendarControl.Region_PropertyChanged;
            }
        }

        if (e.OldValue is INotifyCollectionChanged oldNotify)
        {
            oldNotify.CollectionChanged -= calendarControl.RegionsCollection_Changed;
        }
        calendarControl.UpdateRegionBinding();
        calendarControl.Render();
        
        if (e.NewValue is INotifyCollectionChanged notify)
        {
            notify.CollectionChanged += calendarControl.RegionsCollection_Changed;
        }
    }

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription per region, even though
    /// this runs again on every collection change.
    /// </summary>
    private void UpdateRegionBinding()
    {
        if (Regions is null)
        {
            return;
        }

        foreach (CalendarRegion region in Regions)
        {
            region.PropertyChanged -= Region_PropertyChanged;
            region.PropertyChanged += Region_PropertyChanged;
        }
    }

    /// <summary>
    /// Only the properties that decide where a region sits trigger a redraw. Background reaches the
    /// drawn rectangle through its own binding.
    /// </summary>
    private void Region_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Start" or "End" or "Date" or "Column")
        {
            Render();
        }
    }

    /// <summary>
    /// Items added to the collection need their PropertyChanged hooked, so rebinding comes before
    /// the redraw.
    /// </summary>
    private void RegionsCollection_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateRegionBinding();
        Render();
    }

    /// <summary>
    /// One Block per non-null item of ItemsSource, in source order, rebuilt only by
    /// RecreateBlocksList.
    /// </summary>
    private List<Block> _blockList = new List<Block>();

    public event EventHandler<CalendarBlockEventArgs>? BlockClicked;
    public event EventHandler<CalendarBlockEventArgs>? BlockRightClicked;
    public event EventHandler<CalendarBlockEventArgs>? BlockHeld;

    /// <summary>
    /// Date collection edits regroup the existing blocks without recreating them.
    /// </summary>
    private void DatesCollection_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Render(columnsChanged: true);
    }

    private void ColumnsCollection_Changed(object sender, NotifyCollectionChangedEventArgs e)
    {
        Render(columnsChanged: true);
    }

    /// <summary>
    /// Shared callback for the layout properties: they only need a redraw, not a regroup or a
    /// rebuild of the blocks.
    /// </summary>
    private static void Render_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CalendarControl calendarControl)
        {
            return;
        }
        
        calendarControl.Render();
    }

    /// <summary>
    /// Template shared by the resize thumbs of every block. Its transparent border is invisible but
    /// still takes mouse input.
    /// </summary>
    private ControlTemplate _thumbTemplate;
    
    /// <summary>
    /// Disposables that detach Block_PropertyChanged from the previous set of blocks when
    /// RecreateBlocksList replaces them.
    /// </summary>
    private List<IDisposable> _oldSubscriptions = new List<IDisposable>();
    /// <summary>
    /// Builds a grid holding the date header, column header, time labels, main canvas and two
    /// stand-alone scrollbars. The ScrollViewers keep their own bars hidden; the stand-alone bars
    /// scroll MainScroll, and MainScroll_ScrollChanged copies its offsets to the other viewers.
    /// </summary>
    public CalendarControl()
    {
        _thumbTemplate = TemplateGenerator.CreateControlTemplate(typeof(Thumb), () => new Border()
        {
            Background = Colors.Transparent.ToBrush()
        });

        Grid grid = new Grid();
        grid.AddRow();
        grid.AddRow();
        grid.AddRow(GridUnitType.Star, 1);
        grid.AddRow();
        
        grid.AddColumn();
        grid.AddColumn(GridUnitType.Star, 1);
        grid.AddColumn();

        // The date header only scrolls horizontally, and only from code, following MainScroll.
        DateScroll = new ScrollViewer()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        DateCanvas = new Canvas();
        DateScroll.Content = DateCanvas;
        
        HeaderScroll = new ScrollViewer()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        HeaderCanvas = new Canvas();
        HeaderScroll.Content = HeaderCanvas;
        
        // The time label column only follows MainScroll's vertical offset.
        LabelScroll = new ScrollViewer()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        LabelCanvas = new Canvas()
        {
            Margin = new Thickness(2, 0, 2, 0)
        };
        LabelScroll.Content = LabelCanvas;
        
        // Both built-in bars are hidden; VerticalScroll and HorizontalScroll take their place.
        MainScroll = new ScrollViewer()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
        MainCanvas = new Canvas();
        MainScroll.Content = MainCanvas;
        // Row height and column width depend on the viewport size, so a resize redraws.
        MainScroll.SizeChanged += MainScroll_SizeChanged;
        MainScroll.ScrollChanged += MainScroll_ScrollChanged;
        MainScroll.PreviewMouseWheel += MainScroll_PreviewMouseWheel;

        // Drop target for blocks dragged from Block_MouseMove.
        MainCanvas.AllowDrop = true;
        MainCanvas.DragEnter += MainCanvas_DragEnter;
        MainCanvas.DragOver += MainCanvas_DragOver;
        MainCanvas.Drop += MainCanvas_Drop;
        
        grid.AddChild(new Border()
        {
            BorderBrush = Colors.LightGray.ToBrush(),
            BorderThickness = new Thickness(0,0,1,0)
        }, 0, 0, 2, 1);
        
        grid.AddChild(new Border()
        {
            BorderBrush = Colors.LightGray.ToBrush(),
            BorderThickness = new Thickness(0,0,0,1),
            Child = DateScroll
        }, 0, 1, 1, 2);

        HeaderBorder = new Border()
        {
            BorderBrush = Colors.LightGray.ToBrush(),
            BorderThickness = new Thickness(0,0,0,1),
            Child = HeaderScroll
        }; 
        grid.AddChild(HeaderBorder, 1, 1, 1, 2);
        
        grid.AddChild(new Border()
        {
            BorderBrush = Colors.LightGray.ToBrush(),
            BorderThickness = new Thickness(0,0,1,0),
            Child = LabelScroll
        }, 2, 0, 2, 1);

        grid.AddChild(new Border()
        {
            Child = MainScroll
        }, 2, 1, 2, 2);
        
        // Stand-alone scrollbars sit at half opacity until the mouse is over them.
        VerticalScroll = new ScrollBar();
        VerticalScroll.Scroll += VerticalScroll_Scroll;
        VerticalScroll.Opacity = 0.5;
        VerticalScroll.MouseEnter += Scroll_MouseEnter;
        VerticalScroll.MouseLeave += Scroll_MouseLeave;
        HorizontalScroll = new ScrollBar()
        {
            Orientation = Orientation.Horizontal
        };
        HorizontalScroll.Scroll += HorizontalScroll_Scroll;
        HorizontalScroll.Opacity = 0.5;
        HorizontalScroll.MouseEnter += Scroll_MouseEnter;
        HorizontalScroll.MouseLeave += Scroll_MouseLeave;
        grid.AddChild(VerticalScroll, 2, 2);
        grid.AddChild(HorizontalScroll, 3, 1);
        
        Content = grid;
        // The preview handler clears the selected cell on any left press, before the handlers on
        // cells or blocks run.
        PreviewMouseLeftButtonDown += CalendarControl_PreviewMouseLeftButtonDown;
    }

    private void CalendarControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ClearSelectedRectangle();
    }

    private void Scroll_MouseLeave(object sender, MouseEventArgs e)
    {
        if(sender is ScrollBar scroll)
            scroll.Opacity = 0.5;
    }

    private void Scroll_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is ScrollBar scroll)
            scroll.Opacity = 1.0;
    }

    /// <summary>
    /// Shift+wheel scrolls horizontally by the wheel delta. A delta of +120 moves the view 120 px
    /// left. The event is marked handled so the viewer does not also scroll vertically.
    /// </summary>
    private void MainScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            MainScroll.ScrollToHorizontalOffset(MainScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
    }

    private void HorizontalScroll_Scroll(object sender, ScrollEventArgs e)
    {
        MainScroll.ScrollToHorizontalOffset(e.NewValue);
    }

    private void VerticalScroll_Scroll(object sender, ScrollEventArgs e)
    {
        MainScroll.ScrollToVerticalOffset(e.NewValue);
    }

    /// <summary>
    /// Last horizontal and vertical offsets, restored after DoRender rebuilds the canvas contents.
    /// </summary>
    private (double, double) _currentScroll = (0, 0);
    
    /// <summary>
    /// Keeps headers, labels and stand-alone scrollbars aligned with the main view, and records the
    /// offsets for the next redraw.
    /// </summary>
    private void MainScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        LabelScroll.ScrollToVerticalOffset(e.VerticalOffset);
        HeaderScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
        DateScroll.ScrollToHorizontalOffset(e.HorizontalOffset);

        HorizontalScroll.Value = e.HorizontalOffset;
        VerticalScroll.Value = e.VerticalOffset;

        _currentScroll = (e.HorizontalOffset, e.VerticalOffset);
    }

    /// <summary>
    /// Subscribes through the ItemsSource property, which now returns the new value, after
    /// unhooking the old one; itemsChanged makes the next DoRender rebuild every Block.
    /// </summary>
    private static void ItemsSource_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CalendarControl calendarControl)
        {
            return;
        }

        if (e.OldValue is INotifyCollectionChanged oldNotify)
        {
            oldNotify.CollectionChanged -= calendarControl.Collection_Changed;
        }
        calendarControl.Render(itemsChanged: true);
        
        if (calendarControl.ItemsSource is INotifyCollectionChanged notify)
        {
            notify.CollectionChanged += calendarControl.Collection_Changed;
        }
    }

    private void Collection_Changed(object sender, NotifyCollectionChangedEventArgs e)
    {
        Render(itemsChanged: true);
    }

    private void MainScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Render();
    }

    /// <summary>
    /// Flattens _blocks into ((date, column key), bucket) pairs so every bucket can be visited in
    /// one loop.
    /// </summary>
    private IEnumerable<KeyValuePair<(DateTime, object), Column>> _allColumns => _blocks.SelectMany(x => x.Value.Select(y => new KeyValuePair<(DateTime, object), Column>((x.Key, y.Key), y.Value)));
   
    /// <summary>
    /// Column width, gap and row height from the last DoRender. Hit tests, drag math and
    /// empty-space lookups read these, so before the first render they are all zero.
    /// </summary>
    private double _colWidth;
    private double _colSpace;
    private double _rowHeight;

    /// <summary>
    /// Returns false without touching the current blocks when there is no ItemsSource or a required
    /// mapping is missing; RefreshColumns then skips the regroup. Otherwise it detaches the old
    /// blocks and builds a new Block, with bindings and a change handler, for every non-null item.
    /// </summary>
    private bool RecreateBlocksList()
    {
        if (ItemsSource == null)
        {
            return false;
        }

        var columnBinding = ColumnMapping;
        var dateBinding = DateMapping;
        var startBinding = StartTimeMapping;
        var endBinding = EndTimeMapping;
        var canAdjust = CanAdjustMapping;

        if (columnBinding == null || dateBinding == null || startBinding == null || endBinding == null)
        {
            return false;
        }
        
        foreach (IDisposable subscription in _oldSubscriptions)
        {
            subscription.Dispose();
        }
        _oldSubscriptions.Clear();

        _blockList.Clear();

        foreach (object item in ItemsSource)
        {
            if (item is null)
            {
                continue;
            }
            
            // The item becomes the block's displayed content and, through Content, the key used by
            // GetEmptySpace exclusions.
            Block block = new Block(this, item);
            block.SetBinding(Block.ColumnProperty, columnBinding);
            block.SetBinding(Block.StartTimeProperty, startBinding);
            block.SetBinding(Block.EndTimeProperty, endBinding);
            block.SetBinding(Block.DateProperty, dateBinding);
            // Only Binding objects with Mode set to TwoWay on both times qualify, since resize and
            // drop write StartTime and EndTime back through them. Other BindingBase kinds never
            // make a block adjustable.
            if (startBinding is Binding { Mode: BindingMode.TwoWay } && endBinding is Binding { Mode: BindingMode.TwoWay })
            {
                if (canAdjust != null)
                {
                    block.SetBinding(Block.CanAdjustProperty, canAdjust);
                }
                else
                {
                    block.CanAdjust = true;
                }
            }
            // The bindings set above have no explicit source, so they resolve against this
            // DataContext.
            block.DataContext = item;
            block.Background = Colors.Transparent.ToBrush();
            block.PropertyChanged += Block_PropertyChanged;
            
            // The closure captures this block, so disposing detaches the handler from exactly the
            // block it was added to.
            _oldSubscriptions.Add(new ActionDisposable(() =>
            {
                block.PropertyChanged -= Block_PropertyChanged;
            }));
            _blockList.Add(block);
        }

        return true;
    }

    /// <summary>
    /// A change of date or column moves the block to another bucket and needs a regroup; a change
    /// of time only changes the sub-column layout.
    /// </summary>
    private void Block_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if(sender is not Block block)
            return;
        
        if (e.PropertyName == nameof(Block.Column) || e.PropertyName == nameof(Block.Date))
        {
            Render(columnsChanged: true);
        }

        if (e.PropertyName == nameof(Block.StartTime) || e.PropertyName == nameof(Block.EndTime))
        {
            UpdateBlock(block);
        }
    }

    /// <summary>
    /// Column keys in left-to-right order: the Columns property's order, then keys first met on
    /// blocks.
    /// </summary>
    private List<object> _columns = new List<object>();
    /// <summary>
    /// (date, column key) pairs in the order DoRender drew them, used by the position lookups and
    /// by GetEmptySpace to rebuild x offsets.
    /// </summary>
    private List<(DateTime, object)> _columnList = new List<(DateTime, object)>();

    /// <summary>
    /// Rebuilds _blocks and _columns. A given Dates or Columns set limits which buckets exist and
    /// gives every date all listed columns, even empty ones; without them, dates and columns come
    /// from the blocks. For example, with Columns [A, B] and no Dates, a block on Mon/A creates Mon
    /// with A and B and lands in A, while a block on Tue/C creates Tue with A and B and is then
    /// skipped.
    /// </summary>
    private void RefreshColumns(bool itemsChanged = false)
    {
        if (itemsChanged)
        {
            if (!RecreateBlocksList())
            {
                return;
            }
        }
        
        _blocks.Clear();
        _columns.Clear();
        // True when no Columns property is set; blocks may then add new column keys.
        bool noColumns = true;
        
        if (Columns is not null)
        {
            noColumns = false;
            foreach (object column in Columns)
            {
                if(column is null)
                    continue;

                _columns.Add(column);
            }
        }

        bool noDates = true;
        if (Dates is not null)
        {
            noDates = false;
            foreach (DateTime date in Dates)
            {
                // Repeated dates in Dates collapse to one key.
                if (!_blocks.TryGetValue(date, out Dictionary<object, Column>? dates))
                {
                    dates = new Dictionary<object, Column>();
                    _blocks.Add(date, dates);
                    if (!noColumns)
                    {
                        foreach (object column in _columns)
                        {
                            // A repeated key in Columns makes TryAdd fail here and aborts the
                            // whole refresh with an exception.
                            if (!dates.TryAdd(column, new Column()))
                            {
                                throw new Exception($"Duplicate column {column} in Calendar");
                            }
                        }
                    }
                }
            }
        }
        
        foreach (Block block in _blockList)
        {
            object blockColumn = block.Column;
            DateTime blockStart = block.Date;
            
            // Blocks with no column cannot be placed and are left out of every bucket.
            if(blockColumn is null)
                continue;

            if (!_blocks.TryGetValue(blockStart, out Dictionary<object, Column>? dict))
            {
                // A fixed date list drops blocks on dates it does not contain.
                if (!noDates)
                {
                    continue;
                }
                
                dict = new Dictionary<object, Column>();
                _blocks.Add(blockStart, dict);
                if (!noColumns)
                {
                    foreach (object col in _columns)
                    {
                        if (!dict.TryAdd(col, new Column()))
                        {
                            throw new Exception($"Duplicate column {col} in Calendar");
                        }
                    }
                }
            }

            if (!dict.TryGetValue(blockColumn, out Column? column))
            {
                // A fixed column list drops blocks in columns it does not contain.
                if (!noColumns)
                {
                    continue;
                }
                
                column = new Column();
                dict.Add(blockColumn, column);
                // New keys are appended in the order blocks are met, which becomes their drawing
                // order.
                if (!_columns.Contains(blockColumn))
                {
                    _columns.Add(blockColumn);
                }
            }
            
            column.Blocks.Add(block);
        }

        // The column header row is hidden when there is at most one column to label.
        HeaderBorder.Visibility = _columns.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Payload passed through DragDrop. Offset is the mouse position inside the block when the drag
    /// began, so the drop can align the block's top rather than the cursor.
    /// </summary>
    private class BlockDragData
    {
        public BlockDragData(Block block, Point offset)
        {
            Block = block;
            Offset = offset;
        }

        public Block Block { get; }
        public Point Offset { get; }
    }

    private BlockDragData? _dragData;

    /// <summary>
    /// Gray rounded preview of a dragged block, placed by Block_GiveFeedback. It is not
    /// hit-testable, so drag events still reach the canvas underneath.
    /// </summary>
    private class BlockDragAdorner : Adorner
    {
        private Point _offset;
        public Point Offset
        {
            get => _offset;
            set
            {
                _offset = value;
                InvalidateVisual();
            }
        }
        
        public Size Size { get; set; }

        public BlockDragData? Data { get; set; }

        public BlockDragAdorner(UIElement adornedElement, BlockDragData? data) : base(adornedElement)
        {
            IsHitTestVisible = false;
            Data = data;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Offset holds the snapped position plus the grab offset, so subtracting Data.Offset puts
        /// the rectangle's corner at the snapped cell in the block's own coordinates.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect rect = new Rect((Offset - Data.Offset).ToPoint(), Size);
            
            drawingContext.DrawRoundedRectangle(Colors.Gray.ToBrush(0.5),
                new Pen(Colors.Black.ToBrush(), 1), rect, 5, 5);
        }
    }
    
    /// <summary>
    /// Border that represents one item: a canvas holding the templated content and two resize
    /// thumbs. Its dependency properties are bound to the item, and changes to Column, Date,
    /// StartTime and EndTime are raised as PropertyChanged for the owning control.
    /// </summary>
    private class Block : Border, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Turns a dependency property change into PropertyChanged named after the property, which
        /// matches the nameof checks in Block_PropertyChanged.
        /// </summary>
        private static void OnPropertyChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Block block)
            {
                return;
            }
            
            block.PropertyChanged?.Invoke(block, new PropertyChangedEventArgs(e.Property.Name));
        }
        
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.Register("Column", typeof(object), typeof(Block), new PropertyMetadata(OnPropertyChangedHandler));
        
        public static readonly DependencyProperty DateProperty =
            DependencyProperty.Register("Date", typeof(DateTime), typeof(Block), new PropertyMetadata(OnPropertyChangedHandler));
        
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof(TimeSpan), typeof(Block), new FrameworkPropertyMetadata(TimeSpan.Zero, OnPropertyChangedHandler));
        
        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(TimeSpan), typeof(Block), new PropertyMetadata(OnPropertyChangedHandler));
        
        /// <summary>
        /// No change callback, so toggling CanAdjust never re-renders; the thumbs' Visibility
        /// bindings follow it directly.
        /// </summary>
        public static readonly DependencyProperty CanAdjustProperty =
            DependencyProperty.Register("CanAdjust", typeof(bool), typeof(Block));

        public object? Column
        {
            get => GetValue(ColumnProperty);
            set => SetValue(ColumnProperty, value);
        }

        public DateTime Date
        {
            get => (DateTime) GetValue(DateProperty);
            set => SetValue(DateProperty, value);
        }

        public TimeSpan StartTime
        {
            get => (TimeSpan) GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        public TimeSpan EndTime
        {
            get => (TimeSpan) GetValue(EndTimeProperty);
            set => SetValue(EndTimeProperty, value);
        }

        public bool CanAdjust
        {
            get => (bool) GetValue(CanAdjustProperty);
            set => SetValue(CanAdjustProperty, value);
        }
        
        private ContentControl _contentControl;
        public ContentControl ContentControl => _contentControl;

        /// <summary>
        /// The item this block represents, as handed to the constructor.
        /// </summary>
        public object? Content => _contentControl.Content;

        /// <summary>
        /// Produces text such as "Block(A: 08:00 - 09:30)".
        /// </summary>
        public override string ToString()
        {
            return $"Block({Column}: {StartTime:hh\\:mm} - {EndTime:hh\\:mm})";
        }

        /// <summary>
        /// First sub-column and number of sub-columns spanned, set by
        /// RecalculateBlockPositionsForDay. Both are -1 until that runs.
        /// </summary>
        public int ColumnIndex { get; set; } = -1;
        public int NColumns { get; set; } = -1;

        /// <summary>
        /// Set when a drag pulls one thumb past the other. From then on the thumbs swap roles, so
        /// the thumb under the mouse keeps moving the edge it now marks.
        /// </summary>
        private bool _thumbReversed = false;
        
        private Thumb _topThumb;
        private Thumb _bottomThumb;
        
        /// <summary>
        /// Working times during a thumb drag. They are written to StartTime and EndTime only when
        /// the drag completes.
        /// </summary>
        private TimeSpan _thumbStart;
        private TimeSpan _thumbFinish;
        /// <summary>
        /// While true, the canvas SizeChanged handler leaves thumb and content positions to
        /// MoveThumb.
        /// </summary>
        private bool _thumbDragging;
        
        private CalendarControl _parent;

        /// <summary>
        /// Builds the content and thumbs, wires the drag and resize handlers, and forwards mouse
        /// buttons to the owning control's click and hold logic.
        /// </summary>
        public Block(CalendarControl parent, object content)
        {
            _parent = parent;

            Canvas canvas = new Canvas();
            _contentControl = new ContentControl()
            {
                Content = content,
                Background = Colors.Transparent.ToBrush()
            };
            // Every block's content template follows the owner's ItemTemplate.
            _contentControl.Bind(ContentControl.ContentTemplateProperty, parent, x => x.ItemTemplate, transformString: ".");
            canvas.Children.Add(_contentControl);
            
            _topThumb = new Thumb()
            {
                Height = 5,
                Cursor = Cursors.SizeNS,
                Template = _parent._thumbTemplate
            };
            // Resize thumbs are shown only while the block can be adjusted.
            _topThumb.Bind(VisibilityProperty, this, x => x.CanAdjust, new ObmeLor.WPF.BooleanToVisibilityConverter(Visibility.Visible, Visibility.Collapsed), transformString: ".");
            _bottomThumb = new Thumb()
            {
                Height = 5,
                Cursor = Cursors.SizeNS,
                Template = _parent._thumbTemplate
            };
            _bottomThumb.Bind(VisibilityProperty, this, x => x.CanAdjust , new ObmeLor.WPF.BooleanToVisibilityConverter(Visibility.Visible, Visibility.Collapsed), transformString: ".");
            
            _topThumb.DragStarted    += Thumb_DragStarted;
            _topThumb.DragDelta      += TopThumb_DragDelta;
            _topThumb.DragCompleted  += TopThumb_DragCompleted;
            _bottomThumb.DragStarted += Thumb_DragStarted;
            _bottomThumb.DragDelta   += BottomThumb_DragDelta;
            _bottomThumb.DragCompleted += BottomThumb_DragCompleted;

            // Starting positions only; the first SizeChanged moves the bottom thumb to the lower
            // edge.
            Canvas.SetTop(_topThumb, 0);
            Canvas.SetTop(_bottomThumb, 0);
            
            canvas.Children.Add(_topThumb);
            canvas.Children.Add(_bottomThumb);
            
            // Keeps thumbs and content as wide as the block. Outside a drag it also fills the
            // height with the content and pins the thumbs to the top and bottom edges, swapped
            // when reversed.
            canvas.SizeChanged += (_, _) =>
            {
                _topThumb.Width = canvas.ActualWidth;
                _bottomThumb.Width = canvas.ActualWidth;
                
                _contentControl.Width = canvas.ActualWidth;

                if (!_thumbDragging)
                {
                    _contentControl.Height = canvas.ActualHeight;
                    if (!_thumbReversed)
                    {
                        Canvas.SetTop(_topThumb, 0);
                        Canvas.SetTop(_bottomThumb, canvas.ActualHeight - _bottomThumb.Height);
                    }
                    else
                    {
                        Canvas.SetTop(_bottomThumb, 0);
                        Canvas.SetTop(_topThumb, canvas.ActualHeight - _bottomThumb.Height);
                    }
                }
            };

            MouseMove += Block_MouseMove;
            GiveFeedback += Block_GiveFeedback;
            // _clicked lets Block_MouseMove start a drag. Adjustable blocks mark the event handled
            // here; the owner then starts the hold timer.
            ContentControl.MouseLeftButtonDown += (o, e) =>
            {
                _clicked = true;
                if (CanAdjust)
                {
                    e.Handled = true;
                }
                parent.Block_MouseLeftButtonDown(this, e);
            };
            // Release ends any drag preview and lets the owner cancel the hold timer and raise
            // BlockClicked.
            ContentControl.MouseLeftButtonUp += (o, e) =>
            {
                _clicked = false;
                ClearAdorner();
                parent.Block_MouseLeftButtonUp(this, e);
            };
            ContentControl.MouseRightButtonUp += (o, e) =>
            {
                parent.Block_MouseRightButtonUp(this, e);
            };
            ContentControl.MouseLeave += ContentControl_MouseLeave;
            Child = canvas;
        }

        /// <summary>
        /// While dragging, snaps the preview to the column and nearest row under the screen cursor.
        /// With row height 100, grab offset Y 30 and cursor Y 275, the row is round(245 / 100) = 2,
        /// so the preview top lands at 200 on the canvas, shown in block coordinates.
        /// </summary>
        private void Block_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (_dragAdorner is not null)
            {
                var screen = System.Windows.Forms.Control.MousePosition;
                Point pos = _parent.MainCanvas.PointFromScreen(PointToScreen(default));
                Point dropPoint = _parent.MainCanvas.PointFromScreen(new Point(screen.X, screen.Y));
                if (_parent.TryGetColumnFromPosition(dropPoint, out DateTime date, out object? column, out var colX,
                        out var colWidth))
                {
                    
                    double blockY = dropPoint.Y;
                    int row = (int)Math.Round((blockY - _dragAdorner.Data.Offset.Y) / _parent._rowHeight);
                    _dragAdorner.Size = new Size(colWidth, ActualHeight);
                    _dragAdorner.Offset = (new Point(colX + _dragAdorner.Data.Offset.X, row * _parent._rowHeight + _dragAdorner.Data.Offset.Y) - pos).ToPoint();
                    
                }
            }
        }

        /// <summary>
        /// True only between a left press on the content and its release or the mouse leaving, so a
        /// drag can only start from a fresh press.
        /// </summary>
        private bool _clicked = false;
        private void ContentControl_MouseLeave(object sender, MouseEventArgs e)
        {
            _clicked = false;
        }

        private BlockDragAdorner? _dragAdorner;
        private AdornerLayer? _adornerLayer;
        /// <summary>
        /// Starts a drag-and-drop move of an adjustable block once the mouse moves with the left
        /// button held after a press. The hold timer is canceled so BlockHeld does not fire, and
        /// the preview is removed when DoDragDrop returns.
        /// </summary>
        private void Block_MouseMove(object sender, MouseEventArgs e)
        {
            if (!CanAdjust)
            {
                return;
            }
            
            if (!_clicked) 
                return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _parent.CancelPressedAction();

                ClearAdorner();
                
                Point offset = e.GetPosition(this);
                BlockDragData data = new BlockDragData(this, offset);
                _dragAdorner = new BlockDragAdorner(this, data);
                _adornerLayer = AdornerLayer.GetAdornerLayer(this);
                _adornerLayer.Add(_dragAdorner);

                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);

                ClearAdorner();
            }
        }

        /// <summary>
        /// Removes the preview only if one was added. Safe to call when no drag is active.
        /// </summary>
        private void ClearAdorner()
        {
            if (_adornerLayer is not null && _dragAdorner is not null)
            {
                _adornerLayer.Remove(_dragAdorner);
                _dragAdorner = null;
            }
        }
        
        private void CancelThumb()
        {
            _thumbDragging = false;
            
            double topPos = _parent.GetRow(StartTime) * _parent._rowHeight;
            double bottomPos = _parent.GetRow(EndTime) * _parent._rowHeight;

            var (topThumb, bottomThumb) = !_thumbReversed ? (_topThumb, _bottomThumb) : (_bottomThumb, _topThumb);
            
            Canvas.SetTop(this, topPos);
            Height = bottomPos - topPos;

            Canvas.SetTop(topThumb, 0);
            Canvas.SetTop(bottomThumb, Height - bottomThumb.Height);
            
            Canvas.SetTop(_contentControl, 0);
            _contentControl.Height = Height;
        }

        private void ReverseThumb()
        {
            _thumbReversed = !_thumbReversed;
        }
        
        /// <summary>
        /// Converts a thumb's pixel movement to time: amount / row height rows × RowInterval, so 25
        /// px at 100 px per 1-hour row adds 15 minutes. If the edges cross, the times swap and the
        /// roles reverse. The block grows to cover both the exact edge and the row boundary the
        /// edge will snap to. For example, a start at 08:15 gives a block top at 800 with the top
        /// thumb 25 px lower.
        /// </summary>
        private void MoveThumb(bool isTop, double amount)
        {
            if (_thumbReversed)
            {
                isTop = !isTop;
            }

            if (isTop)
            {
                // Dragging the top thumb up gives a negative amount and an earlier start.
                _thumbStart += _parent.RowInterval * (amount / _parent._rowHeight);
                if (_thumbStart > _thumbFinish)
                {
                    (_thumbStart, _thumbFinish) = (_thumbFinish, _thumbStart);
                    ReverseThumb();
                }
            }
            else
            {
                _thumbFinish += _parent.RowInterval * (amount / _parent._rowHeight);

                if (_thumbStart > _thumbFinish)
                {
                    (_thumbFinish, _thumbStart) = (_thumbStart, _thumbFinish);
                    ReverseThumb();
                }
            }

            double startPos = _parent.GetRow(_thumbStart) * _parent._rowHeight;
            double endPos = _parent.GetRow(_thumbFinish) * _parent._rowHeight;

            // Only the edge being dragged is rounded outward, floor for the start and ceiling for
            // the finish, so the content shows the span DragCompleted will commit.
            double moveStart = !isTop ? startPos : Math.Floor(_parent.GetRow(_thumbStart)) * _parent._rowHeight;
            double moveEnd = isTop ? endPos : Math.Ceiling(_parent.GetRow(_thumbFinish)) * _parent._rowHeight;
            
            double y = Math.Min(startPos, moveStart);

            Canvas.SetTop(this, y);
            Height = Math.Max(endPos, moveEnd) - y;
            
            var (topThumb, bottomThumb) = !_thumbReversed ? (_topThumb, _bottomThumb) : (_bottomThumb, _topThumb);


            Canvas.SetTop(topThumb, startPos - y);
            Canvas.SetTop(bottomThumb, endPos - y - bottomThumb.Height);
            
            Canvas.SetTop(_contentControl, moveStart - y);
            _contentControl.Height = moveEnd - moveStart;
            
            // Logs the block and content heights on each drag step.
            Logger.Send(LogType.Information, "", $"{Height} - {_contentControl.Height}");
        }

        /// <summary>
        /// Snaps the dragged edge to a whole row from StartHour, floor for the start and ceiling
        /// for the finish, so 08:15 becomes 08:00 and 10:40 becomes 11:00. It then commits both
        /// times and lays the block out again. Through the TwoWay bindings this updates the item,
        /// and PropertyChanged leads to a full sub-column recalculation.
        /// </summary>
        private void DragCompleted(bool isTop)
        {
            if (_thumbReversed)
            {
                isTop = !isTop;
            }
            
            if (isTop)
            {
                _thumbStart = Math.Floor(_parent.GetRow(_thumbStart)) * _parent.RowInterval + _parent.StartHour;
            }
            else
            {
                _thumbFinish = Math.Ceiling(_parent.GetRow(_thumbFinish)) * _parent.RowInterval + _parent.StartHour;
            }

            // Cleared before the times are committed so size changes from the coming render lay
            // out the thumbs normally.
            _thumbDragging = false;
            
            StartTime = _thumbStart;
            EndTime = _thumbFinish;
            
            double topPos = _parent.GetRow(_thumbStart) * _parent._rowHeight;
            double bottomPos = _parent.GetRow(_thumbFinish) * _parent._rowHeight;

            var (topThumb, bottomThumb) = !_thumbReversed ? (_topThumb, _bottomThumb) : (_bottomThumb, _topThumb);
            
            Canvas.SetTop(this, topPos);
            Height = bottomPos - topPos;

            Canvas.SetTop(topThumb, 0);
            Canvas.SetTop(bottomThumb, Height - bottomThumb.Height);
            
            Canvas.SetTop(_contentControl, 0);
            _contentControl.Height = Height;
        }

        /// <summary>
        /// Both thumbs start from the committed times. A reversal kept from an earlier drag still
        /// swaps their roles.
        /// </summary>
        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            _thumbStart = StartTime;
            _thumbFinish = EndTime;
            _thumbDragging = true;
        }
        
        private void TopThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            MoveThumb(true, e.VerticalChange);
        }
        private void TopThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            DragCompleted(true);
        }
        
        private void BottomThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            DragCompleted(false);
        }
        
        private void BottomThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            MoveThumb(false, e.VerticalChange);
        }
    }


    #region Drag Logic - Blocks

    /// <summary>
    /// Only this control's block payload is accepted; any other drag shows no drop effect.
    /// </summary>
    private void MainCanvas_DragOver(object? sender, DragEventArgs e)
    {
        e.Effects = DragDropEffects.None;
        if (e.Data.GetDataPresent(typeof(BlockDragData)))
        {
            e.Effects = DragDropEffects.Move;
        }
       
    }


    /// <summary>
    /// Moves a dropped block to the cell under the cursor, keeping its duration. The new start row
    /// is round((drop Y − grab Y) / row height). With row height 100, a 30-minute interval,
    /// StartHour 08:00, drop Y 460 and grab Y 40, that is round(4.2) = 4, so 10:00; a 90-minute
    /// block then ends at 11:30.
    /// </summary>
    private void MainCanvas_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(BlockDragData)))
        {
            Point pos = e.GetPosition(MainCanvas);
            if (e.Data.GetData(typeof(BlockDragData)) is not BlockDragData dragData)
            {
                return;
            }

            if (TryGetBlockFromPosition(pos, out var date, out var column, out var start, out var end, out var index))
            {
                int row = (int)Math.Round((pos.Y - dragData.Offset.Y) / _rowHeight);
                TimeSpan newStart = StartHour + (RowInterval * row);
                TimeSpan offset = dragData.Block.EndTime - dragData.Block.StartTime;
                TimeSpan newEnd = newStart + offset;

                // Start is clamped to one tick above midnight and end to 24 hours, independent of
                // StartHour and EndHour.
                TimeSpan minimum = TimeSpan.Zero.Add(TimeSpan.FromTicks(1));
                TimeSpan maximum = TimeSpan.FromHours(24);

                if (newStart < minimum)
                {
                    newStart = minimum;
                }

                if (newEnd > maximum)
                {
                    newEnd = maximum;
                }
                
                // Each assignment raises PropertyChanged and calls Render, but the pending flags
                // merge them into one redraw.
                dragData.Block.Column = column;
                dragData.Block.Date = date;
                dragData.Block.StartTime = newStart;
                dragData.Block.EndTime = newEnd;
            }
            
        }
    }

    private void MainCanvas_DragEnter(object? sender, DragEventArgs e)
    {
    }
    
    #endregion
    
    #region Drag Logic - Canvas Mouse Events

    /// <summary>
    /// Pending hold timer; null when no press is waiting for its 500 ms.
    /// </summary>
    private CancellationTokenSource? cts = null;

    /// <summary>
    /// A press on a block starts the hold timer; if it runs out before release or a drag, BlockHeld
    /// fires.
    /// </summary>
    private void Block_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not Block block)
            return;
        e.Handled = true;
        PressedAction(() => CallBlockEvent(BlockHeld, block, e));
    }

    /// <summary>
    /// Release cancels any pending hold and raises BlockClicked at once. ReleasedAction always runs
    /// its action, so a release after a hold still raises BlockClicked.
    /// </summary>
    private void Block_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if(sender is not Block block)
            return;
        e.Handled = true;
        ReleasedAction(() => CallBlockEvent(BlockClicked, block, e));
    }

    /// <summary>
    /// Right-button release on a block raises BlockRightClicked straight away, with no timer.
    /// </summary>
    private void Block_MouseRightButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if(sender is not Block block)
            return;
        e.Handled = true;
        CallBlockEvent(BlockRightClicked, block, e);
    }

    /// <summary>
    /// Replaces any earlier timer. The continuation runs on the UI synchronization context after
    /// 500 ms unless the token is canceled first, in which case it never runs. It clears cts before
    /// invoking the action.
    /// </summary>
    private void PressedAction(Action onHeld)
    {
        cts?.Cancel();
        cts = new CancellationTokenSource();
        Task.Delay(500)
            .ContinueWith(_ =>
                {
                    cts = null;
                    onHeld.Invoke();
                }, cts.Token, TaskContinuationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Used when a drag begins, so a press that turns into a drag never raises BlockHeld.
    /// </summary>
    private void CancelPressedAction()
    {
        cts?.Cancel();
    }

    private void ReleasedAction(Action onRelease)
    {
        cts?.Cancel();
        onRelease.Invoke();
    }

    /// <summary>
    /// Animated highlight over an empty span, created by a hold on a cell. ClearHeldSelection
    /// removes it on each new press and on each DoRender.
    /// </summary>
    private Border? _heldSelection;

    public void ClearHeldSelection()
    {
        MainCanvas.Children.Remove(_heldSelection);
        _heldSelection = null;
    }

    /// <summary>
    /// Raises the event with this control as sender, then opens the menu returned by
    /// args.GetContextMenu, if it has items, at the clicked element.
    /// </summary>
    private void CallBlockEvent(EventHandler<CalendarBlockEventArgs>? e, UIElement parent, CalendarBlockEventArgs args)
    {
        if(e is not null)
            e.Invoke(this, args);
        ContextMenu? contextMenu = args.GetContextMenu();
        if (contextMenu is not null && contextMenu.Items.Count > 0)
        {
            contextMenu.PlacementTarget = parent;
            contextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// Builds the event data from the block's current content, column, date and times, plus the
    /// click point.
    /// </summary>
    private void CallBlockEvent(EventHandler<CalendarBlockEventArgs>? e, Block block, Point point)
    {
        CallBlockEvent(e, block, new CalendarBlockEventArgs(block.Content, block.Column, block.Date, block.StartTime, block.EndTime, point));
    }
    /// <summary>
    /// Positions are given in MainCanvas coordinates, the same space as the layout and the position
    /// lookups.
    /// </summary>
    private void CallBlockEvent(EventHandler<CalendarBlockEventArgs>? e, Block block, MouseEventArgs args)
    {
        CallBlockEvent(e, block, args.GetPosition(MainCanvas));
    }
    
    /// <summary>
    /// Returns an empty space for the specified date, column, sub-column index and time point
    /// </summary>
    private Region GetEmptySpace(DateTime date, object column, int subColumnIndex, TimeSpan time, IEnumerable<object>? exclude = null)
    {
        //  Start is the end of the previous block, or null if there is no previous block
        //  End is the start of the next block, or null if there is no next block
        TimeSpan? start = null;
        TimeSpan? end = null;
        var point = time;
        
        double blockWidth = 0;
        // Exclusions are matched against Block.Content, so callers pass the items themselves. With
        // no exclusions the set is empty.
        HashSet<object>? excludedItems = exclude is not null ? exclude.ToHashSet() : [];

        
        double blockX = 0;
        // Adds up the same widths DoRender used, in the same order, to find the target column's x
        // offset.
        foreach (var (blockDate, blockColumnKey) in _columnList)
        {
            if (_blocks.TryGetValue(blockDate, out var dictionary) && dictionary.TryGetValue(blockColumnKey, out var blockColumn))
            {
                (int nColumns, double blockColumnWidth) = ColumnWidthMode switch
                {
                    CalendarColumnWidthMode.ConstantWidth => (1, _colWidth / blockColumn.Columns.Count),
                    CalendarColumnWidthMode.ConstantSubColumns => (blockColumn.Columns.Count, _colWidth),
                    _ => throw new InvalidEnumException<CalendarColumnWidthMode>(ColumnWidthMode)
                };

                double localWidth = nColumns * _colWidth + _colSpace;
                
                //  Have we located the correct column?
                if (date == blockDate && column == blockColumnKey)
                {
                    // Moves from the column's left edge to the requested sub-column.
                    blockX += subColumnIndex * blockColumnWidth;
                    
                    //  Get the block in the correct sub column
                    List<Block> dayBlocks = blockColumn.Blocks
                        .Where(x => !excludedItems.Contains(x.Content) && x.ColumnIndex <= subColumnIndex && subColumnIndex < x.ColumnIndex + x.NColumns)
                        .ToList();
                    
                    //  Sort them to find the start and end
                    dayBlocks.SortBy(x => x.StartTime);

                    //  Iterate the blocks to find the end of the last block before the time point, which becomes the start
                    //  and the start of the first block after the time point which becomes the end.
                    for (int i = 0; i < dayBlocks.Count; i++)
                    {
                        // Blocks are sorted by start. Each one starting at or before the time sets
                        // start to its end; the first that starts later sets end. With blocks 8–9
                        // and 11–12 and time 10:00, the span is 9:00–11:00. A time inside a block,
                        // say 8:30, gives start 9:00, which is after the time.
                        if (point < dayBlocks[i].StartTime)
                        {
                            end = dayBlocks[i].StartTime;
                            break;
                        }

                        start = dayBlocks[i].EndTime;
                    }

                    // Width is set only when the target is found; otherwise the region has width 0
                    // and X equals the total width walked.
                    blockWidth = blockColumnWidth;
                    break;
                }

                blockX += localWidth;
            }
        }

        return new Region(start, end, blockX, blockWidth);
    }

    /// <summary>
    /// Canvas Y to time: with StartHour 06:00, a 30-minute interval and 50 px rows, Y 125 is 2.5
    /// rows, so 07:15.
    /// </summary>
    public TimeSpan GetTime(Point point)
    {
        return StartHour + (point.Y / _rowHeight) * RowInterval;
    }
    
    /// <summary>
    /// Finds the empty span around a canvas point, by default at the time under the point. Returns
    /// false, with null bounds, when the point is outside every drawn column.
    /// </summary>
    public bool GetEmptySpace(Point pos, out TimeSpan? start, out TimeSpan? end, TimeSpan? time = null, IEnumerable<object>? exclude = null)
    {
        if (!TryGetBlockFromPosition(pos, out DateTime date, out object column, out _, out _, out int index))
        {
            start = null;
            end = null;
            return false;
        }

        var region = GetEmptySpace(date, column, index, time ?? StartHour + (pos.Y / _rowHeight) * RowInterval, exclude);

        start = region.Start;
        end = region.End;
        return true;
    }

    /// <summary>
    /// Empty span result: null Start or End means no block limits that side. X and Width are canvas
    /// pixels of the sub-column.
    /// </summary>
    public class Region
    {
        public Region(TimeSpan? start, TimeSpan? end, double x, double width)
        {
            Start = start;
            End = end;
            X = x;
            Width = width;
        }

        public TimeSpan? Start { get; }
        public TimeSpan? End { get; }

        public double X { get; }
        public double Width { get; }
    }
    
    #endregion

    #region Drag Logic - Canvas Drawing Events

    /// <summary>
    /// Fallbacks that give a held span's start or end when no block limits that side.
    /// </summary>
    public delegate TimeSpan? GetFillBlockHandler(DateTime date, object column, TimeSpan time);

    public GetFillBlockHandler GetFillBlockStart;
    public GetFillBlockHandler GetFillBlockEnd;

    /// <summary>
    /// A 500 ms hold on an empty cell adds or reuses the highlight border and animates it from the
    /// press point to the free span around the pressed time. It then raises BlockHeld with null
    /// content and that span. The highlight is placed just after the first block with the same date
    /// and column, or at the end of the children.
    /// </summary>
    private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not UIElement)
            return;

        if (!TryGetBlockFromPosition(e, out DateTime date, out object? column, out var start, out var end, out var index))
            return;

        var position = e.GetPosition(MainCanvas);
        
        ClearHeldSelection();
        
        // The press point and cell found now are captured for use when the timer fires.
        PressedAction(() =>
        {
            if (_heldSelection == null)
            {
                _heldSelection = new Border()
                {
                    Background = Colors.LightBlue.ToBrush(0.7)
                };
            }
            else
            {
                MainCanvas.Children.Remove(_heldSelection);
            }
            var block = MainCanvas.Children.OfType<Block>().FirstOrDefault(x => x.Date == date && x.Column == column);
           
            if (block is not null)
            {
                int idBlock = MainCanvas.Children.IndexOf(block);
                MainCanvas.Children.Insert(idBlock + 1, _heldSelection);
            } 
            else 
            {
               
                MainCanvas.Children.Add(_heldSelection);
            }
                
            var mousePoint = StartHour + (position.Y / _rowHeight) * RowInterval;

            var region = GetEmptySpace(date, column, index, mousePoint);
            
            // Each side takes the neighbouring block's edge, then the fill handler, then the
            // pressed cell's own bound. Holding at 10:20 between blocks 8–9 and 12–13 gives
            // 9:00–12:00; with no blocks and no handlers, the cell's 10:00–11:00.
            var blockStart = region.Start ?? GetFillBlockStart?.Invoke(date, column, mousePoint) ?? start;
            var blockEnd = region.End ?? GetFillBlockEnd?.Invoke(date, column, mousePoint) ?? end;

            double width = region.Width;
            // Hours to pixels. With StartHour 08:00, 1-hour rows of 100 px and span 9:00–12:00,
            // top is 100 and height 300.
            double top = (blockStart - StartHour).TotalHours / RowInterval.TotalHours * _rowHeight;
            double height = (blockEnd - blockStart).TotalHours / RowInterval.TotalHours * _rowHeight;

            var animationTime = TimeSpan.FromSeconds(0.2d);
            
            DoubleAnimation xPosAnimation = new DoubleAnimation() { From = position.X, To = region.X, Duration = animationTime };
            Storyboard.SetTarget(xPosAnimation, _heldSelection);
            Storyboard.SetTargetProperty(xPosAnimation, new PropertyPath("(Canvas.Left)"));
        
            DoubleAnimation widthAnimation = new DoubleAnimation() { From = 0, To = width, Duration = animationTime };
            Storyboard.SetTarget(widthAnimation, _heldSelection);
            Storyboard.SetTargetProperty(widthAnimation, new PropertyPath("Width"));
        
            DoubleAnimation startPosAnimation = new DoubleAnimation() { From = position.Y, To = top, Duration = animationTime };
            Storyboard.SetTarget(startPosAnimation, _heldSelection);
            Storyboard.SetTargetProperty(startPosAnimation, new PropertyPath("(Canvas.Top)"));
            
            DoubleAnimation heightAnimation = new DoubleAnimation() { From = 0, To = height, Duration = animationTime };
            Storyboard.SetTarget(heightAnimation, _heldSelection);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath("Height"));
        
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(xPosAnimation);
            storyboard.Children.Add(startPosAnimation);
            storyboard.Children.Add(widthAnimation);
            storyboard.Children.Add(heightAnimation);
            // The event is raised only after the 0.2 s animation completes.
            storyboard.Completed += (o, _) =>
            {
                CallBlockEvent(BlockHeld, block, new CalendarBlockEventArgs(null, column, date, blockStart, blockEnd, position));
            };
            storyboard.Begin();
        
        });
    }

    /// <summary>
    /// The one selected cell and its bounds. Its fill stays highlighted while other cells change
    /// only on hover.
    /// </summary>
    private CellPosition? _selectedRectanglePosition;
    private Rectangle? _selectedRectangle;

    /// <summary>
    /// Date, column and time bounds of a cell. Equals compares columns with object.Equals, so equal
    /// keys match.
    /// </summary>
    private class CellPosition
    {
        public CellPosition(DateTime date, object column, TimeSpan start, TimeSpan end)
        {
            Date = date;
            Column = column;
            Start = start;
            End = end;
        }

        public DateTime Date { get; }
        public object Column { get; }
        public TimeSpan Start { get; }
        public TimeSpan End { get; }

        public bool Equals(DateTime date, object column, TimeSpan start, TimeSpan end)
        {
            return date == Date && Equals(column, Column) && start == Start && end == End;
        }
    }

    /// <summary>
    /// The old cell goes back to the hover color if the mouse is still over it, otherwise
    /// transparent.
    /// </summary>
    private void ClearSelectedRectangle()
    {
        if (_selectedRectangle is not null)
        {
            _selectedRectangle.Fill = _selectedRectangle.IsMouseOver ? Colors.LightBlue.ToBrush(0.5) : Colors.Transparent.ToBrush();
            _selectedRectangle = null;
        }
    }

    /// <summary>
    /// Clears the selection only when a different cell is pressed. With nothing stored, the
    /// null-conditional result is null rather than false, so nothing is cleared.
    /// </summary>
    private void Rectangle_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!TryGetBlockFromPosition(e, out DateTime date, out object? column, out var start, out var end, out _))
            return;
        
        if(_selectedRectanglePosition?.Equals(date: date, column: column, start: start, end: end) == false)
        {
            ClearSelectedRectangle();
        }
    }

    /// <summary>
    /// Right-click selects the cell and raises BlockRightClicked right away, without the hold
    /// timer.
    /// </summary>
    private void Rectangle_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!TryGetBlockFromPosition(e, out DateTime date, out object? column, out var start, out var end, out _))
            return;

        var pos = e.GetPosition(MainCanvas);

        ClearSelectedRectangle();
        if (sender is Rectangle rect)
        {
            _selectedRectangle = rect;
            _selectedRectanglePosition = new CellPosition(date, column, start, end);
            rect.Fill = Colors.LightBlue.ToBrush(0.7);
        }

       
        CallBlockEvent(BlockRightClicked, sender as UIElement, new CalendarBlockEventArgs(null, column, date, start, end, pos));
    }
    
    /// <summary>
    /// Left release on a cell cancels any pending hold, then selects the cell and raises
    /// BlockClicked with that cell's bounds.
    /// </summary>
    private void Rectangle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!TryGetBlockFromPosition(e, out DateTime date, out object? column, out var start, out var end, out var index))
            return;

        var position = e.GetPosition(MainCanvas);
        
        ReleasedAction(() =>
        {
            ClearSelectedRectangle();
            if (sender is Rectangle rect)
            {
                _selectedRectangle = rect;
                _selectedRectanglePosition = new CellPosition(date, column, start, end);
                rect.Fill = Colors.LightBlue.ToBrush(0.7);
            }
            
            CallBlockEvent(BlockClicked, sender as UIElement, new CalendarBlockEventArgs(null, column, date, start, end, position));
        });
    }

    #endregion
    
    #region Drawing

    private Canvas DateCanvas;
    private Canvas HeaderCanvas;
    private Canvas LabelCanvas;
    private Canvas MainCanvas;

    private Border HeaderBorder;

    private ScrollViewer DateScroll;
    private ScrollViewer HeaderScroll;
    private ScrollViewer LabelScroll;
    private ScrollViewer MainScroll;

    private ScrollBar VerticalScroll;
    private ScrollBar HorizontalScroll;
    
    /// <summary>
    /// Pending work merged from Render calls and consumed by the next DoRender.
    /// </summary>
    private bool _columnsChanged = false;
    private bool _itemsChanged = false;
    
    /// <summary>
    /// A Canvas takes no size from its children, so the header height is set to the tallest label.
    /// </summary>
    private void ColumnHeader_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        HeaderCanvas.Height = HeaderCanvas.Children.OfType<FrameworkElement>().Select(x => x.ActualHeight).Max();
    }

    private void DateHeader_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        DateCanvas.Height = DateCanvas.Children.OfType<FrameworkElement>().Select(x => x.ActualHeight).Max();
    }
    
    /// <summary>
    /// Attached to the time labels: the label column width follows the widest label.
    /// </summary>
    private void Block_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        LabelCanvas.Width = LabelCanvas.Children.OfType<FrameworkElement>().Select(x => x.ActualWidth).Max();
    }

    /// <summary>
    /// _rerendering is true while a DoRender is queued. The last width and mode show whether the
    /// header labels must be rebuilt.
    /// </summary>
    private bool _recalculatePositions;
    private bool _rerendering;
    private double _lastColWidth;
    private CalendarColumnWidthMode _lastColumnWidthMode;
    
    /// <summary>
    /// Merges the requested work into the pending flags and queues at most one DoRender. A drop
    /// sets four block properties and calls Render four times, which still gives one redraw.
    /// </summary>
    private void Render(bool columnsChanged = false, bool itemsChanged = false, bool recalculatePositions = false)
    {
        _columnsChanged |= columnsChanged;
        _itemsChanged |= itemsChanged;
        _recalculatePositions |= recalculatePositions;
        if (_rerendering)
            return;
        _rerendering = true;
        Dispatcher.BeginInvoke(() => DoRender());
    }
    
    /// <summary>
    /// Flags are read and cleared first, so a Render call during this pass queues another pass
    /// rather than being lost.
    /// </summary>
    private void DoRender()
    {
        _rerendering = false;
        bool iChanged = _itemsChanged;
        bool cChanged = _columnsChanged;
        bool recalculatePositions = _recalculatePositions;
        _columnsChanged = false;
        _itemsChanged = false;
        _recalculatePositions = false;
        
        if(iChanged || cChanged)
            RefreshColumns(iChanged);

        // Clearing the sub-column layouts makes the loop below recompute them from the current
        // times.
        if (recalculatePositions)
        {
            foreach (var (_, column) in _allColumns)
            {
                column.Columns = null;
            }
        }
        
        ClearHeldSelection();
        // Number of rows, fractional if the span is not a whole multiple of the interval: 00:00 to
        // 24:00 in 1-hour rows gives 24.
        double timeHeight = (EndHour - StartHour).TotalHours / RowInterval.TotalHours;
        double rowHeight = Math.Max(RowHeight, MainScroll.ActualHeight / timeHeight) * Zoom;
        
        // Every child is re-added each pass; Block objects are reused, the cells and lines are
        // new.
        MainCanvas.Children.Clear();
        MainCanvas.Height = rowHeight * timeHeight;

        double minimumColumnWidth = MinimumColumnWidth;
        double spacing = 1;

        int totalColumns = 0;
        int totalColumnX = 0;
        
        // Fills in missing sub-column layouts. totalColumns counts sub-columns; totalColumnX
        // counts width units, which in ConstantWidth mode is one per date/column.
        foreach (var (_, column) in _allColumns)
        {
            if (column.Columns is null)
            {
                column.Columns = RecalculateBlockPositionsForDay(column.Blocks);
            }

            totalColumns += column.Columns.Count;
            totalColumnX += ColumnWidthMode == CalendarColumnWidthMode.ConstantSubColumns ? column.Columns.Count : 1;
        }

        // Gaps between date/column pairs: one fewer than the number of pairs.
        int sum = _blocks.Sum(x => x.Value.Count) - 1;
        
        // With a 1000 px viewport, ConstantSubColumns and three pairs of 1, 2 and 1 sub-columns,
        // there are 4 units and 2 gaps, so (1000 − 2) / 4 = 249.5, raised to MinimumColumnWidth if
        // smaller.
        double newColWidth = Math.Max((MainScroll.ActualWidth - spacing * sum) / totalColumnX, minimumColumnWidth);
        double oldColWidth = _lastColWidth;

        _lastColWidth = newColWidth;

        var newColumnWidth = _lastColumnWidthMode;
        _lastColumnWidthMode = ColumnWidthMode;

        // Header and date labels live on their own canvases and are rebuilt only when the width,
        // mode, columns or items change.
        bool changed = newColWidth != oldColWidth || newColumnWidth != ColumnWidthMode || cChanged || iChanged;
        
        if (changed)
        {
            HeaderCanvas.Children.Clear();
            DateCanvas.Children.Clear();
        }
        
        _rowHeight = rowHeight;
        _colWidth = newColWidth;
        _colSpace = spacing;

        // Smallest block top, used to scroll the earliest block into view.
        double lastStart = double.MaxValue;
        
        double x = 0;
        
        // Dates are drawn in chronological order whatever order they were added in; columns follow
        // _columns.
        var keys = _blocks.Keys.ToArray();
        Array.Sort(keys);

        // Regions grouped by their (Date, Column) pair for lookup per bucket.
        var regionsLookup = (Regions ?? Enumerable.Empty<CalendarRegion>()).GroupByDictionary(x => (x.Date, x.Column));
        
        _columnList.Clear();
        
        int columnCounter = 0;
        foreach (DateTime date in keys)
        {
            if (_blocks.TryGetValue(date, out Dictionary<object, Column>? dictionary))
            {
                if (changed)
                {
                    // Each date label spans the width units of all its columns plus the gaps
                    // between them.
                    int nColumns = ColumnWidthMode == CalendarColumnWidthMode.ConstantSubColumns ? dictionary.Sum(x => x.Value.Columns.Count) : dictionary.Count;
                    ContentControl dateLabel = new ContentControl()
                    {
                        Content = date,
                        Width = newColWidth * nColumns + spacing * (nColumns - 1)
                    };
                    dateLabel.Bind(ContentTemplateProperty, this,  x => x.DateTemplate, transformString: ".");
                    Canvas.SetLeft(dateLabel, x);
                    DateCanvas.Children.Add(dateLabel);
                    dateLabel.SizeChanged += DateHeader_SizeChanged;
                    
                    
                }
                
                int i = 0;
                foreach (object column in _columns)
                {
                    if (dictionary.TryGetValue(column, out Column? dict))
                    {
                        _columnList.Add((date, column));
                        var (columnCount, columnWidth) = ColumnWidthMode == CalendarColumnWidthMode.ConstantSubColumns
                            ? (dict.Columns.Count, newColWidth)
                            : (1, newColWidth / dict.Columns.Count);
                        
                        if (changed)
                        {
                            ContentControl label = new ContentControl()
                            {
                                Content = column,
                                Width = newColWidth * columnCount
                            };
                            label.Bind(ContentTemplateProperty, this,  x => x.HeaderTemplate, transformString: ".");

                            Canvas.SetLeft(label, x);
                            HeaderCanvas.Children.Add(label);
                            label.SizeChanged += ColumnHeader_SizeChanged;
                        }

                        // Regions are added before the cells, so the transparent cells lie above
                        // them and receive the mouse.
                        if (regionsLookup.TryGetValue((date, column), out var regions))
                        {
                            foreach (CalendarRegion region in regions)
                            {
                                Rectangle regionRect = new Rectangle()
                                {
                                    Width = newColWidth * columnCount,
                                    Height = (region.End - region.Start).TotalHours / RowInterval.TotalHours * rowHeight
                                };
                                regionRect.Bind(Shape.FillProperty, region, x => x.Background, transformString: ".");
                                Canvas.SetLeft(regionRect, x);
                                Canvas.SetTop(regionRect, (region.Start - StartHour).TotalHours / RowInterval.TotalHours * rowHeight);
                                MainCanvas.Children.Add(regionRect);
                            }
                        }
                        //  Backdrop rectangles
                        int rowCount = 0;
                        // One transparent cell per row takes the hover, click and hold handling
                        // for empty space. 08:00 to 18:00 with 1-hour rows gives 10 cells.
                        for (TimeSpan rowTime = StartHour; rowTime < EndHour; rowTime += RowInterval)
                        {
                            Rectangle cell = new Rectangle()
                            {
                                Width = newColWidth * columnCount,
                                Height = rowHeight,
                                Fill = new SolidColorBrush(Colors.Transparent)
                            };
                            Rectangle rectangle = cell;
                            cell.MouseEnter += (object o, MouseEventArgs e) =>
                            {
                                // The selected cell keeps its selection fill while the mouse
                                // passes over it.
                                if (rectangle != _selectedRectangle)
                                {
                                    rectangle.Fill = Colors.LightBlue.ToBrush(0.5);
                                }
                            };
                            cell.MouseLeave += (object o, MouseEventArgs e) =>
                            {
                                if (rectangle != _selectedRectangle)
                                {
                                    rectangle.Fill = Colors.Transparent.ToBrush();
                                }
                            };
                           
                            cell.MouseLeftButtonDown += Rectangle_MouseLeftButtonDown;
                            cell.MouseLeftButtonUp += Rectangle_MouseLeftButtonUp;
                            cell.MouseRightButtonDown += Rectangle_MouseRightButtonDown;
                            cell.MouseRightButtonUp += Rectangle_MouseRightButtonUp;
                            Canvas.SetLeft(cell, x);
                            Canvas.SetTop(cell, rowCount * rowHeight);
                            MainCanvas.Children.Add(cell);
                            rowCount++;
                        }

                        //  Blocks
                        double currentX = x;

                        // Each block is placed at its sub-column's left edge and spans NColumns
                        // sub-columns, so it can reach across free space to the right.
                        foreach (List<Block> subColumn in dict.Columns)
                        {
                            foreach (var block in subColumn)
                            {
                                double blockY = GetRow(block.StartTime) * rowHeight;

                                lastStart = Math.Min(blockY, lastStart);
                                
                                Canvas.SetTop(block, blockY);
                                Canvas.SetLeft(block, x);
                                // Duration in rows × row height, never less than
                                // MinimumBlockHeight.
                                block.Height = Math.Max((GetRow(block.EndTime) - GetRow(block.StartTime)) * rowHeight, MinimumBlockHeight);
                                block.Width = columnWidth * block.NColumns;

                                MainCanvas.Children.Add(block);
                            }

                            if (ColumnWidthMode == CalendarColumnWidthMode.ConstantSubColumns)
                            {
                                x += newColWidth;
                            }
                            else
                            {
                                x += columnWidth;
                            }
                            
                        }
                        
                        // In ConstantWidth mode the whole date/column advances by exactly one
                        // column width.
                        if (ColumnWidthMode == CalendarColumnWidthMode.ConstantWidth)
                        {
                            x = currentX + newColWidth;
                        }

                        // While the counter is below totalColumns − 1, a separator line is drawn
                        // at the right edge, followed by a spacing gap.
                        if (columnCounter < totalColumns - 1)
                        {
                            Rectangle gapLine = new Rectangle()
                            {
                                Width = 0.75,
                                Height = MainCanvas.Height,
                                Fill = new SolidColorBrush(Colors.LightGray)
                            };
                            Canvas.SetLeft(gapLine, x);
                            MainCanvas.Children.Add(gapLine);

                            if (changed)
                            {
                                Rectangle headerLine = new Rectangle()
                                {
                                    Width = 0.75,
                                    Fill = new SolidColorBrush(Colors.LightGray)
                                };
                                // Header separators follow the header canvas height as the labels
                                // resize it.
                                headerLine.Bind(Shape.HeightProperty, HeaderCanvas, x => x.ActualHeight, transformString: ".");
                                Canvas.SetLeft(headerLine, x);
                                HeaderCanvas.Children.Add(headerLine);
                                
                                // The date separator is drawn after the last column of each date.
                                if (i == dictionary.Count - 1)
                                {
                                    Rectangle dateLine = new Rectangle()
                                    {
                                        Width = 0.75,
                                        Fill = new SolidColorBrush(Colors.LightGray)
                                    };
                                    dateLine.Bind(Shape.HeightProperty, DateCanvas, x => x.ActualHeight, transformString: ".");
                                    Canvas.SetLeft(dateLine, x);
                                    DateCanvas.Children.Add(dateLine);
                                }
                            }
                        
                            x += spacing;
                        
                        }

                        i++;
                        columnCounter++;
                    }
                }
            }
        }

        MainCanvas.Width = Math.Floor(x);
        HeaderCanvas.Width = Math.Floor(x);
        DateCanvas.Width = Math.Floor(x);
        
        VerticalScroll.Minimum = 0;
        // The stand-alone bars scroll over content minus viewport; they are collapsed when less
        // than 1 px can be scrolled.
        VerticalScroll.Maximum = MainCanvas.Height - MainScroll.ActualHeight;
        VerticalScroll.ViewportSize = MainScroll.ActualHeight;
        VerticalScroll.Visibility = VerticalScroll.Maximum < 1 ? Visibility.Collapsed : Visibility.Visible;
        
        HorizontalScroll.Minimum = 0;
        HorizontalScroll.Maximum = MainCanvas.Width - MainScroll.ActualWidth;
        HorizontalScroll.ViewportSize = MainScroll.ActualWidth;
        HorizontalScroll.Visibility = HorizontalScroll.Maximum < 1 ? Visibility.Collapsed : Visibility.Visible;

        if (lastStart == double.MaxValue)
        {
            MainScroll.ScrollToHorizontalOffset(_currentScroll.Item1);
            MainScroll.ScrollToVerticalOffset(_currentScroll.Item2);
        }
        else
        {
            MainScroll.ScrollToHorizontalOffset(_currentScroll.Item1);
            // When blocks exist, the view scrolls down to half a row above the earliest block if
            // it is not already further down. Earliest at 800 with 100 px rows and offset 0 gives
            // 750.
            MainScroll.ScrollToVerticalOffset(Math.Max(lastStart - rowHeight / 2, _currentScroll.Item2));
        }
        
        
        //  Draw row separators, and labels
        
        
        List<FrameworkElement> children = new List<FrameworkElement>();
        LabelCanvas.Children.Clear();
        LabelCanvas.Height = MainCanvas.Height;
        
        // Lines and labels mark row boundaries only, not the top or bottom edge: 00:00 to 24:00
        // hourly gives 23, labeled 01:00 to 23:00.
        double y = rowHeight;
        //  Draw row lines
        for (TimeSpan blab = StartHour + RowInterval; blab < EndHour; blab += RowInterval)
        {
            Rectangle rectangle = new Rectangle()
            {
                Width = MainCanvas.Width,
                Height = 0.75,
                Fill = new SolidColorBrush(Colors.LightGray)
            };
            Canvas.SetLeft(rectangle, 0);
            Canvas.SetTop(rectangle, y);
            children.Add(rectangle);
            
            // The label is moved up 5 px from its row boundary.
            var label = new TextBlock()
            {
                Text = blab.ToString("hh\\:mm"),
                Margin = new Thickness(0, -5, 0, 0),
                FontSize = 10
            };
            label.SizeChanged += Block_SizeChanged;
            Canvas.SetTop(label, y);
            LabelCanvas.Children.Add(label);

            y += rowHeight;
        }
        // The lines are inserted at the front of the children so regions, cells and blocks are
        // drawn above them.
        for (int i = 0; i < children.Count; i++)
        {
            MainCanvas.Children.Insert(i, children[i]);
        }
    }

    /// <summary>
    /// Splits a bucket's blocks into sub-columns of non-overlapping blocks and sets each block's
    /// ColumnIndex and NColumns. It sorts the given list in place. For A 8–10, B 9–11 and C 10–12,
    /// sub-column 0 is A and C, sub-column 1 is B. A and C reach B's sub-column, so they span one;
    /// B is last, so it spans one.
    /// </summary>
    private static List<List<Block>> RecalculateBlockPositionsForDay(List<Block> dayBlocks)
    {
        dayBlocks.SortBy(x => x.StartTime);
        List<List<Block>> subColumns = [];

        //  For overlapping events, we need to split them into "sub-columns", and adjust their widths and left positions
        //      accordingly. e.g.
        
        //  TimeBlock 1 is at 8am, and ends at 11am
        //  TimeBlock 2 is at 8am, and ends at 9am
        //  TimeBlock 3 is at 10am, and ends at 1pm

        //  TimeBlock 1 has a width of 50%, and a left of 0% of its original column
        //  TimeBlock 2 has a width of 50%, and a left of 50% of its original column
        //  TimeBlock 3 has a width of 50%, and a left of 50% of its original column
            
        while (dayBlocks.Count > 0)
        {
            // Blocks that overlap the current sub-column wait here for the next pass.
            List<Block> nextBlocks = new List<Block>(dayBlocks.Count - 1);
            List<Block> currentColumn = new List<Block>(dayBlocks.Count);

            //  Add the first block to the current column
            TimeSpan currentEnd = TimeSpan.MinValue;
            Block? lastBlock = null;
            
            foreach (Block block in dayBlocks)
            {
                //  If the block overlaps, add to the next set
                if (lastBlock is not null && block.StartTime < currentEnd)
                {
                    // Blocks are sorted by start, so comparing with the last accepted block's end
                    // is enough to detect an overlap.
                    nextBlocks.Add(block);
                }   
                else
                {
                    currentColumn.Add(block);
                    // Touching blocks, where one ends exactly when the next starts, share a
                    // sub-column.
                    currentEnd = block.EndTime;
                    lastBlock = block;
                }
            }
            
            subColumns.Add(currentColumn);
            dayBlocks = nextBlocks;
        }

        for (int i = 0; i < subColumns.Count; i++)
        {
            foreach (var block in subColumns[i])
            {
                int length = -1;
                
                for (int j = i + 1; j < subColumns.Count; j++)
                {
                    foreach (var jblock in subColumns[j])
                    {
                        // Half-open overlap test: a later sub-column blocks the span only if the
                        // times truly intersect.
                        if (block.StartTime < jblock.EndTime && block.EndTime > jblock.StartTime)
                        {
                            length = j - i;
                            break;
                        }
                    }

                    if (length > -1)
                    {
                        break;
                    }
                }
                
                // A block with no overlap in any later sub-column stretches to the last
                // sub-column.
                block.NColumns = length > -1 ? length : subColumns.Count - i;
                block.ColumnIndex = i;
            }
        }

        // An empty bucket still gets one sub-column, so it keeps its width and cells.
        if (subColumns.Count == 0)
        {
            subColumns.Add(new List<Block>());
        }
        
        return subColumns;
    }
    
    #endregion
    
    /// <summary>
    /// Walks the drawn columns, subtracting each width until the x coordinate falls inside one.
    /// Returns that column's left edge and its full width including the trailing gap. With widths
    /// 201 and 101, x 250 lands in the second, at columnX 201.
    /// </summary>
    private bool TryGetColumnFromPosition(
        Point point,
        out DateTime date,
        [NotNullWhen(true)] out object? column,
        out double columnX,
        out double width)
    {
        column = null;
        date = DateTime.MinValue;
        columnX = 0;
        width = 0;
        double x = point.X;

        foreach ((DateTime blockDate, object columnKey) in _columnList)
        {
            if(!_blocks.TryGetValue(blockDate, out var dictionary) || !dictionary.TryGetValue(columnKey, out var blockColumn))
                continue;
            (int nColumns, double blockColumnWidth) = ColumnWidthMode switch
            {
                CalendarColumnWidthMode.ConstantWidth => (1, _colWidth / blockColumn.Columns.Count),
                CalendarColumnWidthMode.ConstantSubColumns => (blockColumn.Columns.Count, _colWidth),
                _ => throw new InvalidEnumException<CalendarColumnWidthMode>(ColumnWidthMode)
            };

            double localWidth = nColumns * _colWidth + _colSpace;

            //  Have we located the correct column?
            if (x < localWidth)
            {
                column = columnKey;
                date = blockDate;
                width = localWidth;
                break;
            }

            columnX += localWidth;
            x -= localWidth;
        }
        
        
        return column is not null;
    }
    
    /// <summary>
    /// Finds the row cell and sub-column under a canvas point. With 50 px rows, 30-minute intervals
    /// and StartHour 08:00, Y 130 is row 2, so 09:00–09:30. With column width 100 and pairs of 2
    /// and 1 sub-columns, x 250 passes 201, leaving 49 in the second pair, so index 0.
    /// </summary>
    private bool TryGetBlockFromPosition(
        Point point,
        out DateTime blockDate,
        [NotNullWhen(true)] out object? column,
        out TimeSpan start,
        out TimeSpan end,
        out int index)
    {
        int split = (int)Math.Floor(point.Y / _rowHeight);

        start = StartHour + ((RowInterval) * split);
        end = StartHour + (RowInterval * (split + 1));

        // Bounds are clamped to the displayed hours, so a point above or below the rows still
        // yields a valid range.
        if (start < StartHour)
        {
            start = StartHour;
        }

        if (end > EndHour)
        {
            end = EndHour;
        }

        column = null;
        index = -1;
        blockDate = DateTime.MinValue;
        
        double x = point.X;

        foreach ((DateTime date, object columnKey) in _columnList)
        {
            if(!_blocks.TryGetValue(date, out var dictionary) || !dictionary.TryGetValue(columnKey, out var blockColumn))
                continue;
            
            (int nColumns, double blockColumnWidth) = ColumnWidthMode switch
            {
                CalendarColumnWidthMode.ConstantWidth => (1, _colWidth / blockColumn.Columns.Count),
                CalendarColumnWidthMode.ConstantSubColumns => (blockColumn.Columns.Count, _colWidth),
                _ => throw new InvalidEnumException<CalendarColumnWidthMode>(ColumnWidthMode)
            };

            double localWidth = nColumns * _colWidth + _colSpace;

            //  Have we located the correct column?
            if (x < localWidth)
            {
                column = columnKey;
                // Capped at the last sub-column, so a point in the trailing gap maps to it.
                index = Math.Min((int)Math.Floor(x / blockColumnWidth), blockColumn.Columns.Count - 1);
                blockDate = date;
                break;
            }

            x -= localWidth;
        }

        return column is not null;
    }

    private bool TryGetBlockFromPosition(
        MouseEventArgs e,
        out DateTime blockDate,
        [NotNullWhen(true)] out object? column,
        out TimeSpan start,
        out TimeSpan end,
        out int index)
    {
        var point = e.GetPosition(MainCanvas);
        return TryGetBlockFromPosition(point, out blockDate, out column, out start, out end, out index);
    }

    /// <summary>
    /// Fractional row for a time: 09:30 with StartHour 08:00 and 1-hour rows is 1.5.
    /// </summary>
    private double GetRow(TimeSpan time)
    {
        return (time - StartHour).TotalHours / RowInterval.TotalHours;
    }

    /// <summary>
    /// Any time change recomputes every bucket's sub-columns, not only the changed block's.
    /// </summary>
    private void UpdateBlock(Block block)
    {
        Render(recalculatePositions: true);
    }
    
    /// <summary>
    /// Bucket for one date and column: its blocks and their sub-column layout, which stays null
    /// until DoRender computes it.
    /// </summary>
    private class Column
    {
        public List<Block> Blocks { get; set; } = new List<Block>();
        public List<List<Block>>? Columns { get; set; } = null;
        
        public Column()
        {
        }
    }

    /// <summary>
    /// Runs the given action on each Dispose call.
    /// </summary>
    private class ActionDisposable : IDisposable
    {
        private Action _action;

        public ActionDisposable(Action onDispose)
        {
            _action = onDispose;
        }
        public void Dispose()
        {
            _action();
        }
    }
}
