using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    /// <summary>
    ///     Aggregated Value of Supplier Order Balance - Remaining value of all orders for a particular Supplier
    /// </summary>
    public class SupplierOrderBalance : CoreAggregate<Supplier, PurchaseOrderItem, double>
    {
        /// <summary>
        ///     Details of the aggregated values
        ///     The OrderBalance of all PO Lines for PO of each supplier
        /// </summary>
        public override Expression<Func<PurchaseOrderItem, double>>? Aggregate => x => x.Balance;
        /// <summary>
        ///     Details of calculation
        /// </summary>
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        /// <summary>
        ///     Details of Link between aggregated col and Parent col
        /// </summary>
        public override Dictionary<Expression<Func<PurchaseOrderItem, object?>>?,
            Expression<Func<Supplier, object?>>?> Links =>
            new()
            {
                {
                    PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.Supplier.ID,
                    Supplier => Supplier.ID
                }
            };
    }
}
