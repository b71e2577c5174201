/*
 * Holds the settings and view models for an equipment schedules dashboard, plus a converter that
 * colours a schedule by its due date. EquipmentScheduleViewModel groups the schedule rows for one
 * item of equipment. Each ScheduleViewModel raises PropertyChanged when its employee details
 * change, so that bound UI also refreshes the derived HasEmployee and EmployeeContact values.
 * ScheduleBackgroundConverter turns a due DateTime into a brush based on how far it lies from
 * today's date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor.Dashboards;

public class EquipmentSchedulesDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
    public bool OnlyShowSchedules { get; set; } = true;
    public DynamicGridSelectedFilterSettings Filters { get; set; } = new DynamicGridSelectedFilterSettings();
}

public class ScheduleViewModel: INotifyPropertyChanged
{
    /// <summary>
    /// Derived from EmployeeID, so it has no setter; the EmployeeID setter raises the change notice
    /// for it.
    /// </summary>
    public bool HasEmployee => EmployeeID != Guid.Empty;
    public Guid ID { get; set; }
    public string Title { get; set; }
    public DateTime DueDate { get; set; }
    /// <summary>
    /// The backing members are private auto-properties. Each public setter writes one of them and
    /// then raises the notification itself.
    /// </summary>
    private Guid employeeID { get; set; }
    private string employeeName { get; set; }
    private string employeeMobile { get; set; }
    private string employeeEmail { get; set; }
    private ImageSource? employeeImage { get; set; }

    public ImageSource? EmployeeImage { get => employeeImage; set { employeeImage = value; NotifyPropertyChanged(); } }
    
    /// <summary>
    /// Only HasEmployee is announced here, not EmployeeID itself, so bindings to EmployeeID are not
    /// told of the change.
    /// </summary>
    public Guid EmployeeID { get => employeeID; set { employeeID = value; NotifyPropertyChanged(nameof(HasEmployee)); } }
    public string EmployeeName { get => employeeName; set { employeeName = value; NotifyPropertyChanged(); } }
    
    /// <summary>
    /// EmployeeContact is computed from mobile and email, so a change to either must also announce
    /// it.
    /// </summary>
    public string EmployeeMobile { get => employeeMobile; set { employeeMobile = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(EmployeeContact)); } }
    
    public string EmployeeEmail { get => employeeEmail; set { employeeEmail = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(EmployeeContact)); } }
    
    
    public string? EmployeeContact
    {
        get
        {
            var result = "";
            if (EmployeeEmail is not null)
            {
                result = EmployeeEmail;
            }

            if (EmployeeMobile is not null)
            {
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = EmployeeMobile;
                }
                else
                {
                    result += (", "+EmployeeMobile);
                }
            }

            if(string.IsNullOrWhiteSpace(result)) return null;

            return result;
        }
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed, so the plain
    /// NotifyPropertyChanged() calls announce their own property.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string? propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public class EquipmentScheduleViewModel
{
    /// <summary>
    /// These are plain auto-properties with no change notification, so bound UI only sees their
    /// values as they were when bound.
    /// </summary>
    public bool HasLocation { get; set; }
    public Guid ID { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    
    public List<ScheduleViewModel> Schedules { get; set; }

}

[ValueConversion(typeof(DateTime), typeof(SolidColorBrush))]
class ScheduleBackgroundConverter : IValueConverter
{
    public Color GetColor(DateTime date)
    {
        // DateTime.Today is midnight, so a due time later today gives a positive difference and
        // does not count as overdue.
        var diff = date - DateTime.Today;
        
        // The bands are checked in order. Past due is Salmon. Up to 7 days (fractional TotalDays)
        // is Orange. Up to 30 whole days is LightYellow, and anything later is LightGreen. For
        // example, 30 days 12 hours has Days = 30 and is yellow, while 31 days is green.
        if(diff < TimeSpan.Zero) return Colors.Salmon;
        if(diff.TotalDays <= 7) return Colors.Orange;
        if(diff.Days <= 30) return Colors.LightYellow;
        return Colors.LightGreen;
    }
    
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A value that is not a DateTime makes this cast throw.
        var date = (DateTime)value;

        return new SolidColorBrush(GetColor(date));
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The conversion is one-way; a binding that writes back through this converter throws
        // here.
        throw new NotImplementedException();
    }
}
