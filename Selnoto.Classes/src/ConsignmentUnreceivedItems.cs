/*
 * Counts, for each Consignment, the purchase order items linked to it by consignment ID whose
 * ReceivedDate is still DateTime.MinValue, the default DateTime value.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Classes
{
    public class ConsignmentUnreceivedItems : CoreAggregate<Consignment, PurchaseOrderItem, Guid>
    {
        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<Consignment, object>>> Links => new Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<Consignment, object>>>{
            {PurchaseOrderItem => PurchaseOrderItem.Consignment.ID, Consignment => Consignment.ID}
        };

        /// <summary>
        /// Counting item IDs adds one for each item that passes the filter.
        /// </summary>
        public override Expression<Func<PurchaseOrderItem, Guid>> Aggregate => x => x.ID;

        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        /// <summary>
        /// Only an exact match with DateTime.MinValue passes, so any item with a real received date
        /// is left out of the count.
        /// </summary>
        public override Filter<PurchaseOrderItem> Filter => Filter<PurchaseOrderItem>.Where<DateTime>(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue);
    }
}
