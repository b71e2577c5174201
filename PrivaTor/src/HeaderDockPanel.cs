/*
 * Defines a callback that receives a changed DashboardHeader, and the contract for dashboards that
 * expose a read-only header.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PropertyChanged;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;

namespace PrivaTor
{
    public delegate void HeaderChangedEvent(DashboardHeader header);

    public interface IHeaderDashboard
    {
        DashboardHeader Header { get; }
    }
}
