/*
 * Shows bill lines in an invoice grid, limited to lines that have neither a product nor an order
 * item, or whose product is flagged non-stock, either directly or through the order item. The
 * constructor sets the column tag. Reconfiguration replaces the base options with a fixed set.
 * Reload adds the extra filter to the criteria and then hands them to the base grid.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class InvoiceBillLineGrid : InvoiceableGrid<BillLine>, ISpecificGrid
    {
        /// <summary>
        /// Gives the base grid the expression that picks each bill line's job link.
        /// </summary>
        protected override System.Linq.Expressions.Expression<Func<BillLine, JobLink>> JobColumn => x => x.Job;

        public InvoiceBillLineGrid()
        {
            ColumnsTag = "InvoiceExpenses";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call drops every option the base enabled, so only the flags
            // set below take effect.
            options.Clear();
            options.EditRows = true;
            options.RecordCount = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.FilterRows = true;
        }
        
        protected override void Reload(Filters<BillLine> criteria, Columns<BillLine> columns, ref SortOrder<BillLine> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // This will result in expense lines not showing up - which we want - we want manually added expense lines, or expense lines for parts used which won't have an OrderItem or stock items.
            criteria.Add(
                Filter<BillLine>.Where(x => x.Product.ID).IsEqualTo(Guid.Empty)
                    .And(x => x.OrderItem.ID).IsEqualTo(Guid.Empty)
                    .Or(
                        Filter<BillLine>.Where(x => x.Product.ID).IsNotEqualTo(Guid.Empty)
                            .And(x => x.Product.NonStock).IsEqualTo(true)
                    )
                    .Or(
                        Filter<BillLine>.Where(x => x.OrderItem.ID).IsNotEqualTo(Guid.Empty)
                            .And(x => x.OrderItem.Product.NonStock).IsEqualTo(true)
                    )
            );


            // The filter is added to the caller's criteria before delegating, so the base reload
            // queries with it already in place.
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
