/*
 * Shows a stock forecast grid beside three selector grids for product groups, suppliers and jobs,
 * with toggles for Optimise, AllStock and RequiredOnly. Setup must be called after construction:
 * it loads per-widget Properties through the LoadSettings event and global properties from
 * configuration, then applies the saved layout, toggles, selections and filters. After that, each
 * change to a selection, filter, toggle or split panel layout is written into Properties and
 * passed out through SaveSettings, and most such changes also refresh the forecast grid. The
 * forecast grid needs group IDs from the product group selector, so Refresh waits until that
 * selector has refreshed once.
 */
using DocumentFormat.OpenXml.Drawing.Charts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Configuration;


namespace PrivaTor
{
    public partial class StockForecastControl : UserControl
    {
        /// <summary>
        /// Becomes true after ProductGroups finishes a refresh and has passed its group IDs to the
        /// forecast grid; until then Refresh only records the request.
        /// </summary>
        private bool _loadedGroups;
        /// <summary>
        /// Records that Refresh was requested, so ProductGroups_AfterRefresh can repeat the request
        /// once groups are loaded.
        /// </summary>
        private bool _refresh;

        public StockForecastControl()
        {
            // Handlers wired to controls can fire during initialisation; suppression makes them
            // return early, because Properties is still null until Setup loads it.
            using (new EventSuppressor(Suppress.This))
            {
                InitializeComponent();
            }
        }

        public void Setup()
        {
            using (new EventSuppressor(Suppress.This))
            {
                // Must run first, since Properties is null before this and every following line
                // reads it.
                DoLoadSettings();

                // A null saved view keeps the panel's current view, while the width and height are
                // copied as stored.
                SplitPanel.View = Properties.SplitPanelSettings.View ?? SplitPanel.View;
                SplitPanel.AnchorWidth = Properties.SplitPanelSettings.AnchorWidth;
                SplitPanel.DetailHeight = Properties.SplitPanelSettings.DetailHeight;

                Optimise.IsChecked = Properties.Optimise;
                AllStock.IsChecked = Properties.AllStock;
                RequiredOnly.IsChecked = Properties.RequiredOnly;

                InitialiseSelectors();

                // Runs last, after InitialiseSelectors has given the grid its job IDs, supplier
                // IDs and Properties.
                StockForecastGrid.Refresh(true, false);
            }
        }

        private void InitialiseSelectors()
        {
            // The saved ID arrays are copied into new hash sets, so changing a selector's
            // selection does not change the saved arrays.
            this.ProductGroups.SelectedIDs = this.Properties.ProductGroups.ToHashSet();

            SupplierGrid.SelectedIDs = this.Properties.Suppliers.ToHashSet();

            this.JobGrid.SelectedIDs = this.Properties.Jobs.ToHashSet();

            // Each OnFiltersSelected handler stores the chosen filters in Properties and saves
            // them; unlike the selection handlers, these do not check the suppressor.
            this.ProductGroups.FilterComponent.SetSettings(this.Properties.ProductGroupFilter, false);
            this.ProductGroups.FilterComponent.OnFiltersSelected += filters =>
            {
                this.Properties.ProductGroupFilter = filters;
                this.DoSaveSettings();
            };

            this.SupplierGrid.FilterComponent.SetSettings(this.Properties.SupplierFilter, false);
            this.SupplierGrid.FilterComponent.OnFiltersSelected += filters =>
            {
                this.Properties.SupplierFilter = filters;
                this.DoSaveSettings();
            };

            this.JobGrid.FilterComponent.SetSettings(this.Properties.JobFilter, false);
            this.JobGrid.FilterComponent.OnFiltersSelected += filters =>
            {
                this.Properties.JobFilter = filters;
                this.DoSaveSettings();
            };

            // Selectors are refreshed only after their selections and filters are set; the
            // ProductGroups refresh ends in ProductGroups_AfterRefresh, which supplies the grid's
            // GroupIDs.
            this.ProductGroups.Refresh(true, true);
            this.SupplierGrid.Refresh(true, true);
            this.JobGrid.Refresh(true, true);

            // JobIDs gets the same array as Properties.Jobs, while SupplierIDs gets a new hash
            // set.
            this.StockForecastGrid.JobIDs = this.Properties.Jobs;
            this.StockForecastGrid.SupplierIDs = Properties.Suppliers.ToHashSet();
            this.StockForecastGrid.Properties = Properties;

            // Changes reported by the grid are saved in the same way as the control's own changes.
            this.StockForecastGrid.OnPropertiesChanged += (o, e) => { this.DoSaveSettings(); };

            this.StockForecastGrid.GlobalProperties = GlobalProperties;
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Example: if Refresh is called before ProductGroups has loaded, only _refresh is set;
        /// ProductGroups_AfterRefresh later sets _loadedGroups and calls this again, which then
        /// refreshes the grid.
        /// </summary>
        public void Refresh()
        {
            _refresh = true;

            if (_loadedGroups)
                StockForecastGrid.Refresh(false, true);

        }

        public StockForecastProperties Properties { get; set; }

        public StockForecastGlobalProperties GlobalProperties { get; set; }

        private void DoLoadSettings()
        {
            // Falls back to default properties when no LoadSettings handler is attached or the
            // handler returns null.
            Properties = (LoadSettings?.Invoke(this)) ?? new StockForecastProperties();

            // Global properties are loaded separately from Properties; this control hands them to
            // the grid but never saves them.
            GlobalProperties = new GlobalConfiguration<StockForecastGlobalProperties>("").Load(true);
        }

        private void DoSaveSettings()
        {
            // With no SaveSettings subscriber, changes stay in memory only.
            SaveSettings?.Invoke(this, this.Properties);
        }

        public event LoadSettings<StockForecastProperties> LoadSettings;
        public event SaveSettings<StockForecastProperties> SaveSettings;

        private void SplitPanel_OnOnChanged(object sender, DynamicSplitPanelSettings e)
        {
            // Ignores layout changes raised while Setup applies the saved layout, which would
            // otherwise save over the settings being loaded.
            if (EventSuppressor.IsSet(Suppress.This))
                return;

            this.Properties.SplitPanelSettings = e;

            this.DoSaveSettings();
        }

        /// <summary>
        /// Disables the selectors and the grid while the forecast refreshes, so a selection change
        /// cannot start another refresh part-way through; OnAfterRefresh enables them again.
        /// </summary>
        private void StockForecastGrid_OnBeforeRefresh(object sender, BeforeRefreshEventArgs args)
        {
            ProductGroups.IsEnabled = false;

            JobGrid.IsEnabled = false;

            SupplierGrid.IsEnabled = false;

            StockForecastGrid.IsEnabled = false;
        }

        private void StockForecastGrid_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
        {
            ProductGroups.IsEnabled = true;

            JobGrid.IsEnabled = true;

            SupplierGrid.IsEnabled = true;

            StockForecastGrid.IsEnabled = true;
        }

        private void DetailSplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {

        }

        /// <summary>
        /// Key used with EventSuppressor to mark the periods during construction and Setup when
        /// handlers must do nothing.
        /// </summary>
        enum Suppress
        {
            This
        }

        private void ProductGroups_GroupSelectionChanged(HashSet<Guid> selected)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;

            // The saved list and the list given to the grid are read with different
            // GetSelectedGroups arguments, so they can differ.
            Properties.ProductGroups = this.ProductGroups.GetSelectedGroups(false).ToArray();

            DoSaveSettings();

            // Setting GroupIDs also removes order selections whose group is no longer listed.
            this.StockForecastGrid.GroupIDs = this.ProductGroups.GetSelectedGroups(true).ToArray();

            StockForecastGrid.Refresh(false, true);
        }

