/*
 * Grid of product instances limited to the Product property, with average cost hidden and every
 * grid option cleared.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using System;
using System.Linq;
using System.Threading;

namespace PrivaTor.Panels.PickingLists
{
    public class PickingListItemProductInstanceGrid : DynamicDataGrid<ProductInstance>, ISpecificGrid
    {
        public Product Product { get; set; }

        protected override void Init()
        {
            base.Init();
            HiddenColumns.Add(x => x.AverageCost);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
        }

        protected override void Reload(Filters<ProductInstance> criteria, Columns<ProductInstance> columns, ref SortOrder<ProductInstance> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adds a product match to the incoming criteria before the base load, and adds a None
            // filter in its place when Product is null. Set Product before a refresh, since Reload
            // reads it each time.
            if(Product != null)
            {
                criteria.Add(Filter<ProductInstance>.Where(x => x.Product.ID).IsEqualTo(Product.ID));
            }
            else
            {
                criteria.Add(new Filter<ProductInstance>().None());
            }
   
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
