/*
 * Declares a Logistics-group dashboard widget for consignments, along with its settings type and
 * layout element. The widget builds its XAML content in its constructor, and its Refresh, Setup
 * and Shutdown methods do no work. The settings type adds no members beyond its two interfaces.
 */
using System.ComponentModel;
using System.Windows.Controls;
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    public class ConsignmentsDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }

    /// <summary>
    /// Binds the widget type to the Logistics group and to its settings type; any behaviour comes
    /// from the generic base.
    /// </summary>
    public class ConsignmentsDashboardElement : DashboardElement<ConsignmentsWidget, Logistics, ConsignmentsDashboardProperties>
    {
    }
    /// <summary>
    /// Interaction logic for ConsignmentsWidget.xaml
    /// </summary>
    public partial class ConsignmentsWidget : UserControl, IDashboardWidget<Logistics, ConsignmentsDashboardProperties>
    {
        public ConsignmentsWidget()
        {
            InitializeComponent();
        }

        public ConsignmentsDashboardProperties Properties { get; set; }
        public event LoadSettings<ConsignmentsDashboardProperties> LoadSettings;
        public event SaveSettings<ConsignmentsDashboardProperties> SaveSettings;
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
