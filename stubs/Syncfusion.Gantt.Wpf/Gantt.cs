// Stand-in for Syncfusion.Windows.Controls.Gantt (Syncfusion.Gantt.WPF, paid and not served): a Gantt renderer, so a plain stand-in that holds the tasks, resources, strip lines and the grid beside the chart; it draws no chart.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Syncfusion.UI.Xaml.TreeGrid;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Gantt")]

namespace Syncfusion.Windows.Controls.Gantt
{
    public class GanttControl : Control
    {
        public IEnumerable? ItemsSource { get; set; }
        public IEnumerable? ResourceCollection { get; set; }
        public SfTreeGrid? GanttGrid { get; private set; }
        public ObservableCollection<object> SelectedItems { get; } = new();
        public IEnumerable? StripLines { get; set; }
        public bool ShowStripLines { get; set; }
        public bool UseOnDemandSchedule { get; set; }

        public event RoutedEventHandler? TemplateApplied;
        public event EventHandler<RelationshipEstablishedEventArgs>? RelationshipEstablished;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            GanttGrid ??= new SfTreeGrid();
            TemplateApplied?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class RelationshipEstablishedEventArgs : EventArgs
    {
        public object? StartTask { get; set; }
        public object? EndTask { get; set; }
    }

    public class Resource
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
    }

    public class TaskDetails
    {
        public int TaskId { get; set; }
        public string TaskName { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime FinishDate { get; set; }
        public double Progress { get; set; }
        public ObservableCollection<TaskDetails> Child { get; set; } = new();
        public ObservableCollection<Resource> Resources { get; set; } = new();
    }
}

namespace Syncfusion.Windows.Controls.Gantt.Editing { internal static class NamespaceMarker { } }
