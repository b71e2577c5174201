/*
 * Declares a Logistics-group rack list widget, along with its settings type and layout element.
 * The widget builds its XAML content in its constructor, and its Refresh, Setup and Shutdown
 * methods do no work. The settings type adds no members beyond its two interfaces.
 */
using System.ComponentModel;
using System.Windows.Controls;
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    public class RackListWidgetProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }
    /// <summary>
    /// Binds the widget type to the Logistics group and to its settings type; any behaviour comes
    /// from the generic base.
    /// </summary>
    public class RackListWidgetElement : DashboardElement<RackListWidget, Logistics, RackListWidgetProperties>
    {
    }
    /// <summary>
    /// Interaction logic for RackListWidget.xaml
    /// </summary>
    public partial class RackListWidget : UserControl, IDashboardWidget<Logistics, RackListWidgetProperties>
    {
        public RackListWidget()
        {
            InitializeComponent();
        }

        public RackListWidgetProperties Properties { get; set; }
        public event LoadSettings<RackListWidgetProperties> LoadSettings;
        public event SaveSettings<RackListWidgetProperties> SaveSettings;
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
