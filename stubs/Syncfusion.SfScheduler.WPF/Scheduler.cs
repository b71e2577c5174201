// Stand-in for Syncfusion.UI.Xaml.Scheduler (Syncfusion.SfScheduler.WPF, paid and not served): a calendar renderer, so a plain stand-in that holds the view, appointments, selection and context menus; it draws no calendar.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Scheduler")]

namespace Syncfusion.UI.Xaml.Scheduler
{
    public enum SchedulerViewType { Day, Week, WorkWeek, Month, TimelineDay, TimelineWeek, TimelineWorkWeek, TimelineMonth }
    public enum SchedulerContextMenuType { Cell, Appointment }

    public class SfScheduler : Control
    {
        public SchedulerViewType ViewType { get; set; }
        public IEnumerable? ItemsSource { get; set; }
        public DateTime? SelectedDate { get; set; }
        public ContextMenu? CellContextMenu { get; set; }
        public ContextMenu? AppointmentContextMenu { get; set; }

        public event EventHandler<AppointmentEditorOpeningEventArgs>? AppointmentEditorOpening;
        public event EventHandler<SchedulerContextMenuOpeningEventArgs>? SchedulerContextMenuOpening;
        public event EventHandler<AppointmentDroppingEventArgs>? AppointmentDropping;
        public event EventHandler<QueryAppointmentsEventArgs>? QueryAppointments;
    }

    public class ScheduleAppointment
    {
        public object? Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsAllDay { get; set; }
        public string Subject { get; set; } = "";
        public string Notes { get; set; } = "";
        public Brush? AppointmentBackground { get; set; }
        public Brush? Foreground { get; set; }
    }

    public class ScheduleAppointmentCollection : ObservableCollection<ScheduleAppointment> { }

    public class AppointmentEditorOpeningEventArgs : CancelEventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
    }

    public class SchedulerContextMenuInfo
    {
        public ScheduleAppointment? Appointment { get; set; }
        public DateTime? DateTime { get; set; }
    }

    public class SchedulerContextMenuOpeningEventArgs : CancelEventArgs
    {
        public SchedulerContextMenuOpeningEventArgs(ContextMenu contextMenu, SchedulerContextMenuType menuType, SchedulerContextMenuInfo menuInfo)
        {
            ContextMenu = contextMenu;
            MenuType = menuType;
            MenuInfo = menuInfo;
        }

        public ContextMenu ContextMenu { get; }
        public SchedulerContextMenuType MenuType { get; }
        public SchedulerContextMenuInfo MenuInfo { get; }
    }

    public class AppointmentDroppingEventArgs : CancelEventArgs
    {
        public ScheduleAppointment? Appointment { get; set; }
        public DateTime DropTime { get; set; }
    }

    public class QueryAppointmentsEventArgs : EventArgs
    {
        public DateRange VisibleDateRange { get; set; } = new();
    }

    public class DateRange
    {
        public DateTime ActualStartDate { get; set; }
        public DateTime ActualEndDate { get; set; }
    }
}
