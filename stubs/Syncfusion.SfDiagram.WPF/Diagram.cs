// Stand-in for Syncfusion.UI.Xaml.Diagram (Syncfusion.SfDiagram.WPF, paid and not served): a
// diagram renderer, so a plain stand-in that holds nodes, connectors, stencils, page and layout
// settings as the program sets them; it draws, lays out, prints and exports nothing, and saves
// and loads no diagram file.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Diagram")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Diagram.Controls")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Diagram.Stencil")]

namespace Syncfusion.UI.Xaml.Diagram
{
    [Flags]
    public enum GraphConstraints
    {
        None = 0, Selectable = 1, Draggable = 2, CanResize = 4, RotateNode = 8, PageEditable = 16, ReadOnly = 32, Tooltip = 64, Undoable = 128,
        Default = Selectable | Draggable | CanResize | RotateNode | PageEditable | Tooltip | Undoable
    }

    [Flags]
    public enum NodeConstraints { None = 0, Selectable = 1, Draggable = 2, Resizable = 4, AllowDrop = 8, Default = Selectable | Draggable | Resizable }

    [Flags]
    public enum SelectorConstraints { None = 0, ConnectorSource = 1, ConnectorTarget = 2, Resizer = 4, Rotator = 8, Default = ConnectorSource | ConnectorTarget | Resizer | Rotator }

    public enum Tool { None, SingleSelect, MultipleSelect, ZoomPan, ContinuesDraw, DrawOnce }
    public enum ConnectorType { Orthogonal, Straight, CubicBezier }
    public enum ZoomCommand { ZoomIn, ZoomOut, ZoomTo, NoZoom }
    public enum ExportMode { Export, Content, PageSettings }
    public enum LengthUnits { Pixels, Inches, Centimeter, Millimeter, Points }
    public enum HistoryMode { Undo, Redo, Record }

    public class SfDiagram : Control
    {
        public SfDiagram() { Info = new GraphInfo(); }

        public object? Nodes { get; set; }
        public object? Connectors { get; set; }
        public object? SelectedItems { get; set; }
        public GraphConstraints Constraints { get; set; } = GraphConstraints.Default;
        public PageSettings PageSettings { get; set; } = new();
        public ExportSettings? ExportSettings { get; set; }
        public PrintingService PrintingService { get; } = new();
        public object Info { get; }

        /// <summary>Exports to ExportSettings.FileName: nothing, since this stand-in draws no diagram.</summary>
        public void Export() { }
    }

