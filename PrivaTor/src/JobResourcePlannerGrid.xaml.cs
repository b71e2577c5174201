/*
 * Renders a job resource planner as a grid: a frozen name column listing jobs with their stages
 * indented beneath, then one column per entry in Dates showing each item's amount for that day.
 * Cell backgrounds combine the item's own values and required amounts, a stage's date range, the
 * item's working-day breakdown and the planner's per-day totals and availability. Selection works
 * on single cells, and GetSelectedCells reads them from the same UI component instance the grid
 * creates. Dates and Planner need to be set before columns load and cells render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor;

public partial class JobResourcePlannerGrid : DynamicItemsListGrid<JobResourcePlannerGridItem>
{
    /// <summary>
    /// Dereferenced with ! when colouring enabled date cells that have no value, so it must be set
    /// before those cells render.
    /// </summary>
    public JobResourcePlanner? Planner { get; set; } = null;

    /// <summary>
    /// Read when columns are loaded; each date yields one column.
    /// </summary>
    public DateTime[] Dates { get; set; } = Array.Empty<DateTime>();
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        // Base options are not kept; only multi-select is turned on.
        options.Clear();

        options.MultiSelect = true;

    }

    protected override bool CanSort() => false;


    /// <summary>
    /// A fresh column set for the item type; the visible columns are added in OnColumnsLoaded.
    /// </summary>
    protected override DynamicGridColumns LoadColumns() => new DynamicGridColumns<JobResourcePlannerGridItem>();

    protected override void OnColumnsLoaded(List<DynamicColumnBase> columns, DynamicGridColumnGroupings groupings)
    {
        base.OnColumnsLoaded(columns, groupings);

        columns.Add(new DynamicTemplateColumn((row) => {
            var item = LoadItem(row);
            var stackPanel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 0, 0, 0) };
            if (item.JobStage is not null)
            {
                var siblings = Items.Where(x => x.JobStage is not null && x.ParentID ==  item.ParentID).ToList();
                var isLast = siblings.Last() == item;

                var line = new Canvas()
                {
                    Width = 10,
                    Height = 20,
                    Margin = new Thickness(3, 0, 3, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var len1 = 12;
                var len2 = 10;
                line.Children.Add(new Line()
                {
                    X1 = 0,
                    Y1 = 0,
                    X2 = 0,
                    Y2 = len1,
                    Stroke = Colors.DarkGray.ToBrush(1d),
                    StrokeThickness = 1,
                });
                line.Children.Add(new Line()
                {
                    X1 = 0,
                    Y1 = len1,
                    X2 = len2,
                    Y2 = len1,
                    Stroke = Colors.DarkGray.ToBrush(1d),
                    StrokeThickness = 1,
                });

                stackPanel.Children.Add(line);
            }
            // Job and Available rows show their name upright; stage rows show it in italics.
            stackPanel.Children.Add(new TextBlock { Text = item.Name, VerticalAlignment = VerticalAlignment.Center, FontStyle = item.JobStage is null ? FontStyles.Normal : FontStyles.Italic });

            return stackPanel;
        }) { HeaderText = "Project Name", Width = 250 });


        // Each column is tagged with its date; tooltip and colouring code read that tag to find
        // the day a cell belongs to.
        foreach (DateTime date in Dates)
        {
            columns.Add(new DynamicTextColumn(row =>
            {
                if (row is null) return null;
                double av = LoadItem(row).Values.GetValueOrDefault(date);
                // Zero or negative amounts show blank; others show two decimals, so 1.5 displays
                // as 1.50.
                if (av <= 0) return "";
                return av.ToString("F2");
            }, null)
            {
                HeaderText = date.ToString("dd/MM"),
                Width = 50,
                Tag = date,
                ToolTip = Column_ToolTip
            });
        }
    }

    /// <summary>
    /// Gives a tooltip only on date columns where the item still has a positive required amount for
    /// that day.
    /// </summary>
    private FrameworkElement? Column_ToolTip(DynamicActionColumn column, CoreRow? row)
    {
        if (row == null) return null;
        if (column.Tag is DateTime date)
        {
            JobResourcePlannerGridItem item = LoadItem(row);
            var rq = item.Required.GetValueOrDefault(date);
            if (rq > 0)
            {
                var av = item.Values.GetValueOrDefault(date);
                // Whole numbers print without decimals, so 2 gives "2" while 1.25 gives "1.25".
                string nMissing = rq == Math.Floor(rq) ? rq.ToString("N0") : rq.ToString("N2");
                return column.TextToolTip(nMissing + " more employees are required to be added to this day.");
            }
        }
        return null;
    }

    public (CoreRow? Row, DynamicColumnBase Column)[] GetSelectedCells()
    {
        return UIComponent.SelectedCells;
    }

    private UIComponentClass? _uiComponent;

    /// <summary>
    /// Created lazily and cached so CreateUIComponent and GetSelectedCells share one instance.
    /// </summary>
    private UIComponentClass UIComponent => _uiComponent ??= new UIComponentClass(this);

    protected override IDynamicGridUIComponent CreateUIComponent() => UIComponent;


    private class UIComponentClass : DynamicGridGridUIComponent<JobResourcePlannerGridItem>
    {
        private JobResourcePlannerGrid Grid;

        public UIComponentClass(JobResourcePlannerGrid grid)
        {
            Grid = grid;

            // Freezing one column keeps the name column in view while the date columns scroll.
            Parent = grid;
            FrozenColumns = 1;

            SelectionUnit = DynamicGridSelectionUnit.Cell;
        }

        /// <summary>
        /// Colour order for date cells: any positive value is green; a day outside a stage's range
        /// is grey; otherwise the planner's totals decide, grey when there is no or zero total,
        /// salmon when there is no or zero availability, else yellow. Non-date columns get null.
        /// </summary>
        private Color? GetColour(CoreRow row, DynamicColumnBase column)
        {
            if (column.Tag is not DateTime date) { return null; }
            JobResourcePlannerGridItem item = Grid.LoadItem(row);
            if (item.Values.GetValueOrDefault(date) > 0)
            {
                return Colors.DarkSeaGreen;
            }
            else if (!item.IsEnabled(date))
            {
                return Colors.LightGray;
            }
            else
            {
                double? total = Grid.Planner!.GetTotal(date);
                double? available = Grid.Planner!.GetAvailable(date);
                if (total is null || total == 0) return Colors.LightGray;
                if (available is null || available == 0) return Colors.LightSalmon;
                return Colors.LightYellow;
            }
        }

        protected override Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            var colour = GetColour(row, column);
            if (column.Tag is DateTime date)
            {
                JobResourcePlannerGridItem item = Grid.LoadItem(row);
                var required = item.Required.GetValueOrDefault(date);
                // When an amount is still required the cell is split left to right: the normal
                // colour, then salmon for the required share. For value 3 and required 1, ratio =
                // 1 - 1/4 = 0.75, so the last quarter is salmon.
                if (required > 0)
                {

                    var total = item.Values.GetValueOrDefault(date) + required;

                    var ratio = 1.0d - required / total;

                    // The two stops sit 0.02 apart around the ratio, giving a near-hard edge
                    // instead of a smooth fade.
                    return new LinearGradientBrush()
                    {
                        StartPoint = new(ratio - 0.01, 0),
                        EndPoint = new(ratio + 0.01, 0),
                        GradientStops = new GradientStopCollection(
                            [
                                new GradientStop(colour ?? Colors.Transparent, 0),
                                new GradientStop(Colors.Salmon, 1),
                            ]
                        ),
                        Opacity = 0.8d
                    };
                }
                else
                { 
                    // Non-working days of an item with a working-hours breakdown are hatched only
                    // when the cell would otherwise be yellow.
                    if (item.WorkingHours is not null)
                    { 
                        var day = date.DayOfWeek;
                        // Indexed by DayOfWeek, where Sunday is 0, so the list must hold seven
                        // entries starting with Sunday.
                        if (!item.WorkingHours[(int)day].IsWorkingDay)
                        { 
                            if (colour == Colors.LightYellow)
                            { 
                                // Create brush
                                var brush = new DrawingBrush();

                                // Create a DrawingGroup containing the cross-hatch pattern
                                var drawingGroup = new DrawingGroup();

                                // Background
                                int BackBrushSize = 30;
                                GeometryDrawing backgroundDrawing = new(Brushes.LightYellow, null, new RectangleGeometry(new Rect(0, 0,
                                    BackBrushSize, BackBrushSize)));

                                int Line_Spacing = 3;
                                int Line_Thickness = 2;
                                GeometryGroup lines = new GeometryGroup();
                                // Diagonals start at 3 and repeat every 6 units; this loop covers
                                // the upper-left triangle from the left and top edges, the next
                                // covers the lower-right from the bottom and right edges.
                                for (int y = Line_Spacing; y < BackBrushSize; y += Line_Spacing * 2 )
                                { 
                                    lines.Children.Add(new LineGeometry(){
                                        StartPoint = new Point(0, y),
                                        EndPoint = new Point(y, 0),
                                    });
                                }
                                
                                for (int x = Line_Spacing; x < BackBrushSize; x += Line_Spacing * 2)
                                { 
                                    lines.Children.Add(new LineGeometry(){
                                        StartPoint = new Point(x, BackBrushSize),
                                        EndPoint = new Point(BackBrushSize, x),
                                    });
                                }

                                GeometryDrawing linesDrawing = new(null, new Pen(Brushes.LightGray, Line_Thickness), lines);


                                drawingGroup.Children.Add(backgroundDrawing);
                                drawingGroup.Children.Add(linesDrawing);

                                // Assign the DrawingGroup to the DrawingBrush
                                brush.Drawing = drawingGroup;

                                // Set the Viewport, ViewportUnits and TileMode
                                brush.Viewport = new Rect(0, 0, BackBrushSize, BackBrushSize);
                                brush.ViewportUnits = BrushMappingMode.Absolute;
                                brush.Viewbox = new Rect(0, 0, BackBrushSize, BackBrushSize);
                                brush.ViewboxUnits = BrushMappingMode.Absolute;
                                // An absolute viewport and viewbox of the same 30-unit size tile
                                // the pattern unscaled, so stripe spacing stays fixed whatever the
                                // cell size.
                                brush.TileMode = TileMode.Tile;

                                return brush;
                            }
                        }
                    }
                }
            }
                        
            // Plain cells use the chosen colour at 0.8 opacity; a null colour leaves the default
            // background.
            return colour?.ToBrush(0.8d);
        }

        protected override Brush? GetCellForeground(CoreRow row, DynamicColumnBase column)
        {
            var colour = GetColour(row, column);
            // Text colour is derived from the same cell colour via GetForegroundColor; non-date
            // cells keep the default.
            return colour?.GetForegroundColor(130).ToBrush();
        }

        /// <summary>
        /// Selected cells show yellow text on red, overriding the computed colours.
        /// </summary>
        protected override Brush GetCellSelectionBackgroundBrush()
        {
            return Colors.Red.ToBrush(1.0);
        }
        protected override Brush GetCellSelectionForegroundBrush()
        {
            return Colors.Yellow.ToBrush(1.0);
        }
    }
}
