/*
 * A modal dialog for choosing a new quantity for a purchase order item and reviewing how its
 * allocations are split. Execute fills the window and grid, then shows it. It returns the chosen
 * quantity and true only when the dialog result is true; otherwise it returns zero and false. The
 * NewQuantity setter and the grid's Changed event raise change notices, so bindings re-read
 * TotalSplits and InvalidSplit.
 */
using ObmeLor.Wpf;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PrivaTor.Panels.PurchaseOrders
{
    public partial class SupplierPurchaseOrderItemSplitWindow : Window, INotifyPropertyChanged
    {
        public bool CanSave => true;

        private double _oldQuantity;
        public double OldQuantity
        {
            get => _oldQuantity;
            set
            {
                _oldQuantity = value;
                OnPropertyChanged();
            }
        }

        private double _newQuantity;
        public double NewQuantity
        {
            get => _newQuantity;
            set
            {
                _newQuantity = value;
                OnPropertyChanged();
                // InvalidSplit depends on NewQuantity, so it is re-announced with every new value.
                OnPropertyChanged("InvalidSplit");
            }
        }

        /// <summary>
        /// Sums the split quantities of all grid rows, and gives 0 when Grid is null.
        /// </summary>
        public double TotalSplits => Grid?.Items.Sum(x => x.SplitQuantity) ?? .0;

        /// <summary>
        /// This is true when the splits exceed the new quantity: splits of 3 and 2 against 4 give 5
        /// &gt; 4.
        /// </summary>
        public bool InvalidSplit => TotalSplits > NewQuantity;

        public SupplierPurchaseOrderItemSplitWindow()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public static bool Execute(double quantity, List<SupplierPurchaseOrderItemSplit> items, out double splitQuantity)
        {
            SupplierPurchaseOrderItemSplitWindow window = new SupplierPurchaseOrderItemSplitWindow();
            window.OldQuantity = quantity;
            // The new quantity starts at half, rounded down, so 7 gives 3.
            window.NewQuantity = Math.Floor(quantity / 2);
            window.Grid.Items = items;
            window.Grid.Refresh(true, true);

            // A null dialog result counts the same as a cancel.
            if (window.ShowDialog() ?? false)
            {
                splitQuantity = window.NewQuantity;
                return true;
            }
            splitQuantity = 0;
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Grid_OnChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("TotalSplits");
            OnPropertyChanged("InvalidSplit");
        }
    }
}
