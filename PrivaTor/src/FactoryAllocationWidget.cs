/*
 * Declares the settings type and the layout element for the factory allocation widget, placing
 * that widget in the Manufacturing group.
 */
using PrivaTor.WidgetGroups;
using ObmeLor.Configuration;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;

namespace PrivaTor;

public class FactoryAllocationDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
}
public class FactoryAllocationDashboardElement : DashboardElement<FactoryAllocationWidget, Manufacturing, FactoryAllocationDashboardProperties>
{
}
