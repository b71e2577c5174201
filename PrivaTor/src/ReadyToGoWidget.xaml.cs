/*
 * Declares a Logistics-group "ready to go" widget, along with its settings type and layout
 * element. The widget builds its XAML content in its constructor, and its Refresh, Setup and
 * Shutdown methods do no work. The settings type adds no members beyond its two interfaces.
 */
using System.ComponentModel;
using System.Windows.Controls;
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    public class ReadyToGoWidgetProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }

    /// <summary>
    /// Binds the widget type to the Logistics group and to its settings type; any behaviour comes
    /// from the generic base.
    /// </summary>
    public class ReadyToGoWidgetElement : DashboardElement<ReadyToGoWidget, Logistics, ReadyToGoWidgetProperties>
    {
    }

    /// <summary>
    /// Interaction logic for ReadyToGoWidget.xaml
    /// </summary>
    public partial class ReadyToGoWidget : UserControl, IDashboardWidget<Logistics, ReadyToGoWidgetProperties>
    {
        public ReadyToGoWidget()
        {
            InitializeComponent();
        }

        public ReadyToGoWidgetProperties Properties { get; set; }
        public event LoadSettings<ReadyToGoWidgetProperties> LoadSettings;
        public event SaveSettings<ReadyToGoWidgetProperties> SaveSettings;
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
