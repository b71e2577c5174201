/*
 * Sets up the integration grid that links supplier discount group sources to SupplierDiscountGroup
 * entities by their Code. It takes the base columns and adds a Supplier column at the front and a
 * Discount column just before the final base column.
 */
using System;
using System.Linq.Expressions;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

namespace PrivaTor.Integrations.Common
{
    public class DiscountIntegrationGrid : BaseIntegrationGrid<SupplierDiscountGroupIntegrationSource, SupplierDiscountGroup, SupplierDiscountGroupLink>
    {
        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = base.LoadColumns();
            columns.Insert<SupplierDiscountGroupIntegrationSource>(
                0,
                x => x.Supplier,
                200,
                "Supplier",
                "",
                Alignment.MiddleCenter
            );
            // Count - 1 is read after the Supplier insert. If the base returns 3 columns, the
            // count is then 4, so Discount lands at index 3, just ahead of the last base column.
            columns.Insert<SupplierDiscountGroupIntegrationSource>(
                columns.Count - 1,
                x => x.Discount,
                70,
                "Discount",
                "F2",
                Alignment.MiddleRight
            );
            return columns;
        }

        /// <summary>
        /// Entities are matched on their Code property.
        /// </summary>
        protected override Expression<Func<SupplierDiscountGroup, string>> EntityCode => x => x.Code;
    }
}
