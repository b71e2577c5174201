/*
 * Lists products from a delegate the caller sets instead of querying for them. Each reload
 * replaces the grid's items with the delegate's result and then runs the normal reload. The grid
 * shows code and name columns, hides average cost and ID, and turns on row filtering.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using System;
using System.Collections.Generic;
using System.Threading;

namespace PrivaTor.Panels.PickingLists
{
    /// <summary>
    /// Shows whatever product list the caller supplies rather than querying for products.
    /// </summary>
    public class PickingListItemProductSelectionGrid : DynamicItemsListGrid<Product>, ISpecificGrid
    {
        /// <summary>
        /// Called on every reload, so the caller can change its source and reload to refresh the
        /// rows.
        /// </summary>
        public Func<List<Product>> ProductsFunction { get; set; }

        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(x => x.DefaultInstance.AverageCost);
            HiddenColumns.Add(x => x.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call drops its settings, so row filtering is the one option
            // set here.
            options.Clear();
            options.FilterRows = true;
        }

        protected override void Reload(Filters<Product> criteria, Columns<Product> columns, ref SortOrder<Product> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // A missing function leaves an empty list, so the grid shows no rows instead of
            // failing.
            Items = ProductsFunction?.Invoke() ?? new List<Product>();
            // Items is assigned first so the base reload works on the fresh list.
            base.Reload(criteria, columns, ref sort, token, action);
        }


        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns<Product>();

            result.Add(x => x.Code, 120, "Code", "", Alignment.MiddleCenter);
            result.Add(x => x.Name, 0, "Name", "", Alignment.MiddleLeft);

            return result;
        }
    }
}
