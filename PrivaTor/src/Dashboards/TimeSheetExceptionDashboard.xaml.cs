/*
 * Code-behind for a XAML user control; the constructor only calls InitializeComponent, which loads
 * the control's markup.
 */
using PrivaTor.WidgetGroups;
using System.Windows.Controls;

#nullable disable

namespace PrivaTor.Dashboards;

/// <summary>
/// Interaction logic for TimeSheetExceptionDashboard.xaml
/// </summary>
public partial class TimeSheetExceptionDashboard : UserControl
{
    public TimeSheetExceptionDashboard()
    {
        InitializeComponent();
    }
}
