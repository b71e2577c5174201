/*
 * Wraps the stock forecast control as a panel over job materials. Per-user settings are loaded and
 * saved through a UserConfiguration keyed by the section name. A setup action edits the global
 * forecast properties, saves them to the global configuration when accepted, and refreshes the
 * view.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

/// <summary>
/// Panel for Stock Forecasting
/// </summary>
public class StockForecastPanel : StockForecastControl, IPanel<JobMaterial>
{
    public StockForecastPanel()
    {
        SectionName = "StockForecastPanel";
        // Settings loading and saving are wired to configuration events here rather than handled
        // by the control itself.
        this.LoadSettings += (_) => new UserConfiguration<StockForecastProperties>(SectionName).Load(true);
        this.SaveSettings += (_, properties) =>
            new UserConfiguration<StockForecastProperties>(SectionName).Save(properties);
    }

    public bool IsReady { get; set; }

    public void CreateToolbarButtons(IPanelHost host)
    {
        host.CreateSetupAction(
            new PanelAction()
            {
                Caption = "Stock Forecast Settings",
                ImageSource = Lucide.bar_chart_3,
                OnExecute = (_) =>
                {
                    // The global properties are saved and the view refreshed only when the edit
                    // dialog is accepted.
                    if (new DynamicItemsListGrid<StockForecastGlobalProperties>()
                        .EditItems(new StockForecastGlobalProperties[] { GlobalProperties }))
                    {

                        new GlobalConfiguration<StockForecastGlobalProperties>("")
                            .Save(GlobalProperties);
                        Refresh();
                    }
                }
            }
        );
        host.CreateSetupSeparator();
        ProductSetupActions.Standard(host);
    }

    public Dictionary<string, object[]> Selected()
    {
        // A new empty dictionary is returned on every call, so no selection is exposed to the
        // host.
        return new Dictionary<string, object[]>();
    }

    public void Heartbeat(System.TimeSpan time)
    {
    }

    public string SectionName { get; }

    #region IDataModelSource

    public DataModel DataModel(Selection selection)
    {
        // The data model is built without any selection-based filtering.
        return new AutoDataModel<JobMaterial>(null);
    }

    public event DataModelUpdateEvent OnUpdateDataModel;

    #endregion

}
