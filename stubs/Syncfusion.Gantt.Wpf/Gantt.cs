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
        /// <summary>
        /// These are plain properties here, but in Syncfusion they are dependency properties, so a
        /// XAML binding cannot target them in this stub.
        /// </summary>
        public IEnumerable? ItemsSource { get; set; }
        public IEnumerable? ResourceCollection { get; set; }
        public SfTreeGrid? GanttGrid { get; private set; }
        public ObservableCollection<object> SelectedItems { get; } = new();
        public IEnumerable? StripLines { get; set; }
        public bool ShowStripLines { get; set; }
        public bool UseOnDemandSchedule { get; set; }

        public event EventHandler<TemplateAppliedEventArgs>? TemplateApplied;
        /// <summary>
        /// Never raised in this stub; Syncfusion raises it when tasks are linked.
        /// </summary>
        public event EventHandler<GanttRelationshipEstablishedEventArgs>? RelationshipEstablished;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            GanttGrid ??= new SfTreeGrid();
            TemplateApplied?.Invoke(this, new TemplateAppliedEventArgs());
        }
    }

    public class TemplateAppliedEventArgs : EventArgs { }

    /// <summary>The chart part of the control, beside its grid.</summary>
    public class GanttChart : Control { }

    public enum GanttTaskRelationship
    {
        StartToStart, StartToFinish, FinishToStart, FinishToFinish,
        StartStart = StartToStart, StartFinish = StartToFinish, FinishStart = FinishToStart, FinishFinish = FinishToFinish
    }

    public class Predecessor
    {
        public int GanttTaskIndex { get; set; }
        public GanttTaskRelationship GanttTaskRelationship { get; set; }
    }

    public enum Repeat { None, Day, Week, Month, Year }

    /// <summary>A marked span of the schedule, such as a milestone line.</summary>
    public class StripLineInfo
    {
        public object? Content { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }
        public System.Windows.Media.Brush? Background { get; set; }
        public Repeat RepeatBehavior { get; set; }
    }

    public class GanttRelationshipEstablishedEventArgs : EventArgs
    {
        public GanttTaskRelationship Relationship { get; set; }
        public object? StartTask { get; set; }
        public object? EndTask { get; set; }
    }

    public class Resource
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
    }

    public class TaskDetails : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        public int TaskId { get; set; }
        public string TaskName { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime FinishDate { get; set; }
        public double Progress { get; set; }
        public ObservableCollection<TaskDetails> Child { get; set; } = new();
        public ObservableCollection<Resource> Resources { get; set; } = new();
        public ObservableCollection<Predecessor> Predecessor { get; set; } = new();
        public bool IsMileStone { get; set; }
    }
}

namespace Syncfusion.Windows.Controls.Gantt.Editing { internal static class NamespaceMarker { } }
