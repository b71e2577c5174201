/*
 * Dashboard widget control for requisitions, registered against the Logistics widget group with
 * RequisitionsWidgetProperties as its settings. Its Refresh, Setup and Shutdown bodies are empty.
 * It therefore only shows its XAML content, never cancels a shutdown and never raises its settings
 * events.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for RequisitionsWidget.xaml
    /// </summary>
    public partial class RequisitionsWidget : UserControl, IDashboardWidget<Logistics, RequisitionsWidgetProperties>, IDashboardWidget<RequisitionsWidgetProperties>
    {
        public RequisitionsWidget()
        {
            InitializeComponent();
        }
        
        public void Refresh()
        {
            
        }

        public void Setup()
        {
            
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            
        }

        /// <summary>
        /// Holds the widget's settings object; nothing in this class reads or writes it.
        /// </summary>
        public RequisitionsWidgetProperties Properties { get; set; }
        public event LoadSettings<RequisitionsWidgetProperties> LoadSettings;
        public event SaveSettings<RequisitionsWidgetProperties> SaveSettings;
    }
}
