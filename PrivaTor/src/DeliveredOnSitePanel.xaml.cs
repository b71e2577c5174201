/*
 * Shows delivery items in a grid narrowed by a date range and a search box, with the range either
 * chosen from preset views or picked by hand. The constructor loads user and global settings while
 * the controls are built. Setup then reloads the user settings into the pickers and view selector,
 * reconfigures the grid so it takes the global page size, and refreshes it. Changes to the view,
 * the dates or the search save the user settings (once IsReady is set) and copy the picker dates
 * and search text into the grid before refreshing. A toolbar setup action edits the global
 * settings and reapplies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

namespace PrivaTor;

public partial class DeliveredOnSitePanel : UserControl, IPanel<DeliveryItem>
{
    private bool _changing;
    private string _search = "";
    private DeliveredOnSiteSettings _settings = new();
    private DeliveredOnSiteGlobalSettings _globalSettings = new();

    public DeliveredOnSitePanel()
    {
        // Both loads run on pool threads while InitializeComponent builds the controls on this
        // thread; WaitAll blocks until both fields are assigned, and an exception from either load
        // surfaces here wrapped in an AggregateException.
        var tasks = new Task[]
        {
            Task.Run(() => _settings = new UserConfiguration<DeliveredOnSiteSettings>().Load()),
            Task.Run(() => _globalSettings = new GlobalConfiguration<DeliveredOnSiteGlobalSettings>().Load())
        };
        InitializeComponent();
        Task.WaitAll(tasks);
    }

    #region IPanel<DeliveryItem> Implementation

    public bool IsReady { get; set; }

    /// <summary>
    /// The dictionary has exactly one key, the DeliveryItem entity name, mapped to the grid's
    /// selected rows.
    /// </summary>
    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>
        {
            { CoreUtils.EntityName<DeliveryItem>(), Items.SelectedRows }
        };
    }

    /// <summary>
    /// The page size is read on each reconfigure, so calling Items.Reconfigure after the global
    /// settings change applies the new value.
    /// </summary>
    private void Items_OnReconfigure(DynamicGridOptions options)
    {
        options.PageSize = _globalSettings.PageSize;
    }

    public void Setup()
    {
        // This replaces the user settings read in the constructor and sets the pickers and view
        // before the grid is first reconfigured and refreshed.
        LoadSettings();

        Items.Reconfigure();
        Items.Refresh(true, false);
    }

    public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
    {
    }

    public void CreateToolbarButtons(IPanelHost host)
    {
        host.CreateSetupAction(new PanelAction
        {
            Caption = "Delivered On Site Settings",
            ImageSource = Lucide.shopping_bag,
            OnExecute = obj =>
            {
                // The dialog edits the shared _globalSettings instance; only when EditItems
                // returns true are the settings saved, the grid reconfigured for the page size and
                // the data refreshed.
                if (new DynamicItemsListGrid<DeliveredOnSiteGlobalSettings>().EditItems(
                        new[] { _globalSettings }))
                {
                    new GlobalConfiguration<DeliveredOnSiteGlobalSettings>().Save(_globalSettings);
                    Items.Reconfigure();
                    Refresh();
                }
            }
        });
    }

    public void Refresh()
    {
        // An empty custom picker keeps the date the grid last used.
        Items.StartDate = StartPicker.SelectedDate ?? Items.StartDate;
        Items.EndDate = EndPicker.SelectedDate ?? Items.EndDate;
        // The search text is read straight from the box on each refresh.
        Items.Search = Search.Text;
        Items.Refresh(false, true);
    }

    #endregion

    #region IPanel Implementation

    public string SectionName => "Delivered On Site";

    public DataModel DataModel(Selection selection)
    {
        // IDs of the rows in the given selection become an InList filter, so the data model covers
        // just those delivery items.
        var ids = Items.ExtractValues(x => x.ID, selection).ToArray();
        return new DeliveryItemDataModel(
            Filter<DeliveryItem>.Where(x => x.ID).InList(ids)
        );
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public void Heartbeat(TimeSpan time)
    {
    }

    #endregion

    #region Settings

    private void LoadSettings()
    {
        _settings = new UserConfiguration<DeliveredOnSiteSettings>().Load();
        
        StartPicker.SelectedDate = _settings.StartDate;
        EndPicker.SelectedDate = _settings.EndDate;
        // Setting the index raises SelectionChanged only when it differs, so the preset dates are
        // applied directly on the next line as well.
        View.SelectedIndex = _settings.View;
        UpdateStartFinishDates();
    }

    private void SaveSettings()
    {
        // This guard keeps the initial settings load from writing values straight back; both
        // pickers are assumed to hold a date here.
        if (IsReady)
        {
            _settings.View = View.SelectedIndex;
            _settings.StartDate = StartPicker.SelectedDate!.Value;
            _settings.EndDate = EndPicker.SelectedDate!.Value;
            new UserConfiguration<DeliveredOnSiteSettings>().Save( _settings);
        }
    }

    private void Items_OnReload(object? sender, Filters<DeliveryItem>? criteria, Columns<DeliveryItem>? columns, ref SortOrder<DeliveryItem>? sortby)
    {
    }

    public Type DataType()
    {
        return typeof(DeliveryItem);
    }

    #endregion

    #region UI Event Methods

    private void UpdateStartEndPicker(DateTime start, DateTime end)
    {
        // The pickers can still be null if the view selector fires SelectionChanged while
        // InitializeComponent is building the controls.
        if (StartPicker == null || EndPicker == null)
        {
            return;
        }

        // Pickers are locked before their dates are set, so a SelectedDateChanged raised by these
        // assignments returns early and the caller's single save and refresh is the only one.
        StartPicker.IsEnabled = false;
        EndPicker.IsEnabled = false;
        StartPicker.SelectedDate = start;
        EndPicker.SelectedDate = end;
    }

    private void ViewStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateStartFinishDates();
    }

    private void UpdateStartFinishDates()
    {
        // Indexes 0 to 7 are presets built from today's date; for This Month, the start is the 1st
        // of the current month and the end is the 1st of the next month minus one day, which is
        // the last day of the current month.
        if (View.SelectedIndex == 0)
        {
            // View = Today
            UpdateStartEndPicker(DateTime.Today, DateTime.Today);
        }
        else if (View.SelectedIndex == 1)
        {
            // View = Yesterday
            UpdateStartEndPicker(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1));
        }
        else if (View.SelectedIndex == 2)
        {
            // View = This Week (Mon-Sun)
            UpdateStartEndPicker(DateTime.Today.StartOfWeek(),
                DateTime.Today.StartOfWeek().AddDays(6));
        }
        else if (View.SelectedIndex == 3)
        {
            // View = Past 7 Days, today included
            UpdateStartEndPicker(DateTime.Today.AddDays(-6),
                DateTime.Today);
        }
        else if (View.SelectedIndex == 4)
        {
            // View = This Month
            UpdateStartEndPicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
                new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1));
        }
        else if (View.SelectedIndex == 5)
        {
            // View = Last Month
            UpdateStartEndPicker(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1),
                new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1));
        }
        else if (View.SelectedIndex == 6)
        {
            // View = This Year
            UpdateStartEndPicker(new DateTime(DateTime.Today.Year, 1, 1),
                new DateTime(DateTime.Today.Year, 1, 1).AddYears(1).AddDays(-1));
        }
        else if (View.SelectedIndex == 7)
        {
            // View = Last Year
            UpdateStartEndPicker(new DateTime(DateTime.Today.Year, 1, 1).AddYears(-1),
                new DateTime(DateTime.Today.Year, 1, 1).AddDays(-1));
        }
        else
        {
            // Any other index is a custom range: the pickers unlock and keep whatever dates they
            // already hold.
            StartPicker.IsEnabled = true;
            EndPicker.IsEnabled = true;
        }

        // While the panel is not ready, the dates are updated but nothing is saved or refreshed.
        if (!IsReady)
        {
            return;
        }
        
        SaveSettings();
        Refresh();
    }

    private void SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // A disabled picker means a preset view is active, and UpdateStartFinishDates already
        // saves and refreshes for it.
        if (!StartPicker.IsEnabled || !EndPicker.IsEnabled)
        {
            return;
        }

        if (!IsReady || StartPicker.SelectedDate == null || EndPicker.SelectedDate == null)
        {
            return;
        }
        
        SaveSettings();
        Refresh();
    }

    private void Search_KeyUp(object sender, KeyEventArgs e)
    {
        // Refreshing only when the box is cleared or Return is pressed avoids a reload on every
        // keystroke.
        if (string.IsNullOrWhiteSpace(Search.Text) || e.Key == Key.Return)
        {
            _search = Search.Text;
            Refresh();
        }
    }

    #endregion
}
