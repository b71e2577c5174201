/*
 * Sets up the integration grid that links gasket product sources to Product entities by Code. Qty,
 * Supplier and Group are inserted at indexes 0, 1 and 2 ahead of the base columns. Length, Style
 * and Cost are then each inserted just before the final column, so the base's last column stays at
 * the far right.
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
    public class GasketIntegrationGrid : BaseIntegrationGrid<ProductIntegrationSource, Product, ProductLink>
    {
        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = base.LoadColumns();
            columns.Insert<ProductIntegrationSource>(
                0,
                x => x.Quantity,
                60,
                "Qty",
                "",
                Alignment.MiddleRight
            );
            columns.Insert<ProductIntegrationSource>(
                1,
                x => x.Supplier,
                100,
                "Supplier",
                "",
                Alignment.MiddleRight
            );
            columns.Insert<ProductIntegrationSource>(
                2,
                x => x.Group,
                100,
                "Group",
                "",
                Alignment.MiddleRight
            );
            // Count - 1 is worked out again on each call. With N base columns, the count is N+3
            // after the front inserts, so Length goes to N+2. Style then goes to N+3 and Cost to
            // N+4, giving the order Length, Style, Cost, then the last base column.
            columns.Insert<ProductIntegrationSource>(
                columns.Count - 1,
                x => x.Dimensions.UnitSize,
                100,
                "Length",
                "",
                Alignment.MiddleRight
            );
            columns.Insert<ProductIntegrationSource>(
                columns.Count - 1,
                x => x.Style,
                100,
                "Style",
                "",
                Alignment.MiddleRight
            );
            // The F2 format shows cost with two decimal places.
            columns.Insert<ProductIntegrationSource>(
                columns.Count - 1,
                x => x.Cost,
                60,
                "Cost",
                "F2",
                Alignment.MiddleRight
            );
            return columns;
        }

        /// <summary>
        /// Products are matched to sources on their Code.
        /// </summary>
        protected override Expression<Func<Product, string>> EntityCode => x => x.Code;
    }
}
