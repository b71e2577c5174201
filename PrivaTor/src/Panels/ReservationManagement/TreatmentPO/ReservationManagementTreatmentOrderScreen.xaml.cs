/*
 * Shows treatment purchase order items in a grid. On OK it makes sure each supplier in the grid's
 * results has a default stock location before closing with success. It takes the distinct
 * suppliers from Results and queries those without a default location. If any are found, a second
 * editable grid asks for a location for each. After the user confirms, the chosen locations are
 * written to those suppliers and saved in one call. CanSave follows the grid's total quantity
 * through the Changed event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

using ObmeLor.Wpf;
using ObmeLor.Clients;

namespace PrivaTor.Panels.ReservationManagement.TreatmentPO
{
    /// <summary>
    /// Interaction logic for ReservationManagementTreatmentOrderScreen.xaml
    /// </summary>
    public partial class ReservationManagementTreatmentOrderScreen : Window, INotifyPropertyChanged
    {
        private bool _canSave;

        /// <summary>
        /// Raises a change notice so that bindings to it update when the grid total changes.
        /// </summary>
        public bool CanSave
        {
            get => _canSave;
            set
            {
                _canSave = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Comes from the grid, and OK reads it to find which suppliers to check.
        /// </summary>
        public IEnumerable<StockForecastTreatmentOrderingResult> Results { get => Grid.Results; }

        public ReservationManagementTreatmentOrderScreen(List<ReservationManagementTreatmentPOItem> items)
        {
            InitializeComponent();
            // The items go to the grid and are refreshed at once, so the rows are present when the
            // window first shows.
            Grid.Items = items;
            Grid.Refresh(true, true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes with a false result and touches no suppliers.
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// An editable row pairing a queried supplier with the stock location chosen for it in the
        /// blank-location grid.
        /// </summary>
        class SupplierLocationMap : BaseObject
        {
            SupplierLink _supplier;
            public SupplierLink Supplier => InitializeField(ref _supplier);
            SupplierStockLocationLink _supplierStockLocation;
            public SupplierStockLocationLink Location => InitializeField(ref _supplierStockLocation);
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Distinct removes repeated suppliers, so each one is listed once in the query.
            var supplierIDs = Results.Select(x => x.Supplier.ID).Distinct().ToArray();
            // Only suppliers whose default location ID is empty are loaded. Suppliers that already
            // have a location are left out here and are never saved.
            var allSuppliers = Client.Query<Supplier>(
                Filter<Supplier>.Where(x => x.ID).InList(supplierIDs).And(x => x.DefaultLocation.ID).IsEqualTo(Guid.Empty),
                Columns.Required<Supplier>()
                    .Add(x => x.Code)
                    .Add(x => x.Name)
                    .Add(x => x.DefaultLocation.ID)
                    .Add(x => x.DefaultLocation.Code)
                    .Add(x => x.DefaultLocation.Description)
            ).ToObjects<Supplier>().ToArray();

            List<SupplierLocationMap> maps = new List<SupplierLocationMap>();

            foreach(var supplier in allSuppliers)
            {
                var map = new SupplierLocationMap();
                map.Supplier.CopyFrom(supplier);
                // This starts empty, because the query returns only suppliers without a location.
                map.Location.ID = supplier.DefaultLocation.ID;
                maps.Add(map);
            }

            // When no supplier lacks a location, the dialog skips straight to closing with
            // success.
            if(maps.Any())
            {
                DynamicItemsListGrid<SupplierLocationMap> grid = new DynamicItemsListGrid<SupplierLocationMap>
                {
                    Items = maps
                };
                grid.OnGenerateColumns += (o, args) =>
                {
                    args.Columns.Clear();
                    args.Columns.Add<SupplierLocationMap>(x => x.Supplier.Code);
                    // The location ID column, 200 wide, is the value set for each supplier in this
                    // grid.
                    args.Columns.Add<SupplierLocationMap>(x => x.Location.ID, 200);
                    args.Columns.Add<SupplierLocationMap>(x => x.Location.Description);
                };
                // Rows cannot be added, removed or opened, and columns and filters are fixed, so
                // direct cell edits are the only change possible.
                grid.OnReconfigure += (options) =>
                {
                    options.AddRows = false;
                    options.EditRows = false;
                    options.DeleteRows = false;
                    options.SelectColumns = false;
                    options.FilterRows = false;
                    options.DirectEdit = true;
                    options.HideDirectEditButton = true;
                };

                // This callback shows every supplier still without a location and returns false.
                // It returns true only when every row has a location.
                var window = DynamicGridUtils.CreateGridWindow("Blank Supplier Locations found", grid, true, () =>
                {
                    List<string> errors = new List<string>();

                    foreach (SupplierLocationMap map in maps)
                    {
                        if(map.Location.ID == Guid.Empty)
                        {
                            errors.Add(map.Supplier.Name + " requires a location!");
                        }
                    }
                    if (errors.Any())
                    {
                        MessageWindow.ShowMessage(string.Join("\n", errors), "Error");
                        return false;
                    }
                    return true;
                });
                window.Height = 300;
                window.Width = 800;

                // Cancelling either the grid window or the confirmation returns without saving and
                // leaves this dialog open.
                if (!(window.ShowDialog() ?? false))
                    return;

                if (!MessageWindow.ShowOKCancel("This will set the default location for these suppliers.\nAre you sure you want to continue?", "Confirm"))
                    return;

                // Copies each chosen location onto the matching queried supplier, so only
                // suppliers loaded above are changed.
                foreach (var map in maps)
                {
                    var supplier = allSuppliers.FirstOrDefault(x => x.ID == map.Supplier.ID);
                    if(supplier != null)
                    {
                        supplier.DefaultLocation.ID = map.Location.ID;
                    }
                }
                // All queried suppliers are saved together, with the note "Updated Default
                // Location".
                Client.Save(allSuppliers, "Updated Default Location");
            }
            // This is reached when no supplier lacked a location or after the save.
            DialogResult = true;
            Close();
        }

        private void Grid_OnChanged(object sender, EventArgs e)
        {
            // OK is allowed only while the grid's total quantity is above zero. A total of 0 turns
            // CanSave off.
            CanSave = Grid.TotalQuantity > 0;
        }
    }
}
