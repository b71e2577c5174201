/*
 * Shows the price components of a product as an editable grid of component code, component price,
 * quantity and line nett cost. New components are added by letting the user pick several products
 * at once. Adding opens a filtered product picker, builds one component record per picked product,
 * saves each record through the grid, and then refreshes the grid.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;

using Syncfusion.Data;

namespace PrivaTor
{
    class ProductComponentGrid : DynamicOneToManyGrid<Product, ProductPriceComponent>, ISpecificGrid
    {
        public ProductComponentGrid() : base()
        {
            HiddenColumns.Add(x => x.ID);
        }

        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns columns = new DynamicGridColumns();

            // Price reads the component product's own nett cost, while the Nett Cost column
            // further down reads the value stored on the component record.
            columns.Add<ProductPriceComponent>(x => x.Component.Code, 0, "Component", "", Alignment.MiddleCenter);
            columns.Add<ProductPriceComponent>(x => x.Component.NettCost, 70, "Price", "F2", Alignment.MiddleCenter);
            columns.Add<ProductPriceComponent>(x => x.Quantity, 70, "Qty", "F2", Alignment.MiddleCenter);
            columns.Add<ProductPriceComponent>(x => x.NettCost, 70, "Nett Cost", "F2", Alignment.MiddleCenter);

            return columns;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            options.RecordCount = true;
            options.MultiSelect = true;
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;

        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // The picker lists only products whose Expired date is still DateTime.MinValue and
            // whose pricing strategy is neither Wage nor Service.
            var dialog = new MultiSelectDialog<Product>(Filter<Product>.Where(x => x.Expired).IsEqualTo(DateTime.MinValue)
                .And(x => x.PricingStrategy).IsNotEqualTo(ProductPricingStrategy.Wage)
                .And(x => x.PricingStrategy).IsNotEqualTo(ProductPricingStrategy.Service), Columns.None<Product>(), true);
            if (dialog.ShowDialog())
            {
                // Only ID, Code, Name and NettCost are loaded for each picked product, so
                // Synchronise has just those values to copy into the component link.
                foreach (Product component in dialog.Items(Columns.None<Product>().Add(x => x.ID, x => x.Code, x => x.Name, x => x.NettCost)))
                {
                    var record = new ProductPriceComponent();
                    record.Component.ID = component.ID;
                    record.Component.Synchronise(component);
                    record.Quantity = 1.0;
                    SaveItem(record);
                }
                // Refresh runs once, after every picked product has been saved. If the dialog is
                // cancelled, nothing is saved or refreshed.
                Refresh();
            }
        }

    }
}
