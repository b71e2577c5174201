/*
 * Holds the chart's data shapes: a row pairing group, milestone code and status with a count and
 * brush, settings choosing item kind, statuses, job and milestones, and an element tying chart,
 * Projects and settings to a generic dashboard base.
 */
using System;
using System.Windows.Media;
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;
using DateTime = System.DateTime;
using Point = System.Windows.Point;

namespace PrivaTor;

public class JobDocumentItemViewModel
{
    public string Group { get; set; }
    
    public string MileStoneCode { get; set; }
    
    public JobDocumentStatusChart.StatusType Status { get; set; }
    
    public int Count { get; set; }
    
    public SolidColorBrush Colour { get; set; }
}

public class JobDocumentStatusChartProperties : IUserConfigurationSettings, IDashboardProperties
{
    public JobDocumentStatusChart.ItemType ItemType { get; set; }
    public JobDocumentStatusChart.StatusType[] StatusTypes { get; set; }

    public Guid JobID { get; set; }
    /// <summary>
    /// Defaults to an empty array, so new settings hold no milestones instead of null.
    /// </summary>
    public Guid[] MileStones { get; set; } = Array.Empty<Guid>();
}

public class JobDocumentStatusChartElement : DashboardElement<JobDocumentStatusChart, Projects,
    JobDocumentStatusChartProperties>
{
    public JobDocumentStatusChartElement()
    {
    }
}
