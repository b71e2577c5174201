/*
 * Looks up a saved custom dashboard by the GUID in its properties, using the global utility
 * dashboard settings, both for the layout element's description and for the widget's content. The
 * widget's Setup deserializes the stored layout, takes its data component and presenter, wires
 * them together, and places the element the presenter builds into ContentControl. Refresh then
 * runs the component's query and hands the result to the presenter, and Shutdown passes the cancel
 * arguments on to it. Setup must run before Refresh, because until then both fields are null and
 * Refresh does nothing.
 */
using System.ComponentModel;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Dashboard;
using PRS.Shared;
using System;
using System.Linq;
using System.Windows;

namespace PrivaTor
{
    public class CustomDashboardProperties : IDashboardProperties
    {
        public Guid DashboardID { get; set; }
    }

    public class CustomDashboardElement : DFLayoutElement<CustomDashboardProperties>
    {
        /// <summary>
        /// Global settings are reloaded on each call. If no custom dashboard has the stored ID, or
        /// its name is null, the description falls back to "Unknown Dashboard".
        /// </summary>
        protected override string GetDescription() => new GlobalConfiguration<GlobalUtilityDashboardSettings>()
                            .Load()
                            .CustomDashboards
                            .FirstOrDefault(x => x.ID == Properties.DashboardID)?.Name ?? "Unknown Dashboard";
    }

    public partial class CustomDashboardWidget : IDashboardWidget<CustomDashboardProperties>    
    {

        /// <summary>
        /// Both fields stay null until Setup finds and deserializes a definition. Refresh and
        /// Shutdown use null-conditional calls, so they do nothing before that.
        /// </summary>
        private DynamicDashboardDataComponent? DataComponent;
        private IDynamicDashboardDataPresenter? DataPresenter;
        public CustomDashboardWidget()
        {
            this.InitializeComponent();
        }

        public CustomDashboardProperties Properties { get; set; }

        public event LoadSettings<CustomDashboardProperties> LoadSettings;

        public event SaveSettings<CustomDashboardProperties> SaveSettings;

        public void Setup()
        {
            var definition = new GlobalConfiguration<GlobalUtilityDashboardSettings>().Load().CustomDashboards
                .FirstOrDefault(x => x.ID == this.Properties.DashboardID);

            // An unknown ID or a layout that deserializes to null leaves the widget empty instead
            // of throwing.
            if (definition is null)
                return;

            var dashboard = DynamicDashboardUtils.Deserialize(definition.Layout);

            if (dashboard is null)
                return;

            DataComponent = dashboard.DataComponent;
            DataPresenter = dashboard.DataPresenter;
            if (DataPresenter is null) return;
            
            // Both are set before DataPresenter.Setup builds the element, so the presenter is out
            // of preview mode and has its data source when it creates its content.
            DataPresenter.IsPreview = false;
            DataPresenter.DataComponent = DataComponent;
            
            FrameworkElement contents = DataPresenter.Setup();
            ContentControl.Content = contents;
        }

        public void Refresh()
        {
            var data = DataComponent?.RunQuery();
            // If the component is missing or its query returns null, the presenter is not
            // refreshed and keeps showing its previous data.
            if (data is null) return;
            DataPresenter?.Refresh(data);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            DataPresenter?.Shutdown(cancel);
        }
    }
}
