/*
 * Sets up the integration grid that links product group sources to ProductGroup entities by Code.
 * It adds a single Parent column in front of the base columns.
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
    public class ProductGroupIntegrationGrid : BaseIntegrationGrid<ProductGroupIntegrationSource, ProductGroup, ProductGroupLink>
    {
        /// <summary>
        /// Groups are matched on their Code property.
        /// </summary>
        protected override Expression<Func<ProductGroup, string>> EntityCode => x => x.Code;

        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = base.LoadColumns();
            // Index 0 puts Parent ahead of every base column. The width is passed as 0.
            columns.Insert<ProductGroupIntegrationSource>(
                0,
                x => x.Parent,
                0,
                "Parent",
                "",
                Alignment.MiddleCenter
            );
            return columns;
        }
    }
}