    /// <summary>A diagram held in a view model, as the MVVM form of the control uses it.</summary>
    public class DiagramViewModel : INotifyPropertyChanged
    {
        public object? Nodes { get; set; } = new NodeCollection();
        public object? Connectors { get; set; } = new ConnectorCollection();
        public object? Menu { get; set; }
        public Tool Tool { get; set; } = Tool.SingleSelect;
        public ConnectorType DefaultConnectorType { get; set; }
        public DataSourceSettings? DataSourceSettings { get; set; }
        public LayoutManager? LayoutManager { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class PageSettings
    {
        public double PageHeight { get; set; }
        public double PageWidth { get; set; }
        public Brush? PageBackground { get; set; }
        public object Unit { get; set; } = new LengthUnit();
    }

    public class LengthUnit
    {
        public LengthUnits Unit { get; set; }
    }

    public class ExportSettings
    {
        public bool IsSaveToXps { get; set; }
        public string FileName { get; set; } = "";
        public ExportMode ExportMode { get; set; }
    }

    public class PrintingService
    {
        public bool ShowDialog { get; set; }
        /// <summary>
        /// Print does nothing here, unlike the real service, which prints the diagram's pages.
        /// </summary>
        public void Print() { }
    }

    public class DataSourceSettings
    {
        public string Id { get; set; } = "";
        public string ParentId { get; set; } = "";
        public object? DataSource { get; set; }
    }

    public enum RefreshFrequency { ArrangeParsing, Closed }

    public class LayoutManager
    {
        public RefreshFrequency RefreshFrequency { get; set; }
        public object? Layout { get; set; }
    }

    public class GroupableViewModel : INotifyPropertyChanged
    {
        public object? ID { get; set; }
        public object? Key { get; set; }
        public string Name { get; set; } = "";
        public object? Annotations { get; set; }
        public object? Content { get; set; }
        public DataTemplate? ContentTemplate { get; set; }
        public object? Info { get; set; }
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class NodeViewModel : GroupableViewModel
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double UnitWidth { get; set; }
        public double UnitHeight { get; set; }
        public NodeConstraints Constraints { get; set; } = NodeConstraints.Default;
    }

    public class ConnectorViewModel : GroupableViewModel
    {
        public Point SourcePoint { get; set; }
        public Point TargetPoint { get; set; }
        public Style? ConnectorGeometryStyle { get; set; }
        public double CornerRadius { get; set; }
        public ObservableCollection<IConnectorSegment>? Segments { get; set; }
    }

    public class SelectorViewModel
    {
        public SelectorConstraints SelectorConstraints { get; set; } = SelectorConstraints.Default;
    }

    public class NodeCollection : ObservableCollection<NodeViewModel> { }
    public class ConnectorCollection : ObservableCollection<ConnectorViewModel> { }

    public class AnnotationEditorViewModel
    {
        public object? Content { get; set; }
        public double FontSize { get; set; }
    }

    public class AnnotationCollection : ObservableCollection<AnnotationEditorViewModel> { }

    public interface IConnectorSegment { }
    public class StraightSegment : IConnectorSegment { }
    public class OrthogonalSegment : IConnectorSegment { }
    public class CubicCurveSegment : IConnectorSegment { }
    public class QuadraticCurveSegment : IConnectorSegment { }

    public class DiagramEventArgs : EventArgs
    {
        public object? Item { get; set; }
        public object? OriginalSource { get; set; }
    }

    public class ItemAddedEventArgs : DiagramEventArgs { }
    public class ItemTappedEventArgs : DiagramEventArgs { }
    public class ConnectorChangedEventArgs : EventArgs { }
    public class AnnotationChangedEventArgs : EventArgs { }

    public class ChangeEventArgs<TItem, TInfo> : EventArgs
    {
        public TItem? Item { get; set; }
        public TInfo? NewValue { get; set; }
        public TInfo? OldValue { get; set; }
    }

    public class HistoryEntry
    {
        public HistoryMode Mode { get; set; }
    }

    public class HistoryChangedEventArgs : EventArgs
    {
        public HistoryEntry Item { get; set; } = new();
    }

    public class ZoomPositionParameter
    {
        public ZoomCommand ZoomCommand { get; set; }
        public double ZoomTo { get; set; } = 1;
    }

    public interface IGraphInfo
    {
        event EventHandler<ItemAddedEventArgs>? ItemAdded;
        event EventHandler<ItemTappedEventArgs>? ItemTappedEvent;
        event EventHandler<DiagramEventArgs>? ItemSelectedEvent;
        event EventHandler<DiagramEventArgs>? ItemUnSelectedEvent;
        event EventHandler<ChangeEventArgs<object, ConnectorChangedEventArgs>>? ConnectorSourceChangedEvent;
        event EventHandler<ChangeEventArgs<object, ConnectorChangedEventArgs>>? ConnectorTargetChangedEvent;
        event EventHandler<ChangeEventArgs<object, AnnotationChangedEventArgs>>? AnnotationChanged;
        event EventHandler<HistoryChangedEventArgs>? HistoryChangedEvent;
        DiagramCommands Commands { get; }
        void Save(Stream stream);
        void Load(Stream stream);
    }

    public class DiagramCommands
    {
        public ICommand FitToPage { get; } = new NoCommand();
        public ICommand Zoom { get; } = new NoCommand();

        /// <summary>A command of the drawing surface; with nothing drawn it changes nothing.</summary>
        private sealed class NoCommand : ICommand
        {
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) { }
        }
    }

    internal sealed class GraphInfo : IGraphInfo
    {
        /// <summary>
        /// Nothing in this stub raises these events, unlike the real diagram, which raises them as
        /// items are added, tapped, selected, reconnected, edited or recorded in history.
        /// </summary>
        public event EventHandler<ItemAddedEventArgs>? ItemAdded;
        public event EventHandler<ItemTappedEventArgs>? ItemTappedEvent;
        public event EventHandler<DiagramEventArgs>? ItemSelectedEvent;
        public event EventHandler<DiagramEventArgs>? ItemUnSelectedEvent;
        public event EventHandler<ChangeEventArgs<object, ConnectorChangedEventArgs>>? ConnectorSourceChangedEvent;
        public event EventHandler<ChangeEventArgs<object, ConnectorChangedEventArgs>>? ConnectorTargetChangedEvent;
        public event EventHandler<ChangeEventArgs<object, AnnotationChangedEventArgs>>? AnnotationChanged;
        public event EventHandler<HistoryChangedEventArgs>? HistoryChangedEvent;
        public DiagramCommands Commands { get; } = new();
        /// <summary>
        /// Save writes nothing to the stream and Load reads nothing from it, unlike the real
        /// diagram, which saves its nodes and connectors to the stream and loads them back.
        /// </summary>
        public void Save(Stream stream) { }
        public void Load(Stream stream) { }
    }
}

namespace Syncfusion.UI.Xaml.Diagram.Layout
{
    public enum LayoutType { TopToBottom, BottomToTop, LeftToRight, RightToLeft }

    public class DirectedTreeLayout
    {
        public LayoutType Type { get; set; }
        public double HorizontalSpacing { get; set; }
        public double VerticalSpacing { get; set; }
        public bool AvoidSegmentOverlapping { get; set; }
    }

    public class RadialTreeLayout
    {
        public double HorizontalSpacing { get; set; }
        public double VerticalSpacing { get; set; }
        public Rect Bounds { get; set; }
    }
}

namespace Syncfusion.UI.Xaml.Diagram.Stencil
{
    public class Stencil : Control
    {
        public IEnumerable? SymbolSource { get; set; }
    }
}

namespace Syncfusion.UI.Xaml.Diagram.Controls { internal static class NamespaceMarker { } }
