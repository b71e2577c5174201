/*
 * Declares four per-order totals over purchase order items, each as a subclass of the ObmeLor.Core
 * CoreAggregate base with PurchaseOrder as parent, PurchaseOrderItem as source and double as
 * result. Each class gives three expressions: the item value to take, the calculation (Sum in all
 * four), and a link matching an item's PurchaseOrder.ID to the order's ID. The classes hold no
 * state and differ only in which item property they select.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Pre-tax total: for two linked items with ExTax 10 and 15, summing gives 25 for their order.
    /// </summary>
    public class PurchaseOrderExTax : CoreAggregate<PurchaseOrder, PurchaseOrderItem, double>
    {
        /// <summary>
        /// Kept as an expression tree rather than a compiled delegate, so the base type receives
        /// the member access itself, not only a callable.
        /// </summary>
        public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.ExTax;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>> Links
        {
            get
            {
                // A fresh dictionary is built on every read, so a caller that changes the returned
                // instance does not affect later reads.
                var links = new Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>>();
                // The single key/value pair joins an item to the order whose ID equals the item's
                // PurchaseOrder.ID; the lambda parameter names only shadow the type names.
                links.Add(PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.ID, PurchaseOrder => PurchaseOrder.ID);
                return links;
            }
        }
    }

    public class PurchaseOrderTax : CoreAggregate<PurchaseOrder, PurchaseOrderItem, double>
    {
        public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.Tax;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>>();
                links.Add(PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.ID, PurchaseOrder => PurchaseOrder.ID);
                return links;
            }
        }
    }
    
    public class PurchaseOrderIncTax : CoreAggregate<PurchaseOrder, PurchaseOrderItem, double>
    {
        public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.IncTax;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>>();
                links.Add(PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.ID, PurchaseOrder => PurchaseOrder.ID);
                return links;
            }
        }
    }
    
    /// <summary>
    /// Balance is summed per order the same way as the tax totals, using the same link.
    /// </summary>
    public class PurchaseOrderBalance : CoreAggregate<PurchaseOrder, PurchaseOrderItem, double>
    {
        public override Expression<Func<PurchaseOrderItem, double>> Aggregate => x => x.Balance;
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<PurchaseOrder, object>>>();
                links.Add(PurchaseOrderItem => PurchaseOrderItem.PurchaseOrder.ID, PurchaseOrder => PurchaseOrder.ID);
                return links;
            }
        }
    }
}
