/*
 * A grid of KitProduct rows for the product held in Product, with record count, column choice and
 * row filtering turned on. Reload adds a filter on Product.ID, or a filter that matches nothing
 * when that ID is empty.
 */
using System;
using System.Linq;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class ProductKitControl : DynamicDataGrid<KitProduct>, IProductControl
    {
        public ProductKitControl()
        {
            ColumnsTag = "ProductKit";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        public Product Product { get; set; }

        protected override void Reload(Filters<KitProduct> criteria, Columns<KitProduct> columns, ref SortOrder<KitProduct> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Product must be assigned before any reload, because it is read here without a null
            // check.
            if (Product.ID == Guid.Empty)
            {
                // An empty product ID gives an empty grid instead of every product's kit rows.
                criteria.Add(new Filter<KitProduct>().None());
            }
            else
            {
                criteria.Add(Filter<KitProduct>.Where(x => x.Product.ID).IsEqualTo(Product.ID));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }

    }
}
