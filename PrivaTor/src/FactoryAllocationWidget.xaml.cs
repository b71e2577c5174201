/*
 * Defines a WPF user control that fulfils the dashboard widget contract for the Manufacturing
 * group, carrying a FactoryAllocationDashboardProperties object and exposing events for loading
 * and saving those settings.
 */
using ObmeLor.Core;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.ComponentModel;
using PRSClasses;
using ObmeLor.Clients;
using System.Windows.Controls;
using System.Windows;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for FactoryAllocationWidget.xaml
    /// </summary>
    public partial class FactoryAllocationWidget : UserControl, IDashboardWidget<WidgetGroups.Manufacturing, FactoryAllocationDashboardProperties>
    {
        public FactoryAllocationWidget()
        {
            // Loads the XAML markup for this control; without it, the elements named in the XAML
            // stay null.
            InitializeComponent();
        }

        /// <summary>
        /// No value is assigned here, so it stays null until a caller sets it.
        /// </summary>
        public FactoryAllocationDashboardProperties Properties { get; set; }


        public event LoadSettings<FactoryAllocationDashboardProperties> LoadSettings;
        public event SaveSettings<FactoryAllocationDashboardProperties> SaveSettings;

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
