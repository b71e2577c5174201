// Stand-in for Syncfusion.UI.Xaml.Scheduler (Syncfusion.SfScheduler.WPF, paid and not served): a calendar renderer, so a plain stand-in that holds the view, appointments and context menus; it draws no calendar.
using System.Collections;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Scheduler")]

namespace Syncfusion.UI.Xaml.Scheduler
{
    public enum SchedulerViewType { Day, Week, WorkWeek, Month, TimelineDay, TimelineWeek, TimelineWorkWeek, TimelineMonth }

    public class SfScheduler : Control
    {
        public SchedulerViewType ViewType { get; set; }
        public IEnumerable? ItemsSource { get; set; }
        public ContextMenu? CellContextMenu { get; set; }
        public ContextMenu? AppointmentContextMenu { get; set; }

        public event EventHandler<AppointmentEditorOpeningEventArgs>? AppointmentEditorOpening;
        public event EventHandler<SchedulerContextMenuOpeningEventArgs>? SchedulerContextMenuOpening;
        public event EventHandler<AppointmentDroppingEventArgs>? AppointmentDropping;
        public event EventHandler<QueryAppointmentsEventArgs>? QueryAppointments;
    }

    public class AppointmentEditorOpeningEventArgs : System.ComponentModel.CancelEventArgs { }
    public class SchedulerContextMenuOpeningEventArgs : System.ComponentModel.CancelEventArgs { }
    public class AppointmentDroppingEventArgs : System.ComponentModel.CancelEventArgs { }
    public class QueryAppointmentsEventArgs : EventArgs { }
}
