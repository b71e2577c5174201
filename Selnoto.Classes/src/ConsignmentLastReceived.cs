/*
 * Computes, for each Consignment, the latest ReceivedDate among the purchase order items whose
 * Consignment.ID matches that consignment's ID.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;
using Selnoto.Classes;


namespace Selnoto.Classes
{
    public class ConsignmentLastReceived : CoreAggregate<Consignment, PurchaseOrderItem, DateTime>
    {
        /// <summary>
        /// The one link pairs each item's consignment ID with the consignment's own ID, joining
        /// items to the consignment they belong to.
        /// </summary>
        public override Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<Consignment, object>>> Links => new Dictionary<Expression<Func<PurchaseOrderItem, object>>, Expression<Func<Consignment, object>>>{
            {PurchaseOrderItem => PurchaseOrderItem.Consignment.ID, Consignment => Consignment.ID}
        };

        public override Expression<Func<PurchaseOrderItem, DateTime>> Aggregate => x => x.ReceivedDate;

        public override AggregateCalculation Calculation => AggregateCalculation.Maximum;

    }

}
