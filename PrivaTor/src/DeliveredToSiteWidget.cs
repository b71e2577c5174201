/*
 * Declares a Logistics-group dashboard widget for items delivered to site, along with its settings
 * type and layout element. The widget builds its XAML content in its constructor, and its Refresh,
 * Setup and Shutdown methods do no work. The settings type adds no members beyond its two
 * interfaces.
 */
using System.ComponentModel;
using System.Windows.Controls;
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    public class DeliveredToSiteDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }
    /// <summary>
    /// Binds the widget type to the Logistics group and to its settings type; any behaviour comes
    /// from the generic base.
    /// </summary>
    public class DeliveredToSiteDashboardElement : DashboardElement<DeliveredToSiteWidget, Logistics, DeliveredToSiteDashboardProperties>
    {
    }

    /// <summary>
    /// Interaction logic for DeliveredToSiteWidget.xaml
    /// </summary>
    public partial class DeliveredToSiteWidget : UserControl, IDashboardWidget<Logistics, DeliveredToSiteDashboardProperties>
    {
        public DeliveredToSiteWidget()
        {
            InitializeComponent();
        }

        public DeliveredToSiteDashboardProperties Properties { get; set; }
        public event LoadSettings<DeliveredToSiteDashboardProperties> LoadSettings;
        public event SaveSettings<DeliveredToSiteDashboardProperties> SaveSettings;
        public void Refresh()
        {
        }

        public void Setup()
        {
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }
    }
}
