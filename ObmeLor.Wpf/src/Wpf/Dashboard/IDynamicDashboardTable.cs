using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Wpf.Dashboard;

/// <summary>
/// Defines a Collection (DataSource) for use by a DynamicDashboardDataComponent
/// </summary>
public interface IDynamicDashboardTable
{
    /// <summary>
    /// The key that identifies this table as a data source within a dashboard component.
    /// </summary>
    public string Key { get; set; }
    /// <summary>
    /// Returns null when the table cannot supply columns for the given component.
    /// </summary>
    public IEnumerable<CoreColumn>? GetColumns(DynamicDashboardDataComponent data);
}
