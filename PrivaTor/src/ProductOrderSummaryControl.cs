/*
 * A grid of the purchase order items for the product held in Product, with column choice and row
 * filtering turned on. Reload adds a filter on Product.ID, or a filter that matches nothing when
 * that ID is empty.
 */
using System;
using System.Linq;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class ProductOrderSummaryControl : DynamicDataGrid<PurchaseOrderItem>, IProductControl
    {
        public ProductOrderSummaryControl()
        {
            ColumnsTag = "ProductOrderSummary";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.FilterRows = true;
        }

        public Product Product { get; set; }

        protected override void Reload(Filters<PurchaseOrderItem> criteria, Columns<PurchaseOrderItem> columns, ref SortOrder<PurchaseOrderItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Product must be assigned before any reload, because it is read here without a null
            // check.
            if (Product.ID == Guid.Empty)
            {
                // With no product ID, the None filter returns no order items.
                criteria.Add(new Filter<PurchaseOrderItem>().None());
            }
            else
            {
                criteria.Add(Filter<PurchaseOrderItem>.Where(x => x.Product.ID).IsEqualTo(Product.ID));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
