/*
 * Dialog that shows job ordering items in an editable grid and reports through DialogResult
 * whether the user pressed OK or Cancel. Callers set Items before showing it and read Items back
 * afterwards to get the entered quantities.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using System.Collections.Generic;
using System.Windows;

namespace PrivaTor.Panels.StockForecast.OrderScreen
{
    /// <summary>
    /// Interaction logic for StockForecastOrderJobScreen.xaml
    /// </summary>
    public partial class StockForecastOrderJobScreen : Window
    {
        public List<StockForecastOrderingJobItem> Items
        {
            get { return Grid.Items; }
            // Each new list is followed by a Refresh whose flags are the reverse of the
            // constructor's call, so the grid is refreshed every time the list is replaced.
            set
            {
                Grid.Items = value;
                Grid.Refresh(false, true);
            }
        }

        public StockForecastOrderJobScreen()
        {
            InitializeComponent();

            Grid.Refresh(true, false);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
