/*
 * A grid of the stock movements of the product held in Product, with column choice and row
 * filtering turned on. The constructor hides the System column. Reload adds a filter on
 * Product.ID, or a filter that matches nothing when that ID is empty.
 */
using System;
using System.Linq;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;
using System.Windows;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class ProductMovementSummaryControl : DynamicDataGrid<StockMovement>, IProductControl, ISpecificGrid
    {
        public ProductMovementSummaryControl()
        {
            ColumnsTag = "ProductMovementSummary";

            HiddenColumns.Add(x => x.System);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.FilterRows = true;
        }

        public Product Product { get; set; }

        protected override void Reload(Filters<StockMovement> criteria, Columns<StockMovement> columns, ref SortOrder<StockMovement> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Product must be assigned before any reload, because it is read here without a null
            // check.
            if (Product.ID == Guid.Empty)
            {
                // With no product ID, the None filter returns no movements.
                criteria.Add(new Filter<StockMovement>().None());
            }
            else
            {
                criteria.Add(Filter<StockMovement>.Where(x => x.Product.ID).IsEqualTo(Product.ID));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
