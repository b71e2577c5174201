/*
 * Modal dialog that asks for a cost-sheet pricing choice: OK closes it with DialogResult true and
 * Cancel closes it with false, and the caller reads PricingType afterwards.
 */
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Wpf;

using ObmeLor.DynamicGrid;
using ObmeLor.Core;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for CostSheetPricingSelection.xaml
    /// </summary>
    public partial class CostSheetPricingSelection : ThemableWindow
    {
        public CostSheetPricingSelection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nominal wins over Preferred, and when neither is checked the result falls back to
        /// Lowest.
        /// </summary>
        public PricingType PricingType => Nominal.IsChecked == true ? PricingType.Nominal : Preferred.IsChecked == true ? PricingType.Preferred : PricingType.Lowest;


        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
