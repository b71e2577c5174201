using System;
using System.Net.Http.Json;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class StockForecastProperties : IUserConfigurationSettings, IDashboardProperties
{
    /// <summary>
    /// Empty arrays by default, so a new user starts with nothing selected and never with null.
    /// </summary>
    public Guid[] Jobs { get; set; } = Array.Empty<Guid>();
    public DynamicGridSelectedFilterSettings JobFilter { get; set; } = new();
    public Guid[] Suppliers { get; set; } = Array.Empty<Guid>();
    public DynamicGridSelectedFilterSettings SupplierFilter { get; set; } = new();
    public Guid[] ProductGroups { get; set; } = Array.Empty<Guid>();
    public DynamicGridSelectedFilterSettings ProductGroupFilter { get; set; } = new();
    /// <summary>
    /// Whether we also bring back materials without stock information.
    /// </summary>
    public bool RequiredOnly { get; set; } = true;
    /// <summary>
    /// Whether to just display all information in PriceListProductJobs.
    /// </summary>
    public bool AllStock { get; set; } = true;

    /// <summary>
    /// Whether we work out stock forecasting per week for each material.
    /// </summary>
    public bool Optimise { get; set; } = true;

    /// <summary>
    /// The constructor replaces this default with a side-by-side layout, anchor 350 wide and detail
    /// 500 high.
    /// </summary>
    public DynamicSplitPanelSettings SplitPanelSettings { get; set; } = new();

    public StockForecastProperties()
    {
        SplitPanelSettings = new DynamicSplitPanelSettings()
        {
            View = DynamicSplitPanelView.Combined,
            AnchorWidth = 350,
            DetailHeight = 500
        };
    }
}
