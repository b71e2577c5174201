/*
 * Sets up the integration grid that links glass product sources to Product entities by Code. Qty,
 * Supplier and Group are placed at indexes 0 to 2. Size, Treatment and Cost are each inserted just
 * before the final base column. Those three trailing columns keep their insertion order, and the
 * base's last column stays rightmost.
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
    public class GlassIntegrationGrid : BaseIntegrationGrid<ProductIntegrationSource, Product, ProductLink>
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
            // The unit size dimension is labelled Size here and given a wider column of 150.
            columns.Insert<ProductIntegrationSource>(
                columns.Count - 1,
                x => x.Dimensions.UnitSize,
                150,
                "Size",
                "",
                Alignment.MiddleRight
            );
            // The product's Style is shown under the label Treatment.
            columns.Insert<ProductIntegrationSource>(
                columns.Count - 1,
                x => x.Style,
                100,
                "Treatment",
                "",
                Alignment.MiddleRight
            );
            // Count - 1 still points at the final base column, so Cost sits after Size and
            // Treatment and before that column. The F2 format gives two decimals.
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
