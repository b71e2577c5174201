/*
 * Sets up the integration grid that links product style sources to ProductStyle entities by Code.
 * It keeps the base columns and adds Type and Cost just before the final one.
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
    public class ProductStyleIntegrationGrid : BaseIntegrationGrid<ProductStyleIntegrationSource, ProductStyle, ProductStyleLink>
    {
        protected override DynamicGridColumns LoadColumns()
        {
            var columns = base.LoadColumns();

            // Count - 1 is re-read for the Cost insert, so Type ends up before Cost, and both come
            // before the last base column.
            columns.Insert<ProductStyleIntegrationSource>(
                columns.Count - 1,
                x => x.StyleType,
                100,
                "Type",
                "",
                Alignment.MiddleRight
            );

            columns.Insert<ProductStyleIntegrationSource>(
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
        /// Styles are matched on their Code property.
        /// </summary>
        protected override Expression<Func<ProductStyle, string>> EntityCode => x => x.Code;
    }
}