        private void SupplierGrid_SelectionChanged(HashSet<Guid> selected)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;

            Properties.Suppliers = selected.ToArray();

            DoSaveSettings();

            this.StockForecastGrid.SupplierIDs = Properties.Suppliers.ToHashSet();
            // A supplier change refreshes with (false, false), while group and job changes use
            // (false, true).
            StockForecastGrid.Refresh(false, false);
        }

        private void JobGrid_SelectionChanged(HashSet<Guid> selected)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;

            Properties.Jobs = selected.ToArray();

            DoSaveSettings();

            this.StockForecastGrid.JobIDs = this.Properties.Jobs;
            StockForecastGrid.Refresh(false, true);
        }

        private void ProductGroups_AfterRefresh(object sender, AfterRefreshEventArgs args)
        {
            // Runs after each ProductGroups refresh: it passes the group IDs, marks groups as
            // loaded, and repeats any Refresh request made earlier.
            this.StockForecastGrid.GroupIDs = this.ProductGroups.GetSelectedGroups(true).ToArray();

            this._loadedGroups = true;

            if (this._refresh)
                Refresh();
        }

        private void AllStock_Checked(object sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;

            // IsChecked is nullable, and an indeterminate state is stored as false.
            Properties.AllStock = AllStock.IsChecked ?? false;

            DoSaveSettings();

            StockForecastGrid.Refresh(false, false);
        }

        private void RequiredOnly_Checked(object sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;

            Properties.RequiredOnly = RequiredOnly.IsChecked ?? false;

            DoSaveSettings();

            StockForecastGrid.Refresh(false, false);
        }

        private void Optimise_Checked(object sender, RoutedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;

            Properties.Optimise = Optimise.IsChecked ?? false;

            DoSaveSettings();

            StockForecastGrid.Refresh(false, false);
        }
    }

    /// <summary>
    /// Ties the dashboard widget type, the Warehousing widget group and StockForecastProperties
    /// together through its base class's generic arguments.
    /// </summary>
    public class StockForecastElement : DashboardElement<StockForecastDashboard, WidgetGroups.Warehousing, StockForecastProperties>
    {
        public StockForecastElement() : base()
        {
        }
    }

    /// <summary>
    /// Adds only the dashboard and panel interfaces to the control.
    /// </summary>
    public class StockForecastDashboard : StockForecastControl, IDashboardWidget<WidgetGroups.Warehousing, StockForecastProperties>, ICorePanel
    {
        public StockForecastDashboard() : base()
        {
        }
    }

    /// <summary>
    /// Editable global settings, listed in EditorSequence order, with defaults of 30 days and
    /// factors of 1.0; StockForecastItem has fields with the same names.
    /// </summary>
    public class StockForecastGlobalProperties : BaseObject, IGlobalConfigurationSettings
    {
        [EditorSequence(1), IntegerEditor]
        public int UsageDays { get; set; } = 30;

        [EditorSequence(2), DoubleEditor]
        public double UsageFactor { get; set; } = 1.0;

        [EditorSequence(3), DoubleEditor]
        public double StockFactor { get; set; } = 1.0;
    }

}
