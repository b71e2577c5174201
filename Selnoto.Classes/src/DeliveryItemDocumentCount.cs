/*
 * Counts delivery document IDs for each delivery item, pairing a document's entity ID with the
 * item's delivery ID, so items on one delivery get the same count.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryItemDocumentCount : CoreAggregate<DeliveryItem, DeliveryDocument, Guid>
    {
        public override Expression<Func<DeliveryDocument, Guid>> Aggregate => d => d.ID;
        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        public override Dictionary<Expression<Func<DeliveryDocument, object>>, Expression<Func<DeliveryItem, object>>> Links => new()
        {
            { d => d.Entity.ID, i => i.Delivery.ID }
        };
    }
}
