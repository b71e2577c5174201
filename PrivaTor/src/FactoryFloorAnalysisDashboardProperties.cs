/*
 * Declares the settings type for the factory floor analysis dashboard, and an element that ties
 * FactoryFloorAnalysis to the Manufacturing group with those settings.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRSClasses;
using System.Windows.Controls;

namespace PrivaTor;

public class FactoryFloorAnalysisDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
    public FactoryFloorAnalysisDashboardProperties()
    {
    }
}

/// <summary>
/// Its generic arguments alone configure the element.
/// </summary>
public class FactoryFloorAnalysisDashboardElement : DashboardElement<FactoryFloorAnalysis, WidgetGroups.Manufacturing, FactoryFloorAnalysisDashboardProperties>
{
}
