/*
 * Generic base for dashboard layout elements that ties together a widget type, its widget group
 * and its settings type. The constraints require the widget to implement IDashboardWidget for that
 * same group and settings type, and require the settings type to be a user configuration that also
 * implements IDashboardProperties.
 */
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.Configuration;

using Syncfusion.Windows.Tools;
using Syncfusion.Windows.Tools.Controls;
using System.Runtime.CompilerServices;

namespace PrivaTor
{
    public abstract class DashboardElement<TDashboard, TGroup, TProperties> : DFLayoutElement<TProperties>, IDashboardElement
        where TDashboard : IDashboardWidget<TGroup, TProperties>
        where TGroup : DashboardWidgetGroup
        where TProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }
}
