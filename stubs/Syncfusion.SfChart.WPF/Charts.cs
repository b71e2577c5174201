// Stand-in for Syncfusion.UI.Xaml.Charts (Syncfusion.SfChart.WPF, paid and not served): a chart renderer, so a plain stand-in that holds its series, axes, behaviours and legend; it draws no plot.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Charts")]

namespace Syncfusion.UI.Xaml.Charts
{
    public enum LegendPosition { Inside, Outside }
    public enum ChartDock { Left, Top, Right, Bottom, Floating }

    [ContentProperty(nameof(Series))]
    public class SfChart : Control
    {
        public ChartSeriesCollection Series { get; } = new();
        public ChartAxis? PrimaryAxis { get; set; }
        public ChartAxis? SecondaryAxis { get; set; }
        public object? Legend { get; set; }
        public ObservableCollection<ChartBehavior> Behaviors { get; } = new();
        /// <summary>
        /// Nothing in this stub raises SelectionChanged, unlike the real chart, which raises it
        /// when a selection behaviour changes the selected segment.
        /// </summary>
        public event EventHandler<ChartSelectionChangedEventArgs>? SelectionChanged;
    }

    public class ChartSeriesCollection : ObservableCollection<ChartSeries> { }

    /// <summary>The chart palettes; Metro is a fixed list of ten solid colours.</summary>
    public class ChartColorModel
    {
        public List<Brush> GetMetroBrushes() =>
            new[] { Colors.DodgerBlue, Colors.Chocolate, Colors.ForestGreen, Colors.YellowGreen, Colors.MediumVioletRed, Colors.Orange, Colors.HotPink, Colors.Red, Colors.OliveDrab, Colors.DarkCyan }
                .Select(x => (Brush)new SolidColorBrush(x)).ToList();
    }

    public class ChartSelectionChangedEventArgs : EventArgs
    {
        public int SelectedIndex { get; set; } = -1;
        public int PreviousSelectedIndex { get; set; } = -1;
        public bool IsDataPointSelection { get; set; } = true;
    }

    public abstract class ChartSeries : Control
    {
        public IEnumerable? ItemsSource { get; set; }
        public string XBindingPath { get; set; } = "";
        public string YBindingPath { get; set; } = "";
        public string Label { get; set; } = "";
        public Brush? Interior { get; set; }
        public Brush? Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public Brush? SeriesSelectionBrush { get; set; }
        public bool ShowTooltip { get; set; }
        public DataTemplate? TooltipTemplate { get; set; }
        public bool ShowEmptyPoints { get; set; }
        public bool IsSeriesVisible => Visibility == Visibility.Visible;
    }

    public class ScatterSeries : ChartSeries { }
    public class StackingColumnSeries : ChartSeries { }

    public class PieSeries : ChartSeries
    {
        public string SegmentColorPath { get; set; } = "";
    }

    public class ChartLegend : ItemsControl
    {
        public LegendPosition LegendPosition { get; set; }
        public ChartDock DockPosition { get; set; } = ChartDock.Top;
        public Visibility CheckBoxVisibility { get; set; } = Visibility.Collapsed;
        public bool ToggleSeriesVisibility { get; set; }
    }

    public abstract class ChartAxis : Control
    {
        public object? Header { get; set; }
        public double LabelRotationAngle { get; set; }
    }

    public class CategoryAxis : ChartAxis { }

    public class NumericalAxis : ChartAxis
    {
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
    }

    public abstract class ChartBehavior : DependencyObject { }

    public class ChartSelectionBehavior : ChartBehavior
    {
        public bool EnableSeriesSelection { get; set; }
        public bool EnableSegmentSelection { get; set; } = true;
    }
}
