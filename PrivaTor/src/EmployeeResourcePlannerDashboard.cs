/*
 * Exposes the employee resource planner as a dashboard widget. The element binds the dashboard
 * type to Projects and EmployeeResourcePlannerProperties, and the dashboard only adds the widget
 * and core panel interfaces.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;

using PrivaTor.WidgetGroups;

using Selnoto.Classes;
using Syncfusion.UI.Xaml.Scheduler;
using Xceed.Wpf.Toolkit;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    public class EmployeeResourcePlannerElement : DashboardElement<EmployeeResourcePlannerDashboard, Projects, EmployeeResourcePlannerProperties>
    {
        public EmployeeResourcePlannerElement() : base()
        {
        }
    }

    public class EmployeeResourcePlannerDashboard : EmployeeResourcePlanner, IDashboardWidget<Projects, EmployeeResourcePlannerProperties>, ICorePanel
    {
        public EmployeeResourcePlannerDashboard()
            : base()
        {
        }
    }
}
