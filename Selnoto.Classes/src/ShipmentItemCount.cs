/*
 * Counts the delivery items in each shipment by counting item IDs, pairing an item with a shipment
 * when the item's Shipment.ID equals the shipment's ID.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ShipmentItemCount : CoreAggregate<Shipment, DeliveryItem, Guid>
{

    public override Expression<Func<DeliveryItem, Guid>> Aggregate => x => x.ID;

    public override AggregateCalculation Calculation => AggregateCalculation.Count;

    public override Dictionary<Expression<Func<DeliveryItem, object>>, Expression<Func<Shipment, object>>> Links =>
        new()
        {
            { DeliveryItem => DeliveryItem.Shipment.ID, Shipment => Shipment.ID },
        };
}
