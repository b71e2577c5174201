/*
 * Plain data models for a manufacturing job summary dashboard: a header with a name, job rows with
 * packet and hour counts, and cards whose emptiness is partly derived. It also holds the settings
 * type and binds the summary widget, widget group and settings into one dashboard element.
 */
using System;
using System.Windows;
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor.Dashboards.Manufacturing;

public class HeaderModel(string name)
{
    public string Name { get; set; } = name;
}

public class JobModel(string jobNumber, string name, Guid ID, double nHours, int nPackets)
{
    public string JobNumber { get; set; } = jobNumber;
    public string Name { get; set; } = name;
    public Guid ID { get; set; } = ID;

    public double NHours { get; set; } = nHours;
    public int NPackets { get; set; } = nPackets;
    public Visibility HoursVisibility;
}

public class CardModel
{
    public CardModel(int nPackets, int nHours)
    {
        NPackets = nPackets;
        NHours = nHours;
        Empty = false;
    }

    public CardModel()
    {
        NPackets = 0;
        NHours = 0;
        Empty = true;
    }

    public int NPackets { get; set; }
    public double NHours { get; set; }

    private bool _empty;

    /// <summary>
    /// A card counts as empty when it was flagged empty or when it has no packets. For example, new
    /// CardModel(0, 5) reports Empty as true even though its constructor set the flag false.
    /// </summary>
    public bool Empty
    {
        get => _empty || NPackets == 0;
        set => _empty = value;
    }

    public Visibility HoursVisibility;
}

public class
    JobManufacturingSummaryProperties : IUserConfigurationSettings, IDashboardProperties
{
    public Guid JobStatus;
    public bool ShowEmptyJobs;

    public bool IncludeTimeRemaining;
}

public class
    JobManufacturingSummaryElement : DashboardElement<JobManufacturingSummary, PrivaTor.WidgetGroups.Manufacturing,
        JobManufacturingSummaryProperties>
{
}
