/*
 * An integration grid that links supplier sources to Supplier entities by Code. It shows the base
 * columns unchanged.
 */
using System;
using System.Linq.Expressions;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor.Integrations.Common
{
    public class SupplierIntegrationGrid : BaseIntegrationGrid<SupplierIntegrationSource, Supplier, SupplierLink>
    {
        protected override DynamicGridColumns LoadColumns()
        {
            return base.LoadColumns();
        }

        protected override Expression<Func<Supplier, string>> EntityCode => x => x.Code;
    }
}
