/*
 * Joins three supplier grids in one panel: Groups, Discounts and Products. Setting Supplier clears
 * the group selection and passes the supplier to the groups and products grids. Picking a group
 * loads that group into Discounts. A discount change reloads product data. The page size given to
 * Reconfigure is kept and applied through the products grid's reconfigure handler.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Linq;
using System.Windows;
using System;
using System.Windows.Controls;

namespace PrivaTor
{
    public partial class SupplierProductPanel : UserControl, ISupplierGrid
    {
        
        public Supplier Supplier
        {
            // The getter reads from Products, which always gets the same value as Groups in the
            // setter.
            get => Products.Supplier;
            set
            {
                // The group selection is cleared before the supplier changes, so no row from the
                // previous supplier stays selected. Discounts is not given the supplier here.
                Groups.SelectedRows = Array.Empty<CoreRow>();
                Groups.Supplier = value;
                Products.Supplier = value;
            }
        }
        
        public bool IsReady { get; } = false;

        public void Refresh(bool columns, bool data)
        {
            Groups.Refresh(columns, data);
            Discounts.Refresh(columns, data);
            Products.Refresh(columns, data);
        }
        
        /// <summary>
        /// With no Reconfigure call, the page size stays unlimited.
        /// </summary>
        private int _pageSize = int.MaxValue;

        public void Reconfigure(int pageSize)
        {
            // The field is stored before Products.Reconfigure because the reconfigure handler
            // below copies it into the grid options.
            _pageSize = pageSize;
            Products.Reconfigure();
        }
        
        public SupplierProductPanel()
        {
            InitializeComponent();
        }

        private void Products_OnOnReconfigure(DynamicGridOptions options)
        {
            options.PageSize = _pageSize;
        }

        private void DiscountChanged(object sender, EventArgs e)
        {
            Products.Refresh(false, true);
        }

        private void Groups_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With no selected row, Group becomes null, and the discounts grid is then refreshed
            // for that.
            Discounts.Group = e.Rows?.FirstOrDefault()?.ToObject<SupplierDiscountGroup>();
            Discounts.Refresh(false, true);
        }
    }
}
