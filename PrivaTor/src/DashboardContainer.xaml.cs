/*
 * Frames a dashboard panel with a title bar: the name label, header items the panel supplies, and
 * a settings button. Widgets are built through Create, which gives the widget its layout
 * properties and runs Setup before wrapping it. The settings button only appears for
 * IActionsDashboard panels and opens a context menu they fill. For IHeaderDashboard panels the
 * header rows are rebuilt each time the header raises HeaderChanged.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;


using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.WPF;
using Colors = System.Windows.Media.Colors;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for DashboardContainer.xaml
    /// </summary>
    /// 

    public partial class DashboardContainer : UserControl
    {
        public ICorePanel Panel => _panel;
        private ICorePanel _panel;
        private DashboardContainer(ICorePanel panel, string name)
        {
            InitializeComponent();
            _panel = panel;
            DashboardName.Content = name;
            // Only panels that can build an actions menu get a visible settings button, so
            // Settings_Click is never reachable for other panels.
            if (panel is IActionsDashboard)
                Settings.Visibility = Visibility.Visible;
            else
                Settings.Visibility = Visibility.Collapsed;

            if (panel is IHeaderDashboard header)
            {
                RefreshHeader(header.Header);
                header.Header.HeaderChanged += Header_HeaderChanged;
            }
        }

        /// <summary>
        /// Clears both rows and re-adds everything from the header, so repeated HeaderChanged
        /// events replace the items rather than appending duplicates.
        /// </summary>
        private void RefreshHeader(DashboardHeader header)
        {
            if(HeaderItems.Children.Count > 0)
                HeaderItems.Children.Clear();
            if(HeaderItemsRight.Children.Count > 0)
                HeaderItemsRight.Children.Clear();

            foreach(var item in header.GetLeftElements())
            {
                HeaderItems.Children.Add(item);
            }

            foreach (var item in header.GetRightElements())
            {
                HeaderItemsRight.Children.Add(item);
            }
        }

        private void Header_HeaderChanged(DashboardHeader header)
        {
            RefreshHeader(header);
        }

        public static DashboardContainer Create<TWidget, TProperties>(DFLayoutElement<TProperties> element, string name)
            where TWidget : FrameworkElement, IDashboardWidget<TProperties>, new()
            where TProperties : IConfigurationSettings, IDashboardProperties, new()
        {
            var widget = new TWidget();
            // Properties may be absent on a new layout element, so a default instance is created
            // and stored on the element, so the widget and element share one object.
            element.Properties ??= new();
            widget.Properties = element.Properties;
            // Setup runs before the constructor, so the header state read there is already
            // populated.
            widget.Setup();

            return new DashboardContainer(widget, name)
            {
                ContentControl = { Content = widget },
                _panel = widget
            };
        }

        #region Settings 

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var cm = new ContextMenu();
            if (Panel is IActionsDashboard dash)
                dash.BuildActionsMenu(cm);
            // Strips one trailing separator left by the dashboard's menu builder so the menu
            // doesn't end on a divider.
            if (cm.Items.Count > 0 && cm.Items[cm.Items.Count - 1] is Separator)
                cm.Items.Remove(cm.Items[cm.Items.Count - 1]);
            if (cm.Items.Count == 0)
                cm.AddItem("No Actions");
            cm.IsOpen = true;
        }
        #endregion
    }
}
